/*
 * Reads Windows Installer data about an installed product and its package into a Package object,
 * from both the installer's product and source-list APIs and from SQL views over the package
 * database. GetInformationAboutMsi drives the whole flow. It first enumerates installed features
 * and reads installed properties, then opens the cached or source MSI read-only. Next it runs the
 * Feature, CustomAction/File and Property queries through GetView, clearing one shared row
 * dictionary between them. Separate helpers resolve product codes and versions from an upgrade
 * code, falling back to registry values when the installer API does not know the product or
 * property.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallProcess.PackageActions;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using Newtonsoft.Json;
using WindowsInstaller;
using static InstallerAPI.Extensions.EngineExtensions;
using static InstallerUI.Various.RegistryHelpers;

namespace InstallerUI.Msi
{
    /// <summary>
    /// Holds no state; every method works only on its arguments and the installer handles it opens
    /// or receives, so callers must keep the call order that GetInformationAboutMsi shows.
    /// </summary>
    internal static class MsiExtensions
    {
        #region DLL Import

        /// <summary>
        /// Direct msi.dll imports that return raw Win32 codes as int or uint, unlike the MsiInterop
        /// wrappers, which return MsiError; the constants below are compared against these raw
        /// codes.
        /// </summary>
        [DllImport("msi.dll", EntryPoint = "MsiEnumRelatedProducts", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);
        [DllImport("msi.dll", EntryPoint = "MsiGetProductInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiGetProductInfo(string product, string property, StringBuilder valueBuf, ref int cchValueBuf);
        [DllImport("msi.dll", EntryPoint = "MsiEnumFeatures", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiEnumFeatures(string szProduct, int iFeatureIndex, StringBuilder lpFeatureBuf, StringBuilder lpParentBuf);
        [DllImport("msi.dll", EntryPoint = "MsiQueryFeatureState", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiQueryFeatureState(string szProduct, string szFeature);
        [DllImport("msi.dll", EntryPoint = "MsiSourceListGetInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint MsiSourceListGetInfo(string szProductCodeOrPatchCode, string szUserSid, int dwContext, uint dwOptions, string szProperty, StringBuilder szValue, ref int pcchValue);
        [DllImport("msi.dll", EntryPoint = "MsiSourceListSetInfo", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern uint MsiSourceListSetInfo(string szProductCodeOrPatchCode, string szUserSid, int dwContext, uint dwOptions, string szProperty, string szValue);

        #endregion DLL Import
        /// <summary>
        /// Standard Win32 codes: 1605 means the product is not installed, 1608 an unknown property,
        /// 234 a buffer that was too small, and 259 that an enumeration has no more items.
        /// </summary>
        internal const int NoError = 0;
        internal const int ErrorUnknownProduct = 1605;
        internal const int ErrorUnknownProperty = 1608;
        internal const int ErrorMoreData = 234;
        internal const int ErrorNoItems = 259;

        public static MsiError GetField(int hRec, uint fieldIndex, ref string field)
        {
            // The first read uses a 512-character buffer; on MoreData the size argument has been
            // updated to the needed length without the terminator, so one is added before the
            // single retry.
            uint iFieldSize = 512;
            StringBuilder sbBuffer = new StringBuilder((int)iFieldSize);
            MsiError result = MsiInterop.MsiRecordGetString(hRec, fieldIndex, sbBuffer, ref iFieldSize);
            if (result == MsiError.MoreData)
            {
                sbBuffer.EnsureCapacity((int)++iFieldSize);
                result = MsiInterop.MsiRecordGetString(hRec, fieldIndex, sbBuffer, ref iFieldSize);
            }
            // On failure the caller's string is left as it was, so stale values can survive in a
            // reused array.
            if (result == MsiError.NoError)
            {
                field = sbBuffer.ToString();
            }
            return result;
        }
        /// <summary>
        /// Fills dbString[0..count-1] from record fields 1..count, because MSI record fields are
        /// 1-based; it stops at the first failed field and returns that error.
        /// </summary>
        public static MsiError GetString(int record, uint count, ref string[] dbString)
        {
            MsiError result = MsiError.NoError;
            for (uint index = 1; index <= count; index += 1)
            {
                result = GetField(record, index, ref dbString[index - 1]);
                if (result != MsiError.NoError)
                {
                    return result;
                }
            }
            return result;
        }
        /// <summary>
        /// Copies fields from field 1 on until a read fails or a field is empty, so a stop on an
        /// empty field returns NoError; for names "A","B","" the array gets A and B.
        /// </summary>
        public static MsiError GetStringBeforeEmpty(int record, uint count, ref string[] dbString)
        {
            MsiError result;
            uint index = 0;
            string fieldString = "";
            for (; (result = GetField(record, index + 1, ref fieldString)) == MsiError.NoError; )
            {
                if (string.IsNullOrEmpty(fieldString) || result == MsiError.NoData)
                {
                    break;
                }
                index += 1;
                dbString[index - 1] = fieldString;
            }
            return result;
        }
        /// <summary>
        /// Runs a SQL query and stores each row under a 0-based row number, overwriting keys that
        /// are already present, so callers clear the dictionary between queries to avoid mixing
        /// rows.
        /// </summary>
        public static MsiError GetView(int hBase, string sql, ref Dictionary<uint, string[]> allFields)
        {
            int viewHandle;
            MsiError result = MsiInterop.MsiDatabaseOpenView(hBase, sql, out viewHandle);
            if (result != MsiError.NoError)
            {
                return result;
            }
            // Executes the view with an empty parameter record, which is closed right away since
            // the query has no parameters.
            int record = MsiInterop.MsiCreateRecord(0);
            result = MsiInterop.MsiViewExecute(viewHandle, record);
            MsiInterop.MsiCloseHandle(record);
            if (result != MsiError.NoError)
            {
                MsiInterop.MsiCloseHandle(viewHandle);
                return result;
            }
            // The column count used for each row comes from the names record, not from the 30-slot
            // header array.
            uint maxFieldsCount = 30;
            // Get the column names
            MsiInterop.MsiViewGetColumnInfo(viewHandle, MsiColInfoType.Names, out record);
            string[] headerNames = new String[maxFieldsCount];
            GetStringBeforeEmpty(record, maxFieldsCount, ref headerNames);
            uint columnCount = MsiInterop.MsiRecordGetFieldCount(record);
            MsiInterop.MsiCloseHandle(record);
            uint rowCount = 0;
            while ((result = MsiInterop.MsiViewFetch(viewHandle, ref record)) == MsiError.NoError)
            {
                string[] rowValues = new string[columnCount];
                GetString(record, columnCount, ref rowValues);
                // Row values are positional, in query column order; for SELECT * this is the
                // table's own column order.
                allFields[rowCount] = rowValues;
                rowCount++;
                MsiInterop.MsiCloseHandle(record);
            }
            // MSI signals the end of the rows with NoMoreItems. Any other code is a real fetch
            // error and is returned after the view handle is closed.
            if(result != MsiError.NoMoreItems)
            {
                MsiInterop.MsiCloseHandle(viewHandle);
                return result;
            }
            // The view is closed before its handle is released, and the close result becomes the
            // return value on normal completion.
            result = MsiInterop.MsiViewClose(viewHandle);
            MsiInterop.MsiCloseHandle(viewHandle);
            return result;
        }
        /// <summary>
        /// Enriches only features that GetProductFeatures already found on the installed product;
        /// database rows for other features are ignored.
        /// </summary>
        public static MsiError GetInfoAboutFeatures(IEngineWrapper engine, int hBase, ref Package package, ref Dictionary<uint, string[]> allFields)
        {
            string sql = "SELECT * FROM Feature";
            engine.Log(LogLevel.Verbose, $"Executing: {sql}");
            MsiError result = GetView(hBase, sql, ref allFields);
            engine.Log(LogLevel.Verbose, $"Table Feature from msi - {JsonConvert.SerializeObject(allFields)}");

            foreach (KeyValuePair<uint, string[]> pair in allFields)
            {
                for (int i = 0; i < package.PackageFeatures.Length; i++)
                {
                    // Feature table columns run Feature, Feature_Parent, Title, Description,
                    // Display, Level, Directory_, Attributes, which is what indexes 0 and 2 to 7
                    // rely on.
                    if (package.PackageFeatures[i].Feature != pair.Value[0])
                    {
                        continue;
                    }
                    package.PackageFeatures[i].Title = pair.Value[2];
                    package.PackageFeatures[i].Description = pair.Value[3];
                    package.PackageFeatures[i].Display = pair.Value[4];
                    package.PackageFeatures[i].Level = pair.Value[5];
                    package.PackageFeatures[i].Directory = pair.Value[6];
                    package.PackageFeatures[i].Attributes = pair.Value[7];
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Builds a feature-to-services map in package.ServiceFeature from custom actions named
        /// like RemoveDriver…Rollback_prepare, either through the file that a target names or
        /// through a feature named in the target itself.
        /// </summary>
        public static MsiError GetInfoAboutServicesInFeatures(IEngineWrapper engine, int hBase, ref Package package, ref Dictionary<uint, string[]> allFields)
        {
            string sql = "SELECT Action,Target FROM CustomAction";
            engine.Log(LogLevel.Verbose, $"Executing: {sql}");
            MsiError result = GetView(hBase, sql, ref allFields);

            // A failed query is only logged; the loop then works on whatever rows were fetched
            // before the error.
            if( result != MsiError.NoError)
            {
                engine.Log(LogLevel.Verbose,"Error in getView");
            }

            Regex actionNamePattern = new Regex("^RemoveDriver\\w*Rollback_prepare$", RegexOptions.IgnoreCase);
            List<string> customActionTargets = new List<string>();
            foreach (KeyValuePair<uint, string[]> pair in allFields)
            {
                if (!actionNamePattern.IsMatch(pair.Value[0]))
                {
                    continue;
                }
                customActionTargets.Add(pair.Value[1]);
            }
            allFields.Clear();
            // Pairs each file's name with the feature that owns its component, in columns
            // component, file name, feature, component.
            sql = "SELECT File.Component_, File.FileName, FeatureComponents.Feature_, FeatureComponents.Component_ FROM File, FeatureComponents where File.Component_=FeatureComponents.Component_";
            engine.Log(LogLevel.Verbose, $"Executing: {sql}");
            result = GetView(hBase, sql, ref allFields);
            if( result != MsiError.NoError)
            {
                engine.Log(LogLevel.Verbose,"Error in getView");
            }

            try
            {
                foreach (string customActionTarget in customActionTargets)
                {
                    // Targets without the word Feature are parsed into a file name and a service
                    // name, and the file name is then matched against the File table.
                    if (customActionTarget.IndexOf("Feature" ,StringComparison.InvariantCultureIgnoreCase)  == -1)
                    {
                        string fileName = string.Empty;
                        string serviceName = string.Empty;
                        Tools.GetFileServiceInfo(engine, customActionTarget, ref fileName, ref serviceName);
                        foreach (KeyValuePair<uint, string[]> pair in allFields)
                        {
                            // MSI file names may be stored as short|long, so the long part is
                            // compared case-insensitively, for example "DRV~1.SYS|driver.sys" is
                            // matched as "driver.sys"; one file shipped in several features maps
                            // its service into each.
                            if (string.Compare(pair.Value[1].IndexOf('|') != -1 ? pair.Value[1].Split('|')[1] : pair.Value[1], fileName, true, CultureInfo.InvariantCulture) == 0)
                            {
                                if (!package.ServiceFeature.ContainsKey(pair.Value[2]))
                                {
                                    package.ServiceFeature[pair.Value[2]] = new List<string>();
                                }
                                package.ServiceFeature[pair.Value[2]].Add(serviceName);
                            }
                        }//end for
                    }
                    else
                    {
                        // Targets that mention Feature carry the feature id directly, so no file
                        // lookup is needed.
                        string featureId = string.Empty;
                        string serviceName = string.Empty;
                        Tools.GetServiceFeatureInfo(engine, customActionTarget, ref featureId, ref serviceName);
                        if (!package.ServiceFeature.ContainsKey(featureId))
                        {
                            package.ServiceFeature[featureId] = new List<string>();
                        }
                        package.ServiceFeature[featureId].Add(serviceName);
                    }
                }//end foreach
            }//end try
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                engine.Log( LogLevel.Error, "ERROR while trying to get file-service information: " + ex.Message);
                engine.Log( LogLevel.Verbose, "ALARM!!! Need Another method to detect drivers in features");
            }//end catch
            engine.Log(LogLevel.Verbose, "Result information about package - " + JsonConvert.SerializeObject(package));
            // Only the status of the second query is returned; a failure of the CustomAction query
            // shows up only in the log.
            return result;
        }
        /// <summary>
        /// Order matters here: GetProductFeatures must fill PackageFeatures before
        /// GetInfoAboutFeatures can match them, and GetInstalledInformation must set LastUsedSource
        /// and PackageName before the source path is built.
        /// </summary>
        public static void GetInformationAboutMsi(this IEngineWrapper engine, ref Package package)
        {
            GetProductFeatures(engine, ref package);
            GetInstalledInformation(engine, ref package);

            // LocalPackage is the installer's cached copy of the MSI and is preferred for opening;
            // the source folder is used only when that copy is missing.
            string packageFileName = GetProductInfo(engine, package.ProductCode, "LocalPackage");
            string sourceFile = Path.Combine(package.LastUsedSource, package.PackageName);

            // When the recorded package name is missing from the source folder and the folder
            // holds exactly one .msi, that file is taken and PackageName is corrected; with zero
            // or several candidates nothing changes.
            if (!File.Exists(sourceFile) && Directory.Exists(package.LastUsedSource))
            {
                List<string> files = Directory.GetFiles(package.LastUsedSource).Where(x => x.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)).ToList();
                if (files.Count == 1)
                {
                    sourceFile = files.First();
                    package.PackageName = Path.GetFileName(sourceFile);
                    engine.Log(LogLevel.Verbose, "PackageName is wrong! Get actual file name from LastUsedSource - " + package.PackageName);
                }
            }

            // One dictionary is reused for all three queries, which is why it is cleared between
            // calls.
            var fields = new Dictionary<uint, string[]>();
            int hBase;
            MsiError openResult = MsiInterop.MsiOpenDatabase(!string.IsNullOrEmpty(packageFileName) && File.Exists(packageFileName) ? packageFileName : sourceFile, MsiDbPersistMode.ReadOnly, out hBase);
            // If the database cannot be opened, none of the table-based fields or ShortcutValue
            // are set, and the package keeps only the installed-product data.
            if (openResult == MsiError.NoError)
            {
                GetInfoAboutFeatures(engine, hBase, ref package, ref fields);
                fields.Clear();
                GetInfoAboutServicesInFeatures(engine, hBase, ref package, ref fields);
                fields.Clear();
                TryGetProductRegistryEntry(engine, hBase, ref package, ref fields);
                package.ShortcutValue = Tools.GetPackageShortcutsState(engine, package.ProductRegistryEntry);
            }
            MsiInterop.MsiCloseHandle(hBase);
        }
        /// <summary>
        /// Reads installed-product data through MsiGetProductInfo and the machine source list; an
        /// empty string from GetProductInfo means not found, and that triggers the fallbacks.
        /// </summary>
        private static void GetInstalledInformation(IEngineWrapper engine, ref Package package)
        {
            engine.Log(LogLevel.Verbose, "Get information about installed package - " + package.Id);
            // A version already set on the package is kept and is not overwritten by the installed
            // one.
            if (string.IsNullOrWhiteSpace(package.Version))
            {
                package.Version = GetProductInfo(engine, package.ProductCode, "VersionString");
            }
            package.DisplayName = GetProductInfo(engine, package.ProductCode, "DisplayName");
            // DisplayName falls back first to ProductName and then to the uninstall (ARP) registry
            // entry.
            if (string.IsNullOrWhiteSpace(package.DisplayName))
            {
                package.DisplayName = GetProductInfo(engine, package.ProductCode, "ProductName");
                if (string.IsNullOrWhiteSpace(package.DisplayName))
                {
                    engine.Log(LogLevel.Verbose, "Trying to get DisplayName for " + package.ProductCode + " from ARP");
                    package.DisplayName = GetStringValueFromArp(engine, package.ProductCode, "DisplayName");
                }
            }
            string installLocation = GetProductInfo(engine, package.ProductCode, "InstallLocation");
            // Removes one trailing backslash except after a drive colon: "C:\App\" becomes
            // "C:\App", while "C:\" is kept so it still names the root.
            if (!string.IsNullOrWhiteSpace(installLocation) && installLocation.Length > 1 && installLocation[installLocation.Length - 1] == '\\' && installLocation[installLocation.Length - 2] != ':')
            {
                installLocation = installLocation.Remove(installLocation.Length - 1);
            }
            package.InstallLocation = installLocation;
            package.LastUsedSource = SourceListGetInfo(engine, package.ProductCode, "LastUsedSource");
            package.PackageName = SourceListGetInfo(engine, package.ProductCode, "PackageName");
            package.PayloadSize = package.PayloadSize > 0 ? package.PayloadSize : GetDwordValueFromArp(engine, package.ProductCode, "EstimatedSize");
        }
        /// <summary>
        /// Property table rows are Property then Value; ProductRegistryEntry is changed only when a
        /// ProductSetupInfoName row exists.
        /// </summary>
        private static void TryGetProductRegistryEntry(IEngineWrapper engine, int hBase, ref Package package, ref Dictionary<uint, string[]> allFields)
        {
            engine.Log(LogLevel.Verbose, "Trying to get Properties for " + package.Id);
            MsiError getViewResult = GetView(hBase, "SELECT * FROM Property", ref allFields);
            if (getViewResult != MsiError.NoError)
            {
                engine.Log(LogLevel.Error, $"Property table quiery error: {getViewResult}");
                return;
            }
            // FirstOrDefault over the dictionary yields a default pair with a null array when
            // nothing matches, so ?[1] gives null instead of throwing.
            var value = allFields.FirstOrDefault(x => x.Value[0].Equals("ProductSetupInfoName", StringComparison.CurrentCultureIgnoreCase)).Value?[1];
            engine.Log(LogLevel.Verbose, "Success. Result - " + value);
            if (value == null)
            {
                return;
            }
            package.ProductRegistryEntry = value;
        }
        public static string SourceListGetInfo(IEngineWrapper engine, string productCode, string property)
        {
            engine.Log(LogLevel.Verbose, "Trying to get " + property + " for " + productCode);
            int returnLenght = 512;
            StringBuilder returnValue = new StringBuilder(returnLenght);
            // The machine context selects the per-machine installation and a null SID is required
            // with it. The buffer holds 512 characters and is never retried, so a longer value or a
            // failed call comes back as whatever the buffer holds, often an empty string.
            uint result = MsiSourceListGetInfo(productCode, null, (int)TagMsiInstallContext.Machine, 0, property, returnValue, ref returnLenght);
            if (result != 0)
            {
                engine.Log(LogLevel.Verbose, $"Error code - {result}");
            }
            else
            {
                engine.Log(LogLevel.Verbose, $"Success. Result - {returnValue}");
            }
            return returnValue.ToString();
        }
        /// <summary>
        /// Returns the raw code, 0 on success, and writes to the same per-machine context that
        /// SourceListGetInfo reads.
        /// </summary>
        public static uint SourceListSetInfo(IEngineWrapper engine, string productCode, string property, string value)
        {
            engine.Log(LogLevel.Verbose, "Trying to SET " + property + " for " + productCode + " to " + value);
            uint result = MsiSourceListSetInfo(productCode, null, (int)TagMsiInstallContext.Machine, 0, property, value);

            if (result != 0)
            {
                engine.Log(LogLevel.Verbose, $"Error code - {result}");
            }
            return result;
        }
        /// <summary>
        /// Uses the same single 512-character try as SourceListGetInfo, so an unknown product or
        /// property returns an empty string rather than an error.
        /// </summary>
        public static string GetProductInfo(IEngineWrapper engine, string productCode, string property)
        {
            engine.Log(LogLevel.Verbose, "Trying to get " + property + " for " + productCode);
            int returnLenght = 512;
            StringBuilder returnValue = new StringBuilder(returnLenght);
            int result = MsiGetProductInfo(productCode, property, returnValue, ref returnLenght);
            if (result != 0)
            {
                engine.Log(LogLevel.Verbose, $"Error code - {result}");
            }
            else
            {
                engine.Log(LogLevel.Verbose, $"Success. Result - {returnValue}");
            }
            return returnValue.ToString();
        }
        /// <summary>
        /// Enumerates the installed product's features by index until MsiEnumFeatures returns
        /// nonzero, normally the no-more-items code; 39 characters fit the longest feature name and
        /// its terminator.
        /// </summary>
        public static void GetProductFeatures(IEngineWrapper engine, ref Package package)
        {
            engine.Log( LogLevel.Verbose, "Getting information about features in msi package - " + package.Id);
            StringBuilder feature = new StringBuilder(39);
            StringBuilder parent = new StringBuilder(39);
            int idx = 0;
            var packageFeatures = new List<PackageFeature>();
            while (MsiEnumFeatures(package.ProductCode, idx, feature, parent) == 0)
            {
                var packageFeature = new PackageFeature
                {
                    Id = package.Id,
                    Parent = parent.ToString(),
                    Feature = feature.ToString(),
                };

                // The buffers are reused on each pass, so their text is copied out with ToString
                // before the next index overwrites it.
                GetProductFeaturesStates(engine, package.ProductCode, feature.ToString(), out var state);

                packageFeature.State = state;
                packageFeatures.Add(packageFeature);
                idx += 1;
            }
            package.PackageFeatures = packageFeatures.ToArray();
            engine.Log( LogLevel.Verbose, "Success!");
        }
        /// <summary>
        /// Maps installer state codes 1 to 4 (advertised, absent, local, source); every other code,
        /// including negative ones such as unknown or invalid, becomes Unknown.
        /// </summary>
        public static void GetProductFeaturesStates(IEngineWrapper engine, string productCode, string featureId, out FeatureState state)
        {
            int msiFeatureState = MsiQueryFeatureState(productCode, featureId);
            switch (msiFeatureState)
            {
                case 1:
                    state = FeatureState.Advertised;
                    break;
                case 2:
                    state = FeatureState.Absent;
                    break;
                case 3:
                    state = FeatureState.Local;
                    break;
                case 4:
                    state = FeatureState.Source;
                    break;
                default:
                    state = FeatureState.Unknown;
                    break;
            }
        }
        /// <summary>
        /// Collects versions of every product that shares the upgrade code; a null collection
        /// returns ErrorMoreData at once without any lookup.
        /// </summary>
        public static int GetProductVersion(IEngineWrapper engine, string upgradeCode, ICollection<string> foundVersions)
        {
            if (foundVersions == null)
            {
                return ErrorMoreData;
            }
            int result;
            int i = 0;
            // The loop ends at the first nonzero enumeration code, so a normal run returns
            // ErrorNoItems (259) rather than NoError, even when versions were found.
            while ((result = GetProductCodeByUpgradeCode(engine, upgradeCode, out var productCode, i)) == NoError)
            {
                engine.LogVerbose("Now getting ProductVersion");
                // A version is skipped only when the lookup failed and the value is blank, so a
                // successful lookup that returns an empty value still adds an empty string.
                if ((GetPropertyValue(engine, productCode, "ProductVersion", out var productVersion, ProductVersionManualExtractor) != NoError) && string.IsNullOrWhiteSpace(productVersion))
                {
                    engine.Log(LogLevel.Verbose, "Can't get 'ProductVersion' for " + productCode);
                }
                else
                {
                    foundVersions.Add(productVersion);
                }

                i++;
            }
            return result;
        }
        public static int GetDisplayName(IEngineWrapper engine, string productCode, out string displayName)
        {
            return GetPropertyValue(engine, productCode, "DisplayName", out displayName, ProductNameManualExtractor);
        }
        /// <summary>
        /// On ErrorMoreData the count has been set to the needed length without the terminator; for
        /// a 1500-character value cch becomes 1501 before the retry.
        /// </summary>
        private static int GetPropertyValue(IEngineWrapper engine, string productCode, string propertyName, out string propertyValue, Func<string, string> manualExtractor = null)
        {
            StringBuilder sb = new StringBuilder(1024);
            int cch = sb.Capacity;
            sb.Length = 0;
            int result = MsiGetProductInfo(productCode, propertyName, sb, ref cch);
            if (result == ErrorMoreData)
            {
                cch += 1;
                sb.EnsureCapacity(cch);
                result = MsiGetProductInfo(productCode, propertyName, sb, ref cch);
            }

            // The registry fallback runs only for unknown product or property; it turns the result
            // into NoError only when it finds a non-blank value, and otherwise propertyValue may
            // be null.
            if ((result == ErrorUnknownProduct || result == ErrorUnknownProperty) && manualExtractor != null)
            {
                engine.LogVerbose("Try get '" + propertyName + "' for " + productCode + " manually.");
                propertyValue = manualExtractor(productCode);
                result = propertyValue.IsNotNullOrWhiteSpace() ? NoError : result;
            }
            else
            {
                // For any other code the buffer text is returned as it stands, which may be empty
                // on failure.
                propertyValue = sb.ToString();
            }

            return result;
        }
        private static string ProductVersionManualExtractor(string productCode)
        {
            return ProductInfoManualExtractor(productCode, "DisplayVersion");
        }
        private static string ProductNameManualExtractor(string productCode)
        {
            return ProductInfoManualExtractor(productCode, "DisplayName");
        }
        /// <summary>
        /// Reads from the per-machine installer data kept under the LocalSystem SID S-1-5-18, with
        /// the product code transformed into the key name; a missing key or a value that is not a
        /// string gives null.
        /// </summary>
        private static string ProductInfoManualExtractor(string productCode, string propertyName)
        {
            StringBuilder sb = new StringBuilder(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\");
            sb.Append(productCode.GetDarwinTransformation());
            sb.Append(@"\InstallProperties");
            RegistryKey localKey = GetRegistryKey(sb.ToString());
            // using accepts a null key, so a missing registry key needs no separate check.
            using (localKey)
            {
                return localKey?.GetValue(propertyName) as string;
            }
        }
        /// <summary>
        /// An empty upgrade code returns ErrorNoItems without calling the installer, so loops over
        /// product indexes end at once.
        /// </summary>
        public static int GetProductCodeByUpgradeCode(this IEngineWrapper engine, string upgradeCode, out string productCode, int iProductIndex = 0)
        {
            StringBuilder productCodeBuilder = new StringBuilder(39);
            engine.LogVerbose("Looking for product with upgrade code - " + upgradeCode + "!");
            // The upgrade code is rewritten in braced "B" form, which the installer API expects;
            // new Guid throws a FormatException on text that is not a GUID, and 39 characters fit
            // a braced GUID and its terminator.
            int result = string.IsNullOrEmpty(upgradeCode) ? ErrorNoItems :
                MsiEnumRelatedProducts(new Guid(upgradeCode).ToString("B"), 0, iProductIndex, productCodeBuilder);
            // On any nonzero result productCode is empty, never a leftover value from the buffer.
            productCode = result == NoError ? productCodeBuilder.ToString() : string.Empty;
            if (productCode.IsNotNullOrWhiteSpace())
            {
                engine.LogVerbose("Found product - " + productCode + "!");
            }
            return result;
        }
    }
}
