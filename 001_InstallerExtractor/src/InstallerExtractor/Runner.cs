/*
 * Drives the whole extraction from its constructor. It requires administrator rights, checks free
 * space on the temp drive, optionally shows a splash screen on its own UI thread, writes the
 * embedded boot.exe to a temporary folder, runs it elevated with a rebuilt command line, then
 * removes the temporary data. ExitCode carries either the no-rights code or boot.exe's exit code.
 * The command line always gets a /log path in the bootstrapper log folder and the product
 * location, followed by the caller's arguments, quoted so that values containing spaces, quotes or
 * '=' survive parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using InstallerExtractorRes;
using InstallerTools;

namespace InstallerExtractor
{
    internal sealed class Runner
    {
        /// <summary>
        /// Set either to CUSTOM_ERROR_NO_RIGHTS when the process is not elevated or to boot.exe's
        /// exit code after it ends.
        /// </summary>
        public int ExitCode { get; private set; }

        private readonly string _productName;
        private readonly string _folderPath;
        private readonly string _tempFolder;
        /// <summary>
        /// Assigned on the UI thread and read from the main thread in FinalActions, which copes
        /// with it still being null.
        /// </summary>
        private SplashScreen _splash;
        private string _logFilePath;

        /// <summary>
        /// All the work happens here. On the no-rights path nothing else runs, not even
        /// FinalActions, so no temp folder is created.
        /// </summary>
        public Runner(RunnerOptions options, IReadOnlyCollection<string> args)
        {
            _productName = options.ProductName ?? string.Empty;
            // _folderPath is expected to end with a separator, because PrepareLogFilePath appends
            // a file name to it directly.
            _folderPath = options.LogPath ?? string.Empty;
            if (!ExtractorTools.IsAdmin())
            {
                MessageBox.Show(string.Format(Resources.PleaseRunAsAdministrator, _productName), 
                    string.Format(Resources.WindowDefinition, _productName), 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                ExitCode = ReturnCodes.CUSTOM_ERROR_NO_RIGHTS;
                return;
            }
            _tempFolder = ExtractorTools.GetTemporaryDirectory();
            if (CheckFreeSpace())
                StartInstall(args);
            FinalActions();
        }

        private void FinalActions()
        {
            if (!ExtractorTools.QuietMode)
            {
                _splash?.FinishedWait.Set();
            }
            LogWrapper.WriteLine("Installation finished");
        }

        private void StartInstall(IReadOnlyCollection<string> args)
        {
            if (!ExtractorTools.QuietMode)
            {
                // The splash needs its own STA thread running a WPF dispatcher loop; as a
                // background thread it cannot keep the process alive once the main thread returns.
                var uiThread = new Thread(ShowWindow);
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.IsBackground = true;
                // The loop that follows spins on Thread.Yield until the OS actually switches to
                // another thread, giving the UI thread a chance to run; it does not wait for the
                // splash to exist.
                uiThread.Start();
                while (!Thread.Yield()) ;
            }
            LaunchBoot(args);
        }

        private void ShowWindow()
        {
            LogWrapper.WriteLine("Opening pre-install splash-screen");
            _splash = new SplashScreen(_productName, Resources.Splash_splashOperation);
            _splash.Show();
            // Blocks this thread in the message loop so the splash stays responsive until the
            // process ends.
            System.Windows.Threading.Dispatcher.Run();
        }

        /// <summary>
        /// Requires free space of one and a half times the embedded boot.exe size on the temp
        /// folder's drive. For a 40,000,000-byte boot.exe the need is 60,000,000; with 50,000,000
        /// reported free, missingSpace is 10,000,000 and that shortfall is shown to the user.
        /// </summary>
        private bool CheckFreeSpace()
        {
            LogWrapper.WriteLine($"Run check: {nameof(CheckFreeSpace)}");
            var freeSpace = ExtractorTools.GetFreeSpace(Path.GetPathRoot(_tempFolder));
            var missingSpace = (long) (Resource1.boot.Length * 1.5) - freeSpace;
            if (missingSpace <= 0) return true;
            LogWrapper.WriteLine("ERROR - no memory");
            MessageBox.Show(string.Format(Resources.NoSystemSpace, _productName, missingSpace.SizeSuffix()), _productName, 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// Drops arguments starting with any ignored prefix, compared case-insensitively, logs each
        /// one dropped, and keeps the rest in their original order.
        /// </summary>
        private static IReadOnlyCollection<string> FilterCmdArgs(IReadOnlyCollection<string> args)
        {
            var ignoredArgs = new[]
            {
                "-burn.filehandle.self=",
            };
            var result = new List<string>();
            foreach (var arg in args)
            {
                if (ignoredArgs.Any(ignoreStr => arg.StartsWith(ignoreStr, StringComparison.OrdinalIgnoreCase)))
                {
                    LogWrapper.WriteLine($"Ignoring argument: {arg}");
                    continue;
                }
                result.Add(arg);
            }
            return result;
        }

        /// <summary>
        /// The half-second pause gives the just-exited boot.exe time to release its files. If the
        /// recursive delete fails, only the top-level files and the folder itself are queued for
        /// deletion at the next restart.
        /// </summary>
        private static void DeleteTemporaryData(string folder)
        {
            Thread.Sleep(500);
            try
            {
                LogWrapper.WriteLine($"Deleting temporary data: {folder}");
                Directory.Delete(folder, true);
            }
            catch (Exception ex)
            {
                ex.HandleException(
                    $"Failed to delete temporary data {folder}, is it still in use? Delaying.");
                foreach (var file in new DirectoryInfo(folder).GetFiles())
                {
                    LogWrapper.WriteLine($"Delay remove file: {file.FullName}");
                    // A null destination with DelayUntilReboot asks Windows to delete the file at
                    // restart, which needs the administrator rights already checked in the
                    // constructor.
                    NativeMethods.MoveFileEx(file.FullName, null, NativeMethods.MoveFileFlags.DelayUntilReboot);
                }
                LogWrapper.WriteLine($"Delay remove directory: {folder}");
                NativeMethods.MoveFileEx(folder, null, NativeMethods.MoveFileFlags.DelayUntilReboot);
            }
        }

        /// <summary>
        /// CreateCmd runs first, so _logFilePath is set and logged before boot.exe is written and
        /// started.
        /// </summary>
        private void LaunchBoot(IReadOnlyCollection<string> args)
        {
            var cmd = CreateCmd(args);
            LogWrapper.WriteLine($"Launching boot.exe with command line - {cmd}");
            var boot = Path.Combine(_tempFolder, "boot.exe");
            File.WriteAllBytes(boot, Resource1.boot);
            // The runas verb asks the shell to start boot.exe elevated; WaitForExit then blocks
            // until it ends.
            using var process = new Process
            {
                StartInfo =
                {
                    Verb = "runas",
                    FileName = boot,
                    Arguments = cmd
                } 
            };
            process.Start();
            process.WaitForExit();
            // Temporary data is removed before the exit code is read; the Process object still
            // holds the code because it is disposed only when the method ends.
            DeleteTemporaryData(_tempFolder);
            ExitCode = process.ExitCode;
            LogWrapper.WriteLine($"Return code - {ExitCode}");
        }

        #region CMD

        /// <summary>
        /// Flags are matched by exact, case-insensitive comparison of whole filtered arguments. The
        /// custom uninstall flags come first, then /log and -productPath, then every filtered
        /// argument, the flags included, each followed by a space. -productPath is empty when there
        /// is no entry assembly.
        /// </summary>
        private string CreateCmd(IReadOnlyCollection<string> argsInit)
        {
            var args = FilterCmdArgs(argsInit);
            var cmd = new StringBuilder();
            var isQ = args.Any(arg => arg.Equals("-q", StringComparison.InvariantCultureIgnoreCase));
            var isQuiet = args.Any(arg => arg.Equals("-quiet", StringComparison.InvariantCultureIgnoreCase));
            var isUninstall = args.Any(arg => arg.Equals("-uninstall", StringComparison.InvariantCultureIgnoreCase));
            var isSilentRepair = args.Any(arg => arg.Equals("-silentrepair", StringComparison.InvariantCultureIgnoreCase));
            _logFilePath = PrepareLogFilePath(isQ, isQuiet, isUninstall, isSilentRepair);
            if (isQ && isUninstall)
            {
                cmd.Append(CustomFlags.Silentuninstall);
            }
            if (isQuiet && isUninstall)
            {
                cmd.Append(CustomFlags.Burnsilentuninstall);
            }
            cmd.Append($"/log \"{_logFilePath}\" ");
            cmd.Append($"-productPath=\"{Assembly.GetEntryAssembly()?.Location}\" ");
            foreach (var arg in args)
            {
                cmd.Append($"{PrepareKeyValuePairArgumentToSending(arg)} ");
            }
            return cmd.ToString();
        }

        /// <summary>
        /// Builds the name from _folderPath, "Setup.msi_" and the current time, then adds suffixes:
        /// -q or -quiet with -uninstall gives _SilentUninstall, -silentrepair gives _SilentRepair,
        /// and a silent uninstall combined with -silentrepair throws ArgumentOutOfRangeException,
        /// which propagates out of the Runner constructor. A silent flag without -uninstall only
        /// writes a log line.
        /// </summary>
        private string PrepareLogFilePath(bool silentQ, bool silentQuiet, bool silentUninstall, bool silentRepair)
        {
            var logFilePath = new StringBuilder(_folderPath + "Setup.msi_" + DateTime.Now.ToString("yyyy.MM.dd_HH.mm.ss"));
            if (silentQ || silentQuiet)
            {
                LogWrapper.WriteLine("Custom silent flag detected");
            }
            if (silentUninstall)
            {
                LogWrapper.WriteLine("Silent uninstall flag detected");
            }
            var isSilent = (silentQ || silentQuiet) && silentUninstall;
            if (isSilent && silentRepair)
            {
                throw new ArgumentOutOfRangeException($"{nameof(silentRepair)} + {nameof(silentUninstall)}");
            }
            if (isSilent)
            {
                logFilePath.Append("_SilentUninstall");
            }
            if (silentRepair)
            {
                LogWrapper.WriteLine("Silent bundle repair flag detected");
                logFilePath.Append("_SilentRepair");
            }
            logFilePath.Append(".log");
            return logFilePath.ToString();
        }

        private static string PrepareKeyValuePairArgumentToSending(string argument)
        {
            if (string.IsNullOrWhiteSpace(argument))
                return string.Empty;
            var chips = argument.Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Fewer than two non-empty parts around '=' (no '=', "key=" or "=value") leaves no
            // separate value, so the whole argument is quoted only when it holds whitespace.
            if (chips.Count <= 1)
                return QuoteWhenSpaced(argument);
            var firstChip = chips.First().Trim();
            // The leading group is optional, so this matches whenever the key contains any
            // character of the second class: '$' to '/', ':' to '?', '{' to '~', '!', '^',
            // backtick, brackets, '@', '#', backslash, quote, tab or space. Such keys, for example
            // ones starting with '-' or '/', take the whole-argument path; only keys made of
            // letters, digits and underscores get their value quoted.
            if (Regex.IsMatch(firstChip, @"(^[$-/:-?{-~!^_`\[\]@#\\""\t ])?[$-/:-?{-~!^`\[\]@#\\""\t ]")) 
                return QuoteWhenSpaced(argument);
            chips.RemoveAt(0);
            var preparedArgument = new StringBuilder(argument);
            // Quotes in the value are doubled throughout the argument; the key cannot contain one,
            // because the regex would have matched it.
            if (chips.Any(c => c.Contains("\"")))
            {
                preparedArgument.Replace("\"", "\"\"");
            }
            // The value is quoted when it holds whitespace or itself contains '=' (more than one
            // remaining part). Example: NAME=C:\My Dir\ becomes NAME="C:\My Dir\\", with a quote
            // after the first '=', the trailing backslash doubled and a closing quote added.
            if (chips.Any(c => c.Contains(" ") || c.Contains("\t") || chips.Count > 1))
            {
                preparedArgument.Insert(argument.IndexOf("=", StringComparison.OrdinalIgnoreCase) + 1, "\"");
                preparedArgument.Insert(preparedArgument.Length, TrailingBackslashes(argument) + "\"");
            }
            return preparedArgument.ToString();
        }

        // Backslashes before a closing quote are doubled, or the quote would be read as escaped.
        private static string TrailingBackslashes(string argument) => Regex.Match(argument, @"\\*$").Value;

        /// <summary>
        /// Wraps the argument in quotes only when it contains a space or tab, doubling trailing
        /// backslashes first, so a b\ becomes "a b\\"; embedded quotes are left as they are.
        /// </summary>
        private static string QuoteWhenSpaced(string argument) =>
            argument.Contains(" ") || argument.Contains("\t") ? $"\"{argument}{TrailingBackslashes(argument)}\"" : argument;

        #endregion
    }
}
