/*
 * Static helpers for an installer extractor. They detect quiet-mode switches, format byte counts
 * with unit names taken from resources, read free space on fixed drives, create a random temp
 * directory, and check for .NET Framework 4.5+ and administrator rights. The checks and the temp
 * directory creation write log lines through LogWrapper. Get45PlusFromRegistry reads the Release
 * registry value and passes it to CheckFor45PlusVersion, which turns it into a version label.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace InstallerExtractor {
    internal static class ExtractorTools {

        #region Fields

        public static bool QuietMode = false;
        public static readonly FileSystemAccessRuleComparer FileSystemAccessRuleComparer = new FileSystemAccessRuleComparer();

        #endregion

        /// <summary>
        /// Null or empty input comes back unchanged; otherwise only the first character is
        /// upper-cased, using current-culture rules, and the rest is kept as is.
        /// </summary>
        public static string FirstCharToUpper(this string input) {
            if(string.IsNullOrEmpty(input)) {
                return input;
            }

            return input.First().ToString().ToUpper() + input.Substring(1);
        }

        public static string GetTemporaryDirectory() {
            // GetRandomFileName gives a new name under the user temp path, so each call creates
            // and returns a fresh, empty directory.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            LogWrapper.WriteLine($"Created temp dir: {path}");

            return path;
        }

        public static string SizeSuffix(this long value) {
            if(value < 0) {
                return "-" + SizeSuffix(-value);
            }
            if(value == 0) {
                return string.Format("0.0 {0}", Resources.SizeSuffixes.Split(';')[0]);
            }

            // The integer part of the base-1024 logarithm picks the unit: for 1536, log is 1.06 so
            // mag is 1, and 1536 / 2^10 = 1.5, shown as "1.5" with the second entry of the
            // semicolon-separated SizeSuffixes resource.
            int mag = (int)Math.Log(value, 1024);
            decimal adjustedSize = (decimal)value / (1L << (mag * 10));

            return string.Format("{0:n1} {1}", adjustedSize, Resources.SizeSuffixes.Split(';')[mag]);
        }

        public static long GetFreeSpace(string driveName) {
            DriveInfo[] drives = DriveInfo.GetDrives();
            foreach(DriveInfo drive in drives) {
                // driveName must equal DriveInfo.Name, which carries a trailing separator such as
                // "C:\", and drives that are not fixed are skipped.
                if(drive.Name.Equals(driveName, StringComparison.InvariantCultureIgnoreCase) && drive.DriveType == DriveType.Fixed) {
                    return drive.TotalFreeSpace;
                }
            }

            // -1 tells the caller that no fixed drive had that name.
            return -1;
        }

        public static bool IsQuietMode(string[] args) {
            LogWrapper.WriteLine($"Run check: {nameof(IsQuietMode)}");
            var quietArgs = new[] { "-q", "-s", "-quiet", "-silent" };
            foreach(var arg in args) {
                foreach(var quietArg in quietArgs) {
                    // A whole argument must match, ignoring case, and one match is enough to make
                    // the run quiet.
                    if(string.Compare(arg, quietArg, true, CultureInfo.InvariantCulture) == 0) {
                        return true;
                    }
                }
            }

            return false;
        }

        public static bool Get45PlusFromRegistry(out string version) {
            LogWrapper.WriteLine($"Run check: {nameof(Get45PlusFromRegistry)}");
            const string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\";

            var result = false;

            using(RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(subkey)) {
                // The null-conditional covers both a missing key and a missing Release value, and
                // both branches set the out message.
                if(ndpKey?.GetValue("Release") != null) {
                    result = CheckFor45PlusVersion((int)ndpKey.GetValue("Release"), out var detectedVersion);
                    version = "detected .NET Framework: " + detectedVersion;
                } else {
                    version = $"{Resources.NoDotNet}{Environment.NewLine}4.5{Environment.NewLine}{Environment.NewLine}{Resources.ContactToPublisher}";
                }
            }

            return result;
        }

        // Checking the version using >= will enable forward compatibility, 
        private static bool CheckFor45PlusVersion(int releaseKey, out string version) {
            // Thresholds go from highest to lowest, so the first match is the newest version; for
            // example, 380000 fails the first three checks and yields "4.5.2".
            if(releaseKey >= 394802) {
                version = "4.6.2 or later";
                return true;
            }
            if(releaseKey >= 394254) {
                version = "4.6.1";
                return true;
            }
            if(releaseKey >= 393295) {
                version = "4.6";
                return true;
            }
            if(releaseKey >= 379893) {
                version = "4.5.2";
                return true;
            }
            if(releaseKey >= 378675) {
                version = "4.5.1";
                return true;
            }
            if(releaseKey >= 378389) {
                version = "4.5";
                return true;
            }

            version = "No 4.5 or later version detected";
            return false;
        }

        public static bool IsAdmin() {
            LogWrapper.WriteLine($"Run check: {nameof(IsAdmin)}");
            // Checks the role of the identity the current process runs under.
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
