/*
 * Reads Windows Installer data through msi.dll and the WindowsInstaller interop wrappers to fill a
 * Package with an installed product's features and their states, display name, install location,
 * source info, per-feature service links and one Property value. GetInformationAboutMsi drives the
 * flow. It enumerates installed features first, queries product and source-list properties, then
 * opens the cached or source .msi and runs GetInfoAboutFeatures, GetInfoAboutServicesInFeatures
 * and TryGetProductRegistryEntry against one database handle. Table queries go through GetView,
 * which stores rows in a dictionary keyed from 0, so the shared dictionary is cleared between
 * queries. Separate helpers look up product versions and product codes by upgrade code, with a
 * registry fallback for ProductVersion and ProductName.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using InstallerUI.src.InstallPrepare;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using WindowsInstaller;
using System.Text.RegularExpressions;
using InstallerUI.src.InstallerTools;
using Newtonsoft.Json;
using System.Globalization;
using InstallerUI.src.Various;
using System.IO;
using Microsoft.Win32;
using System.Linq;

namespace InstallerUI.src.Msi
{
    /// <summary>
    /// обертка над WindowInstaller.msi от Microsoft
    /// </summary>
    internal static class MsiExtensions
    {
        #region constants

        /// <summary>
        /// Length of a GUID string in braced form: 32 hex digits, four hyphens and two braces. A
        /// buffer that receives one needs one more character for the terminator.
        /// </summary>
        internal const int MaxGuidChars = 38;

        /// <summary>
        /// Win32 result codes, compared against the raw int returns of the msi.dll imports below,
        /// where the MsiError enum is not used.
        /// </summary>
        internal const int NoError = 0;
        internal const int ErrorNoMoreItems = 259;
        internal const int ErrorUnknownProduct = 1605;
        internal const int ErrorUnknownProperty = 1608;
        internal const int ErrorMoreData = 234;

        #endregion

        #region wrap DLL

        /// <summary>
        /// Called with index 0, 1, 2 and so on until it returns a non-zero code. The buffer must
        /// hold a 38-character product code plus its terminator, which is why callers pass capacity
        /// 39.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiEnumRelatedProducts(
            string lpUpgradeCode,  // Upgrade code GUID of related products
            int dwReserved,         // Must be 0
            int iProductIndex,      // 0-based index into related products
            StringBuilder lpProductBuf  // Buffer to get product code GUID of related products
            );

        /// <summary>
        /// cchValueBuf goes in as the buffer capacity and comes back as the value length. On 234 it
        /// holds the length needed without the terminator, which GetProperty uses to grow the
        /// buffer.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiGetProductInfo(
            string product,        // Specified product
            string property,   // Name of property
            StringBuilder valueBuf, // Buffer to receive property value
            ref int cchValueBuf // Size of valueBuf buffer
            );


        /// <summary>
        /// Gets the installed features of a product.
        /// </summary>
        /// <param name="szProduct">The product code of the product.</param>
        /// <param name="iFeatureIndex"></param>
        /// <param name="lpFeatureBuf"></param>
        /// <param name="lpParentBuf"></param>
        /// <returns>
        /// The index into the array of installed features. The first time MsiEnumFeatures is called, iFeatureIndex should be 0. On each subsequent call, iFeatureIndex is incremented. When the function returns the last feature, lpFeatureBuf will be the last feature and lpParentBuf will be empty.
        /// </returns>
        ///<remarks>
        /// Once MsiEnumFeatures is called, that MSIHANDLE is locked for querying until all of the values are returned successfully. If MsiEnumFeatures is called while another call is pending for the specified MSIHANDLE, it returns ERROR_FUNCTION_FAILED.
        /// A known bug requires that szProduct be the GUID that the installer uses for the current install context. Use the GUID returned from a call to MsiEnumClients.
        ///</remarks>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiEnumFeatures(
            string szProduct,
            int iFeatureIndex,
            StringBuilder lpFeatureBuf,
            StringBuilder lpParentBuf);


        /// <summary>
        /// Gets the installed state of a product feature.
        /// </summary>
        /// <param name="szProduct">The product code of the product installed on the machine. This can be a squashed guid or a standard GUID, with optional enclosing braces (curly brackets).</param>
        /// <param name="szFeature">The feature name in the Feature column of the Feature table.</param>
        /// <returns>
        /// lpInstalledState
        /// A pointer to a variable that receives the installed state of the product feature.The variable can be one of the following values:
        /// </returns>
        ///<remarks>
        /// In order for MsiQueryFeatureState to work correctly on a per user managed installation, the per machine registry key (HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\Current Version\Installer\Features) must be created during install. Normally this is the default. If this registry key is not created during install, the user's registry key will be used as a fallback to store feature information.
        ///</remarks>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int MsiQueryFeatureState(
            string szProduct,
            string szFeature);


        /// <summary>
        /// Called here only with the machine context and a null user SID, which that context
        /// requires; pcchValue is in/out in the same way as cchValueBuf above.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern UInt32 MsiSourceListGetInfo(
            string szProductCodeOrPatchCode,
            string szUserSid,
            int dwContext,
            UInt32 dwOptions,
            string szProperty,
            StringBuilder szValue,
            ref int pcchValue);

        /// <summary>
        /// Writes one source-list property for the product and returns 0 on success or a Win32
        /// error code.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern UInt32 MsiSourceListSetInfo(
            string szProductCodeOrPatchCode,
            string szUserSid,
            int dwContext,
            UInt32 dwOptions,
            string szProperty,
            string szValue);

        #endregion

        #region methods


        /// <summary>
        /// Values longer than the 512-character buffer are read again into a buffer of the length
        /// the first call returns.
        /// </summary>
        public static MsiError GetField(int @hRec, uint fieldIndex, ref string field)
        {
            uint buffSize = 512;
            StringBuilder sb = new StringBuilder((int)buffSize);
            var func = MsiInterop.MsiRecordGetString(@hRec, fieldIndex, sb, ref buffSize);
            if (func == MsiError.MoreData)
            {
                // Example: a 700-character value makes the first call return MoreData and set
                // buffSize to 700. The increment makes room for the terminator, so the second
                // call, with capacity 701, succeeds.
                sb.EnsureCapacity((int)++buffSize);
                func = MsiInterop.MsiRecordGetString(@hRec, fieldIndex, sb, ref buffSize);
            }
            // On any error, field is left untouched, so callers keep whatever value it had before.
            if (func == MsiError.NoError)
            {
                field = sb.ToString();
            }
            return func;
        }

        /// <summary>
        /// Copies record fields 1..count into dbString[0..count-1], because MSI record fields are
        /// numbered from 1. It stops at the first failing field and returns that code, leaving
        /// later slots as they were; count 0 returns NoError.
        /// </summary>
        public static MsiError GetString(int @record, uint count, ref string[] dbString)
        {
            MsiError error = MsiError.NoError;
            for (uint i = 1; i <= count; i++)
            {
                error = GetField(@record, i, ref dbString[i - 1]);
                if (error != MsiError.NoError)
                {
                    return error;
                }
            }
            return error;
        }

        /// <summary>
        /// Reads fields 1, 2 and onward until a field comes back empty or a read fails, storing
        /// each value at index field-1. It returns NoError when it stopped on an empty field;
        /// otherwise it returns the failing read's code.
        /// </summary>
        public static MsiError GetStringBeforeEmpty(int @record, uint count, ref string[] dbString)
        {
            MsiError error;
            uint i = 0;
            string str = "";
            while ((error = GetField(@record, (i + 1), ref str)) == MsiError.NoError)
            {
                if (string.IsNullOrEmpty(str) || error == MsiError.NoData)
                {
                    break;
                }
                i++;
                dbString[i - 1] = str;
            }
            return error;
        }

        /// <summary>
        /// Runs sql on an open database and stores every row as a string array under keys 0, 1, 2
        /// and so on. Existing entries with those keys are overwritten and any others are kept, so
        /// callers clear allFields before reusing it. The view handle is closed on every path once
        /// it has been opened; the database handle stays with the caller.
        /// </summary>
        public static MsiError GetView(int hBase, string sql, ref Dictionary<uint, string[]> allFields)
        {
            int viewHandle;
            MsiError res = MsiInterop.MsiDatabaseOpenView(hBase, sql, out viewHandle);
            if (res != MsiError.NoError)
            {
                return res;
            }
            int hrec = MsiInterop.MsiCreateRecord(0); //no parameters
            res = (MsiError)MsiInterop.MsiViewExecute(viewHandle, hrec);
            MsiInterop.MsiCloseHandle(hrec);

            if (res != MsiError.NoError)
            {
                MsiInterop.MsiCloseHandle(viewHandle);
                return res;
            }

            // Column names are read into a fixed 30-slot array. The row width used below comes
            // from the field count of the same column-info record, not from this array.
            uint maxFieldsCount = 30;
            MsiInterop.MsiViewGetColumnInfo(viewHandle, MsiColInfoType.Names, out hrec);
            string[] colNames = new string[maxFieldsCount];
            GetStringBeforeEmpty(hrec, maxFieldsCount, ref colNames);

            //так получаем количество реально заполненных полей
            uint fields = MsiInterop.MsiRecordGetFieldCount(hrec);
            MsiInterop.MsiCloseHandle(hrec);
            uint countr = 0;

            // MsiViewFetch returns NoMoreItems after the last row. Any other non-success code also
            // ends the loop and is handled as a failure below.
            while ((res = (MsiError)MsiInterop.MsiViewFetch(viewHandle, ref hrec)) == MsiError.NoError)
            {
            // Each row gets its own array of exactly fields entries. If a field read fails, that
            // slot and those after it stay null, and the row is still stored.
            string[] realFieldValues = new string[fields];
                GetString(@hrec, @fields, ref realFieldValues);
                allFields[countr] = realFieldValues;
                countr++;
                // Each fetched record handle is closed before the next fetch reuses hrec.
                MsiInterop.MsiCloseHandle(@hrec);
            }

            // Only NoMoreItems counts as a normal end. In that case the view is closed and the
            // result of closing it is returned.
            if (res != MsiError.NoMoreItems)
            {
                MsiInterop.MsiCloseHandle(viewHandle);
                return res;
            }

            res = (MsiError)MsiInterop.MsiViewClose(viewHandle);
            MsiInterop.MsiCloseHandle(viewHandle);
            return res;
        }

        #endregion

        /// <summary>
        /// Opens the .msi at path in persistMode, runs sql through GetView and closes the database.
        /// When the query fails, its error is returned; otherwise the method returns the result of
        /// MsiCloseHandle, not of the query.
        /// </summary>
        public static MsiError GetDataBaseTable(string path, string sql, MsiDbPersistMode persistMode, ref Dictionary<uint, string[]> allFields)
        {
            int hBase;

            //opening database
            var resOpenningDatabase = MsiInterop.MsiOpenDatabase(path, persistMode, out hBase);
            if (resOpenningDatabase == MsiError.NoError)
            {
                //and querying it
                var result = GetView(hBase, sql, ref allFields);
                if (result != MsiError.NoError)
                {
                    MsiInterop.MsiCloseHandle(hBase);
                    return result;
                }
            }
            var cResult = MsiInterop.MsiCloseHandle(hBase);

            return cResult;
        }

        /// <summary>
        /// Reads the Feature table and copies Title, Description, Display, Level, Directory and
        /// Attributes onto the matching entries of package.PackageFeatures, so GetProductFeatures
        /// must have filled that array first. The column indexes follow the Feature table's column
        /// order: Feature, Feature_Parent, Title, Description, Display, Level, Directory_,
        /// Attributes.
        /// </summary>
        public static MsiError GetInfoAboutFeatures(Engine engine, int hBase, ref Package package,
            ref Dictionary<uint, string[]> allFields)
        {
            string sql = "SELECT * FROM Feature";

            engine.Log(LogLevel.Verbose, string.Format("Executing: {0}", sql));
            MsiError result = GetView(hBase, sql, ref allFields);
            engine.Log(LogLevel.Verbose, string.Format("Table Feature from msi - {0}", JsonConvert.SerializeObject(allFields)));
                foreach (KeyValuePair<uint, string[]> keyPair in allFields)
                {
                    for (int j = 0; j < package.PackageFeatures.Length; j++)
                    {
                    //IMPORTANT: Feature id contains '_' instead of '.'
                        if (package.PackageFeatures[j].Feature == keyPair.Value[0])
                        {
                            package.PackageFeatures[j].Title = keyPair.Value[2];
                            package.PackageFeatures[j].Description = keyPair.Value[3];
                            package.PackageFeatures[j].Display = keyPair.Value[4];
                            package.PackageFeatures[j].Level = keyPair.Value[5];
                            package.PackageFeatures[j].Directory = keyPair.Value[6];
                            package.PackageFeatures[j].Attributes = keyPair.Value[7];
                            // Stops at the first PackageFeature with that name; table rows with no
                            // matching feature are ignored.
                            break;
                        }
                    }
                }

                // Returns GetView's code; rows read before a failure have still been applied
                // above.
                return result;
            }

        /// <summary>
        /// Builds package.ServiceFeature, a map from an MSI feature to the service features tied to
        /// it, in two passes. The first pass collects the Target of every custom action whose name
        /// matches RemoveDriver…Rollback_prepare. The second reads which feature each file belongs
        /// to and links each target to a feature. A failed query is only logged, and processing
        /// continues with whatever rows were read.
        /// </summary>
        public static MsiError GetInfoAboutServicesInFeatures(Engine engine, int hBase, ref Package package,
            ref Dictionary<uint, string[]> allFields)
        {
            string sql = "SELECT Action,Target FROM CustomAction";

            engine.Log(LogLevel.Verbose, string.Format("Executing: {0}", sql));
            MsiError result = GetView(hBase, sql, ref allFields);

            if (result != MsiError.NoError)
            {
                engine.Log(LogLevel.Verbose, "Error in getView");
            }


            //First, collect targets of "RemoveDriver...Rollback_prepare" custom actions
            //Set driver component ids
            Regex regexp = new Regex("^RemoveDriver\\w*Rollback_prepare$", RegexOptions.IgnoreCase);
            // Targets are kept in custom-action order, and a target appears once for each matching
            // action that uses it.
            List<string> driverComponentIds = new List<string>();
                foreach (KeyValuePair<uint, string[]> keyPair in allFields)
                {
                    // Value[0] is Action and Value[1] is Target, following the column order of the
                    // SELECT.
                    if (regexp.IsMatch(keyPair.Value[0]))
                    {
                        driverComponentIds.Add(keyPair.Value[1]);
                    }
                }

            //free memory
                allFields.Clear();
            //And help with the follow query:
            //File table joined with FeatureComponents gives the feature each file belongs to
            sql = "SELECT File.Component_, File.FileName, FeatureComponents.Feature_, FeatureComponents.Component_ FROM File, FeatureComponents where File.Component_=FeatureComponents.Component_";
            engine.Log(LogLevel.Verbose, string.Format("Executing: {0}", sql));
            // Row layout: [0] File.Component_, [1] File.FileName, [2] FeatureComponents.Feature_,
            // [3] FeatureComponents.Component_.
            result = GetView(hBase, sql, ref allFields);

            if (result != MsiError.NoError)
            {
                engine.Log(LogLevel.Verbose, "Error in getView");
            }

            //For targets that are not features, find the feature of the driver file
            //and bind the service feature to it.
            //For feature targets, bind the service feature to the name directly.
            try
            {
                // Any exception from the Tools lookups or the matching stops the whole loop, but
                // links added before it stay in package.ServiceFeature.
                foreach (string driverComponentId in driverComponentIds)
                {
                // This is a case-insensitive substring test, so a target such as MyFeatureDriver
                // also takes the feature branch below.
                if (driverComponentId.IndexOf("Feature", StringComparison.InvariantCultureIgnoreCase) == -1) //if id != feature
                     {
                        string driverComponent = string.Empty;
                        String serviceFeature = string.Empty;
                        // The two ref values come back from GetFileServiceInfo: driverComponent is
                        // compared with file names below, and serviceFeature is the value stored.
                        Tools.GetFileServiceInfo(engine, driverComponentId, ref driverComponent, ref serviceFeature);
                    foreach (KeyValuePair<uint, string[]> keyPair in allFields)
                        {
                            //File name can include a short name (i.e 082A2F~1.INF|082A2F04C7FE4CE7820B864538928BB2.txt)
                            //So we remove it, such manipulations needed,
                            //because driver component in upgrade json isn't abridged
                            if (String.Compare(keyPair.Value[1].IndexOf('|') != -1 ? keyPair.Value[1].Split('|')[1] : keyPair.Value[1], driverComponent, true, CultureInfo.InvariantCulture) == 0)
                            {
                                // Every matching file adds an entry, so a driver shipped as
                                // several files in one feature adds serviceFeature to that
                                // feature's list several times.
                                if (!package.ServiceFeature.ContainsKey(keyPair.Value[2]))
                                {
                                    package.ServiceFeature[keyPair.Value[2]] = new List<string>();
                                }
                                package.ServiceFeature[keyPair.Value[2]].Add(serviceFeature);
                            }
                        }
                    }
                    else
                    {
                        string name = string.Empty;
                        string feature = string.Empty;
                    // Here the ref values give the key feature and the value to add directly,
                    // without any file lookup.
                    Tools.GetServiceFeatureInfo(engine, driverComponentId, ref name, ref feature);

                        if (!package.ServiceFeature.ContainsKey(name))
                        {
                            package.ServiceFeature[name] = new List<string>();
                        }
                        package.ServiceFeature[name].Add(feature);
                    }
                        
                    }
            }
            catch (Exception e)
            {
                engine.Log(LogLevel.Error, string.Format("ERROR while trying to get file-service information: {0}", e.Message));
                engine.Log(LogLevel.Verbose, "ALARM!!! Need Another method to detect drivers in features");
            }

            engine.Log(LogLevel.Verbose, string.Format("Result information about package - {0}", JsonConvert.SerializeObject(package)));
            // Returns the code of the second query only; the CustomAction query's result is logged
            // and then dropped.
            return result;
        }

        /// <summary>
        /// Fills package for an installed product. Features and their states come from the
        /// installer's registration; display name, location and source info come from product and
        /// source-list properties; titles, service links and the Property value come from the .msi
        /// database.
        /// </summary>
        public static void GetInformationAboutMsi(
            Engine engine, string productCode, ref Package package)
        {
            //Getting features for package we want to untall
            GetProductFeatures(engine, productCode, ref package);

            int hBase;
            Dictionary<uint, string[]> allFields = new Dictionary<uint, string[]>();

            engine.Log(LogLevel.Verbose, string.Format("Get information about installed package - {0}", package.Id));

            //DisplayName
            package.DisplayName = GetProductInfo(engine, productCode, "DisplayName");

            //Check display name, should always get installed package. 
            if (string.IsNullOrEmpty(package.DisplayName))
            {
                package.DisplayName = GetProductInfo(engine, productCode, "ProductName");
            }

            //install location
            string installLocation = GetProductInfo(engine, productCode, "InstallLocation");
            //check it out for '/' at the end. This can cause problem with ARG parsing in future
            if (!string.IsNullOrEmpty(installLocation) && installLocation.Length > 1)
            {
                // Example: C:\App\ becomes C:\App, while a drive root C:\ keeps its backslash. The
                // Length > 1 check above keeps index Length - 2 in range.
                if ((installLocation[installLocation.Length - 1] == '\\') && (installLocation[installLocation.Length - 2] != ':'))
                {
                    installLocation = installLocation.Remove(installLocation.Length - 1);
                }
            }
            package.InstallLocation = installLocation;

            //Last used source
            package.LastUsedSource = SourceListGetInfo(engine, productCode, "LastUsedSource");
            //msi package name
            package.PackageName = SourceListGetInfo(engine, productCode, "PackageName");

            // LocalPackage is the cached copy of the .msi kept by Windows Installer. It is opened
            // when it exists on disk; otherwise the path built from the last used source and the
            // package name is used.
            string localPackagePath = GetProductInfo(engine, productCode, "LocalPackage");

            string filePathCandidate = Path.Combine(package.LastUsedSource, package.PackageName);
            //opening database
            var resOpenningDatabase = MsiInterop.MsiOpenDatabase(
                !string.IsNullOrEmpty(localPackagePath) && File.Exists(localPackagePath)
                    ? localPackagePath
                    : filePathCandidate, MsiDbPersistMode.ReadOnly, out hBase);
            // All three table reads share hBase and allFields. Clearing between them matters
            // because GetView writes rows under keys starting at 0, and a longer earlier result
            // would otherwise leave its extra rows mixed with the next query's rows.
            if (resOpenningDatabase == MsiError.NoError)
            {
                GetInfoAboutFeatures(engine, hBase, ref package, ref allFields);
                allFields.Clear();
                GetInfoAboutServicesInFeatures(engine, hBase, ref package, ref allFields);
                allFields.Clear();

                // ShortcutValue is computed from ProductRegistryEntry, so this read must come
                // first. If it finds nothing, the entry keeps its previous value.
                TryGetProductRegistryEntry(engine, hBase, ref package, ref allFields);

                package.ShortcutValue = Tools.GetPackageShortcutsState(engine, package.ProductRegistryEntry);
            }

            MsiInterop.MsiCloseHandle(hBase);
        }

        /// <summary>
        /// Looks up the ProductSetupInfoName row of the Property table (columns Property, Value)
        /// with a case-insensitive name match, and stores its value in
        /// package.ProductRegistryEntry.
        /// </summary>
        private static void TryGetProductRegistryEntry(
            Engine engine, int hBase, ref Package package, ref Dictionary<uint, string[]> allFields)
        {
            engine.Log(LogLevel.Verbose, string.Format("Trying to get Properties for {0}", package.Id));

            string sqlQuiery = "SELECT * FROM Property";

            var result = GetView(hBase, sqlQuiery, ref allFields);

            if (result != MsiError.NoError)
            {
                engine.Log(LogLevel.Error, string.Format("Property table quiery error: {0}", result));
                return;
            }

            // FirstOrDefault on a dictionary gives a default pair with a null Value when no row
            // matches; the ?. operator turns that case into null.
            var desktopShortcutPath = allFields.FirstOrDefault(x => x.Value[0].Equals("ProductSetupInfoName", StringComparison.CurrentCultureIgnoreCase)
                ).Value?[1];

            engine.Log(LogLevel.Verbose, string.Format("Success. Result - {0}", desktopShortcutPath));

            // If the row is missing, ProductRegistryEntry is left as it was.
            if (desktopShortcutPath == null)
            {
                return;
            }

            package.ProductRegistryEntry = desktopShortcutPath;
        }

        /// <summary>
        /// Reads one source-list property, such as LastUsedSource or PackageName, for a per-machine
        /// product into a 512-character buffer. A non-zero code is only logged, and the method
        /// returns the buffer's text in both cases.
        /// </summary>
        public static string SourceListGetInfo(Engine engine, string productCode, string property)
        {
            engine.Log(LogLevel.Verbose, string.Format("Trying to get {0} for {1}", property, productCode));

            int bufferSize = 512;
            var sb = new StringBuilder(bufferSize);

            var resGetUserSid = MsiSourceListGetInfo(productCode, null, (int)MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE, 0, property, sb, ref bufferSize);

            if (resGetUserSid != 0)
            {
                engine.Log(LogLevel.Verbose, string.Format("Error code - {0}", resGetUserSid));
            }
            else
            {
                engine.Log(LogLevel.Verbose, string.Format("Success. Result - {0}", sb));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sets one source-list property for a per-machine product and returns the raw code, which
        /// is 0 on success.
        /// </summary>
        public static uint SourceListSetInfo(Engine engine, string productCode, string property, string value)
        {
            engine.Log(LogLevel.Verbose, string.Format("Trying to get {0} for {1}", property, productCode));

            var result = MsiSourceListSetInfo(productCode, null, (int)MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE, 0, property, value);

            if (result != 0)
            {
                engine.Log(LogLevel.Verbose, string.Format("Error code - {0}", result));
            }

            return result;
        }

        /// <summary>
        /// Follows the same pattern as SourceListGetInfo but goes through MsiGetProductInfo, for
        /// product properties such as DisplayName, InstallLocation or LocalPackage. Unlike
        /// GetProperty, it makes no second call for longer values.
        /// </summary>
        public static string GetProductInfo(Engine engine, string productCode, string property)
        {
            engine.Log(LogLevel.Verbose, string.Format("Trying to get {0} for {1}", property, productCode));

            int bufferSize = 512;
            var sb = new StringBuilder(bufferSize);

            var resGetUserSid = MsiGetProductInfo(productCode, property,
                sb, ref bufferSize);

            if (resGetUserSid != 0)
            {
                engine.Log(LogLevel.Verbose, string.Format("Error code - {0}", resGetUserSid));
            }
            else
            {
                engine.Log(LogLevel.Verbose, string.Format("Success. Result - {0}", sb));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Enumerates the product's installed features by index from 0 until MsiEnumFeatures
        /// returns non-zero. It records each feature, its parent and its installed state, and
        /// replaces package.PackageFeatures with the result.
        /// </summary>
        public static void GetProductFeatures(Engine engine, string productCode, ref Package package)
        {
            engine.Log(LogLevel.Verbose, string.Format("Getting information about features in msi package - {0}", package.Id));
            // Capacity 39 fits a 38-character feature name, the Feature table's maximum, plus the
            // terminator.
            StringBuilder sbFeature = new StringBuilder(39);
            StringBuilder sbParentFeature = new StringBuilder(39);
            int itemIndex = 0;
            var packageFeatures = new List<PackageFeature>();
            while (MsiEnumFeatures(productCode, itemIndex, sbFeature, sbParentFeature) == 0)
            {
                // Id ties each feature back to its package, and Parent is empty for a top-level
                // feature.
                PackageFeature feature = new PackageFeature()
                {
                    Id = package.Id,
                    Parent = sbParentFeature.ToString(),
                    Feature = sbFeature.ToString(),
                };
                FeatureState state;
                GetProductFeaturesStates(engine, productCode, sbFeature.ToString(), out state);
                feature.State = state;
                packageFeatures.Add(feature);
                itemIndex++;
            }

            package.PackageFeatures = packageFeatures.ToArray();

            engine.Log(LogLevel.Verbose, "Success!");
        }
        /// <summary>
        /// Maps the INSTALLSTATE value returned by MsiQueryFeatureState to FeatureState. Any value
        /// outside the four cases becomes Unknown.
        /// </summary>
        public static void GetProductFeaturesStates(Engine engine, string productCode, string featureId, out FeatureState state)
        {
            switch (MsiQueryFeatureState(productCode, featureId))
            {
                case (int)WindowsInstaller.InstallState.Advertised:
                    state = FeatureState.Advertised;
                    break;
                case (int)WindowsInstaller.InstallState.Absent:
                    state = FeatureState.Absent;
                    break;
                case (int)WindowsInstaller.InstallState.Local:
                    state = FeatureState.Local;
                    break;
                case (int)WindowsInstaller.InstallState.Source:
                    state = FeatureState.Source;
                    break;
                default:
                    state = FeatureState.Unknown;
                    break;
            }
        }

        /// <summary>
        /// Reads a product property into sbBuffer, using the buffer's capacity as the size and
        /// reading once more with a larger buffer on 234. For ProductVersion and ProductName, if
        /// the installer reports an unknown product or property, it falls back to the per-machine
        /// InstallProperties registry key. It returns 0 on success or the installer's code.
        /// </summary>
        public static int GetProperty(
            Engine engine, string productCode, string propertyName, StringBuilder sbBuffer)
        {
            int sbSize = sbBuffer.Capacity;

            // Clear current string, note however that it won't free up the buffer
            sbBuffer.Length = 0;

            int ret = MsiGetProductInfo(productCode, propertyName, sbBuffer, ref sbSize);

            // Example: capacity 1024 and a 1500-character value return 234 with sbSize set to
            // 1500. The buffer grows to 1501, so the second call fits both the value and the
            // terminator.
            if (ret == ErrorMoreData)
            {
                sbSize++;
                sbBuffer.EnsureCapacity(sbSize);
                ret = MsiGetProductInfo(productCode, propertyName, sbBuffer, ref sbSize);
            }

            // REG_SZ property type need some special treatment
            if ((ret == ErrorUnknownProduct || ret == ErrorUnknownProperty)
                && (String.Compare(propertyName, "ProductVersion", StringComparison.Ordinal) == 0
                || String.Compare(propertyName, "ProductName", StringComparison.Ordinal) == 0))
            {
                StringBuilder sb = new StringBuilder();
                // S-1-5-18 is the LocalSystem SID, under which Windows Installer stores
                // per-machine product data. The product key name is the packed form of the product
                // code built below.
                sb.Append("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Installer\\UserData\\S-1-5-18\\Products\\");
                // Throws FormatException if productCode is not a valid GUID string.
                Guid guid = new Guid(productCode);
                RegistryKey rk;
                // ToByteArray stores the first three GUID groups little-endian, and the nibble
                // swap reverses each byte's hex digits; together they give the packed code. For a
                // code starting {12345678-, the bytes 78 56 34 12 become 87 65 43 21, so the key
                // starts 87654321.
                foreach (byte b in guid.ToByteArray())
                {
                    int i = (((b & 0x0F) << 4) + ((b & 0xF0) >> 4));
                    sb.AppendFormat("{0:X2}", i);
                }
                sb.Append("\\InstallProperties");
                rk = RegistryHelpers.GetRegistryKey(sb.ToString());
                if (rk != null)
                {
                    String registryValueName = "DisplayName";
                    // ProductVersion is read from DisplayVersion, and ProductName from
                    // DisplayName.
                    if (String.Compare(propertyName, "ProductVersion", StringComparison.Ordinal) == 0)
                    {
                        registryValueName = "DisplayVersion";
                    }
                    string temp = rk.GetValue(registryValueName) as string;
                    // An empty or missing registry value keeps the installer's original error
                    // code.
                    if (!String.IsNullOrEmpty(temp))
                    {
                        sbBuffer.Length = 0;
                        sbBuffer.Append(temp);
                        ret = 0; // ERROR_SUCCESS;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Collects the ProductVersion of every installed product that shares upgradeCode, one
        /// entry per product in enumeration order. It returns the code that ended the enumeration,
        /// normally 259.
        /// </summary>
        public static int GetProductVersion(
            Engine engine, string upgradeCode, ref List<string> foundVersions)
        {
            int ret;
            UInt32 productIndex;

            StringBuilder sbProductCode;
            StringBuilder sbPropertyValue;

            sbProductCode = new StringBuilder(39);
            sbPropertyValue = new StringBuilder(1024);

            productIndex = 0;
            for (; ; )
            {
                ret = MsiEnumRelatedProducts(upgradeCode, 0, (int)productIndex, sbProductCode);
                if (ret != NoError)
                {
                    break;
                }

                string productGuid = sbProductCode.ToString();

                engine.Log(LogLevel.Verbose, string.Format("found product - {0}. Now getting productVersion", productGuid));

                // sbPropertyValue is reused for every product; GetProperty empties it before each
                // read.
                int resultn = GetProperty(engine, productGuid, "ProductVersion", sbPropertyValue);
                if (resultn != NoError)
                {
                    engine.Log(LogLevel.Verbose, string.Format("Can't get 'ProductVersion' for {0}", productGuid));
                }

                // Added even when the lookup failed, so the list keeps exactly one entry per
                // related product.
                foundVersions.Add(sbPropertyValue.ToString());

                productIndex++;
            }

            return ret;
        }

        /// <summary>
        /// Enumerates all related products and leaves productCode set to the last one found; if
        /// none is found, productCode is unchanged. It returns the code that ended the loop,
        /// normally 259, not 0.
        /// </summary>
        public static int GetProductCodeByUpgradeCode(Engine engine, string upgradeCode, ref string productCode)
        {
            int ret;

            StringBuilder sbProductCode;
            StringBuilder sbPropertyValue;

            sbProductCode = new StringBuilder(39);
            sbPropertyValue = new StringBuilder(1024);

            engine.Log(LogLevel.Verbose, string.Format("Looking for product with upgrade code - {0}!", upgradeCode));
            int productSearch = 0;
            while (true)
            {
                ret = MsiEnumRelatedProducts(upgradeCode, 0, productSearch, sbProductCode);
                if (ret != NoError)
                {
                    break;
                }

                productCode = sbProductCode.ToString();

                engine.Log(LogLevel.Verbose, string.Format("Found product - {0}!", productCode));

                productSearch++;
            }

            return ret;
        }
    }
}
