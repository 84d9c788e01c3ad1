using System;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerUI.InstallerTools;

namespace InstallerUI.InstallProcess
{
    /// <summary>
    /// The desktop shortcut choice: the engine variable CREATESHORTCUT_DESKTOP ("yes"/"no", or
    /// undefined when neither the user nor the command line chose), and per package
    /// "&lt;PackageId&gt;_CREATESHORTCUT_DESKTOP", which the package's MSI property takes.
    /// </summary>
    internal static class DesktopShortcuts
    {
        internal const string Variable = "CREATESHORTCUT_DESKTOP";
        private const string Yes = "yes";
        private const string No = "no";

        /// <summary>
        /// Writes a value given in another form (true/1/no/0) as "yes" or "no".
        /// </summary>
        public static void Initialize(IEngineWrapper engine)
        {
            Normalize(engine);
            engine.LogVerbose($"Desktop shortcuts: {(IsUndefined(engine) ? "undefined" : engine[Variable])}");
        }

        public static bool IsSet(IEngineWrapper engine)
        {
            return !IsUndefined(engine) && IsYes(engine[Variable]);
        }

        public static bool IsUndefined(IEngineWrapper engine)
        {
            return !engine.Contains(Variable) || string.IsNullOrWhiteSpace(engine[Variable]);
        }

        public static void Set(IEngineWrapper engine, bool? create)
        {
            engine[Variable] = create == true ? Yes : No;
        }

        /// <summary>
        /// The package's value: the given state, or else the overall choice.
        /// </summary>
        public static void SetPackageDesktopShortcutState(IEngineWrapper engine, string packageId, bool? create)
        {
            engine[PackageVariable(packageId)] = create.HasValue ? (create.Value ? Yes : No) : (IsSet(engine) ? Yes : No);
        }

        /// <summary>
        /// The package keeps the state it was installed with (its product registry entry).
        /// </summary>
        public static void RestorePackageDesktopShortcutValue(IEngineWrapper engine, string packageId, string productRegistryEntry)
        {
            engine[PackageVariable(packageId)] = Tools.GetPackageShortcutsState(engine, productRegistryEntry);
        }

        /// <summary>
        /// Before planning: the overall value in the form the packages take.
        /// </summary>
        public static void Validate(IEngineWrapper engine, ChosenPath chosenPath)
        {
            Normalize(engine);
            engine.LogVerbose($"Desktop shortcuts on {chosenPath:G}: {(IsUndefined(engine) ? "undefined" : engine[Variable])}");
        }

        private static string PackageVariable(string packageId) => packageId + "_" + Variable;

        private static bool IsYes(string value)
        {
            return StringComparer.OrdinalIgnoreCase.Equals(value, Yes) || StringComparer.OrdinalIgnoreCase.Equals(value, "true")
                || value == "1";
        }

        private static void Normalize(IEngineWrapper engine)
        {
            if (!IsUndefined(engine))
            {
                engine[Variable] = IsYes(engine[Variable]) ? Yes : No;
            }
        }
    }
}
