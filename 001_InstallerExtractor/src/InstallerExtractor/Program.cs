/*
 * Sets quiet mode from the arguments, runs the Get45PlusFromRegistry check, and only when it
 * passes hands the logged options and arguments to a Runner whose ExitCode becomes the process
 * exit code.
 */
using System;
using System.Windows.Forms;

namespace InstallerExtractor
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            ExtractorTools.QuietMode = ExtractorTools.IsQuietMode(args);
            if (!ExtractorTools.Get45PlusFromRegistry(out var version))
            {
                // On failure the out value is the message text, and the process returns 1.
                MessageBox.Show(version, LogWrapper.Instance.Options.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
            return new Runner(LogWrapper.Instance.Options, args).ExitCode;
        }
    }
}
