/*
 * Builds the retarder settings from engine variables. CreateBundleBootOptions starts from the
 * defaults set in the private constructor, lets GetOrSetIntValue supply each number with the
 * command line passed along, and then resolves the suspend mode from the engine.
 */
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.Extensions;
using System;

namespace InstallerUI.Various
{
    internal sealed class MbaRetarderOptions
    {
        /// <summary>
        /// Fallback values, used when GetOrSetIntValue gets no other value.
        /// </summary>
        private MbaRetarderOptions()
        {
            MbaRetarderAttemptsMaxCount = 5;
            MbaRetarderSuspendingTime = 1000;
            MbaRetarderReleasingTime = 1000;
            MbaRetarderOverTime = 60000;
        }

        public MbaRetarderSuspendMode MbaRetarderSuspendMode { get; private set; }

        public int MbaRetarderAttemptsMaxCount { get; private set; }

        public int MbaRetarderSuspendingTime { get; private set; }

        public int MbaRetarderReleasingTime { get; private set; }

        public int MbaRetarderOverTime { get; private set; }

        public static MbaRetarderOptions CreateBundleBootOptions(IEngineWrapper engine, ICommandLine cmdline)
        {
            MbaRetarderOptions options = new MbaRetarderOptions();

            options.MbaRetarderAttemptsMaxCount = engine.GetOrSetIntValue(@"MbaRetarderAttemptsMaxCount", options.MbaRetarderAttemptsMaxCount, cmdline);
            options.MbaRetarderSuspendingTime = engine.GetOrSetIntValue(@"MbaRetarderSuspendingTime", options.MbaRetarderSuspendingTime, cmdline);
            options.MbaRetarderReleasingTime = engine.GetOrSetIntValue(@"MbaRetarderReleasingTime", options.MbaRetarderReleasingTime, cmdline);
            options.MbaRetarderOverTime = engine.GetOrSetIntValue(@"MbaRetarderOverTime", options.MbaRetarderOverTime, cmdline);

            // The suspend mode is stored in the engine first: from the command line when given
            // there, otherwise as the name of the default member. After this step the variable is
            // always present.
            if (!engine.Contains(@"MbaRetarderSuspendMode"))
                engine[@"MbaRetarderSuspendMode"] = (cmdline != null && cmdline.ContainsKey(@"MbaRetarderSuspendMode")) ? cmdline[@"MbaRetarderSuspendMode"] : $@"{options.MbaRetarderSuspendMode:G}";

            // Parsing ignores case. A string that names no member yields the default value, while
            // the engine keeps the string as stored.
            options.MbaRetarderSuspendMode = Enum.TryParse(engine[@"MbaRetarderSuspendMode"], true, out MbaRetarderSuspendMode suspendMode) ? suspendMode : default(MbaRetarderSuspendMode);

            return options;
        }
    }
}
