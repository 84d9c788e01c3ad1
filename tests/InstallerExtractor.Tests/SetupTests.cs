/*
 * Drives the built setup program end to end under Mono. Each test copies the program and the
 * registry files into a fresh folder under /tmp, runs it through Run with that folder as home,
 * temp and registry, and then reads back the log folder. The bundle's arguments are read from the
 * file whose name begins with Setup.msi_, and setup's own log is read from setup.ex.log. Run also
 * answers a message box by its title, so tests that expect a refusal pass the box's caption.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace InstallerExtractor.Tests
{
    /// <summary>
    /// Runs the built setup.exe under Mono as a user would (the stand-in bundle embedded, an X
    /// display in DISPLAY) and reads what it did. The runs share the log folder, so they run one
    /// at a time, in this one class.
    /// </summary>
    public sealed class SetupTests : IDisposable
    {
        private static readonly string LogFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LanteVan", "InstallerData", "InstallerExtractor", "Logs", "Bootstrapper");

        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own folder, and
        /// Dispose removes it again.
        /// </summary>
        private readonly string _work = "/tmp/setup-test-" + Guid.NewGuid().ToString("N");

        public SetupTests()
        {
            Directory.CreateDirectory(Path.Combine(_work, "temp"));
            // The assembly that holds Runner is the program that gets run as setup.exe.
            File.Copy(typeof(Runner).Assembly.Location, Setup);
            var registry = Path.Combine(AppContext.BaseDirectory, "registry");
            foreach (var file in Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(_work, "registry") + file.Substring(registry.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Clears logs from earlier runs, since BundleArguments expects at most one Setup.msi_
            // file and some tests assert that there is none.
            if (Directory.Exists(LogFolder)) Directory.Delete(LogFolder, true);
        }

        public void Dispose() => Directory.Delete(_work, true);

        private string Setup => Path.Combine(_work, "setup.exe");

        private string[] BundleArguments =>
            Directory.Exists(LogFolder) ? Directory.GetFiles(LogFolder, "Setup.msi_*").Select(File.ReadAllLines).SingleOrDefault() : null;

        private static string SetupLog => File.ReadAllText(Path.Combine(LogFolder, "setup.ex.log"));

        [Fact]
        public void LaunchShowsTheSplashForwardsTheArgumentsToTheBundleLogsAndReturnsItsExitCode()
        {
            // The splash must close when the bundle ends, or setup.exe never exits.
            var exitCode = Run("mono", Quote(Setup, "INSTALLDIR=/opt/My App", "-burn.filehandle.self=42", "A=b=c", "plain", "/opt/My Dir", @"DIR=C:\My App\"));

            Assert.Equal(0, exitCode);
            var bundle = BundleArguments;
            Assert.Equal("/log", bundle[0]);
            Assert.Matches(@"Setup\.msi_[0-9._]+\.log$", bundle[1]);
            // After /log and its path, setup puts -productPath with its own location first, drops
            // the -burn.filehandle.self argument, and passes the rest in order, with spaces, extra
            // equals signs and the trailing backslash unchanged.
            Assert.Equal(new[] { "-productPath=" + Setup, "INSTALLDIR=/opt/My App", "A=b=c", "plain", "/opt/My Dir", @"DIR=C:\My App\" }, bundle.Skip(2));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_work, "temp")));
            var log = SetupLog;
            Assert.Matches(@"Product name - InstallerExtractor\. Product version - \S+", log);
            Assert.Contains("Bootstrapper version - ", log);
            Assert.Contains("OS Version: " + Environment.OSVersion.VersionString, log);
            Assert.Contains("Opening pre-install splash-screen", log);
            Assert.Contains("Return code - 0", log);
        }

        [Theory]
        [InlineData("-q -uninstall", "-silentuninstall", "_SilentUninstall.log")]
        [InlineData("-quiet -uninstall", "-burnsilentuninstall", "_SilentUninstall.log")]
        [InlineData("-s -silentrepair", "/log", "_SilentRepair.log")]
        [InlineData("-SILENT -uninstall", "/log", @"[0-9]\.log")]
        public void QuietModeShowsNoSplashAndSetsTheUninstallFlags(string arguments, string first, string logEnding)
        {
            Assert.Equal(0, Run("mono", Quote(Setup) + " " + arguments));
            // The rows map the switches to the bundle's first argument: -q or -quiet together with
            // -uninstall give a silent-uninstall switch, while -silentrepair and upper-case
            // -SILENT leave /log first.
            Assert.Equal(first, BundleArguments[0]);
            // The log path is the argument right after /log, wherever that stands. Its ending
            // tells the mode, for example _SilentUninstall.log, or only a digit before .log in the
            // last row.
            Assert.Matches(logEnding + "$", BundleArguments[Array.IndexOf(BundleArguments, "/log") + 1]);
            Assert.DoesNotContain("splash", SetupLog);
        }

        [Fact]
        public void SilentUninstallWithSilentRepairIsRefused()
        {
            // With both modes given, setup exits non-zero before it starts the bundle.
            Assert.NotEqual(0, Run("mono", Quote(Setup, "-q", "-uninstall", "-silentrepair")));
            Assert.Null(BundleArguments);
        }

        [Fact]
        public void RefusesWithoutAdministratorRights()
        {
            // Only root is an administrator to Mono. The log folder is writable by all users, as
            // setup.exe itself grants on Windows.
            Directory.CreateDirectory(LogFolder);
            // The substring ends just after the searched folder name, whose length is 8. This
            // opens the whole tree from that folder down, together with the work folder that holds
            // setup.exe.
            Run("chmod", Quote("-R", "a+rwX", LogFolder.Substring(0, LogFolder.IndexOf("LanteVan") + 8), _work));

            // setpriv runs Mono as nobody with no extra groups, and setup must show a box with the
            // caption given here, which Run answers.
            var exitCode = Run("setpriv", Quote("--reuid=nobody", "--regid=nogroup", "--clear-groups", "mono", Setup), "InstallerExtractor Setup");

            // A code such as 0x1234 would arrive as 0x34, which is why the expected value is
            // masked.
            Assert.Equal(ReturnCodes.CUSTOM_ERROR_NO_RIGHTS & 0xFF, exitCode); // Linux keeps the low byte
            Assert.Null(BundleArguments);
        }

        [Fact]
        public void RefusesWhenTheTempDriveLacksSpace()
        {
            // A root of its own, a full 1 MB file system, with /usr, /etc, /dev and /tmp of this machine.
            const string fullRoot = @"set -e; R=$1/root; mkdir $R; truncate -s 1M $1/img; mkfs.ext2 -q -m 0 -b 1024 -N 32 $1/img
                mount -o loop $1/img $R; for d in usr etc dev proc tmp; do mkdir $R/$d; done
                for l in bin lib lib64; do ln -s usr/$l $R/$l; done; for d in usr etc dev tmp; do mount --bind /$d $R/$d; done
                mount -t proc proc $R/proc; dd if=/dev/zero of=$R/fill bs=1k 2>/dev/null || true; exec chroot $R mono $0 -q";

            // unshare -m gives the script its own mount namespace, so its mounts vanish with it.
            // sh -c receives setup.exe as $0 and the work folder as $1. The caption is a pattern,
            // anchored so that only a window with exactly that title matches.
            var exitCode = Run("unshare", Quote("-m", "sh", "-c", fullRoot, Setup, _work), "^InstallerExtractor$");

            Assert.Equal(0, exitCode);
            Assert.Contains("ERROR - no memory", SetupLog);
            Assert.Null(BundleArguments);
        }

        [Fact]
        public void RefusesWithoutDotNetFramework45()
        {
            var emptyRegistry = Directory.CreateDirectory(Path.Combine(_work, "empty")).FullName;

            // An empty folder as MONO_REGISTRY_PATH gives setup no registry values at all, so
            // setup must show its box and exit with 1.
            Assert.Equal(1, Run("mono", Quote(Setup), "^InstallerExtractor$", emptyRegistry));
            Assert.Null(BundleArguments);
        }

        [Theory]
        [InlineData("KEY=\"hi\"", "KEY=\"\"hi\"\"")]
        [InlineData("KEY=plain", "KEY=plain")]
        [InlineData("-opt=two words", "\"-opt=two words\"")]
        [InlineData(" ", "")]
        public void KeyValueArgumentsAreQuotedForTheBundle(string argument, string expected)
        {
            // The method is private and static on Runner, so it is found by name and called by
            // reflection; if it is renamed, the lookup returns null and Invoke fails at run time.
            var prepare = typeof(Runner).GetMethod("PrepareKeyValuePairArgumentToSending", BindingFlags.NonPublic | BindingFlags.Static);
            // Rows: quotes inside are doubled (KEY="hi" becomes KEY=""hi""), text with a space is
            // wrapped whole in quotes, plain text is kept, and a lone space gives an empty string.
            Assert.Equal(expected, prepare.Invoke(null, new object[] { argument }));
        }

        [Theory]
        [InlineData(0, "0.0 bytes")]
        [InlineData(1536, "1.5 KB")]
        [InlineData(-3L << 30, "-3.0 GB")]
        public void SizesAreShownWithTheSuffixOfTheirPowerOf1024(long size, string expected)
        {
            // Fixes '.' as the decimal mark. For example, 1536 / 1024 = 1.5 gives 1.5 KB, and -3
            // << 30 = -3221225472 gives -3.0 GB.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal(expected, size.SizeSuffix());
        }

        private static string Quote(params string[] arguments) =>
            string.Join(" ", arguments.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));

        /// <summary>
        /// Runs a command with setup.exe's environment and returns its exit code. Where a caption is
        /// given, a message box whose title matches it must show, and is answered with Enter.
        /// </summary>
        private int Run(string command, string arguments, string boxCaption = null, string registry = null)
        {
            var start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry ?? Path.Combine(_work, "registry");
            start.EnvironmentVariables["TMPDIR"] = Path.Combine(_work, "temp");
            start.EnvironmentVariables["HOME"] = _work;
            using (var process = Process.Start(start))
            {
                // Read in the background while the loop waits, so that a full error pipe cannot
                // stall the process.
                var errors = process.StandardError.ReadToEndAsync();
                var answered = false;
                var deadline = DateTime.Now.AddMinutes(1);
                // Polls every 200 ms. After one minute the process is killed, and the loop ends
                // once the process has exited.
                while (!process.WaitForExit(200))
                {
                    if (DateTime.Now > deadline)
                        process.Kill();
                    // Enter again each time round while the box stands, in case it came before the box took keys.
                    var window = boxCaption == null ? "" : Output("xdotool", Quote("search", "--name", boxCaption));
                    if (window.Length > 0)
                        answered = Output("xdotool", Quote("windowfocus", "--sync", window.Split('\n')[0], "key", "Return")) != null;
                }
                // When a caption was given but no window with it ever appeared, the failure
                // message carries the process's standard error.
                Assert.True(boxCaption == null || answered, $"no message box titled {boxCaption}: {errors.Result}");
                return process.ExitCode;
            }
        }

        private static string Output(string command, string arguments)
        {
            var start = new ProcessStartInfo(command, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var process = Process.Start(start))
            {
                var output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }
    }
}
