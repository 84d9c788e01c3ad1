using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace InstallerUI.Tests
{
    public class EngineWrapperTests
    {
        [Fact]
        public void ReadsWritesLogsPlansAndQuitsThroughWixEngine()
        {
            var engine = TestEngine.Create(out var burn);
            var longValue = new string('x', 200); // longer than WiX's first buffer of 80 characters

            engine["DisplayProductName"] = "Sample";
            engine["Long"] = longValue;
            engine.LogVerbose("verbose line");
            engine.LogError("error line");
            engine.Detect();
            engine.Plan(LaunchAction.Install);
            engine.Apply(System.IntPtr.Zero);
            engine.Quit(3010);

            Assert.Equal("Sample", engine["DisplayProductName"]);
            Assert.Equal(longValue, engine["Long"]);
            Assert.True(engine.Contains("DisplayProductName"));
            Assert.False(engine.Contains("Missing"));
            Assert.Null(engine["Missing"]);
            Assert.Equal("Sample", burn.StringVariables["DisplayProductName"]);
            Assert.Contains(burn.LogLines, l => l.Key == LogLevel.Verbose && l.Value == "verbose line");
            Assert.Contains(burn.LogLines, l => l.Key == LogLevel.Error && l.Value == "error line");
            Assert.Equal(new[] { "Detect", "Plan Install", "Apply", "Quit 3010" }, burn.Calls);
        }
    }
}
