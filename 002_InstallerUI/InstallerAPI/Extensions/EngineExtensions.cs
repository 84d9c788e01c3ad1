using System;
using System.Security;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace InstallerAPI.Extensions
{
    public static class EngineExtensions
    {
        private const string ArpKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// The path the user chose, from the related operation Burn detected, the path the
        /// installer started with and its state: install, upgrade, or the user's choice in
        /// maintenance; null when nothing is chosen.
        /// </summary>
        public static ChosenPath? CalculateChosenPath(this RelatedOperation operation, ChosenPath? chosen, InitialPath initial, InstallationState state)
        {
            if (operation == RelatedOperation.Install)
            {
                return ChosenPath.Install;
            }
            if (operation == RelatedOperation.Remove || state == InstallationState.Modify)
            {
                return chosen;
            }
            if (operation == RelatedOperation.MajorUpgrade || operation == RelatedOperation.MinorUpdate || initial == InitialPath.Upgrade)
            {
                return ChosenPath.Upgrade;
            }
            return chosen;
        }

        /// <summary>
        /// A text value of the product's entry in Programs and Features (64-bit view first, then
        /// 32-bit); null when there is none.
        /// </summary>
        public static string GetStringValueFromArp(IEngineWrapper engine, string productCode, string valueName)
        {
            return GetValueFromArp(engine, productCode, valueName)?.ToString();
        }

        /// <summary>
        /// A number value of the product's entry in Programs and Features; 0 when there is none.
        /// </summary>
        public static long GetDwordValueFromArp(IEngineWrapper engine, string productCode, string valueName)
        {
            var value = GetValueFromArp(engine, productCode, valueName);
            return value is int number ? (uint)number : value?.ToString().ParseLong(0) ?? 0;
        }

        private static object GetValueFromArp(IEngineWrapper engine, string productCode, string valueName)
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var key = root.OpenSubKey(ArpKey + productCode))
                    {
                        var value = key?.GetValue(valueName);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
                catch (Exception e) when (e is SecurityException || e is UnauthorizedAccessException || e is System.IO.IOException)
                {
                    engine?.LogError($"[{nameof(GetValueFromArp)}]: {productCode} {valueName}: {e.Message}");
                }
            }
            engine?.LogVerbose($"[{nameof(GetValueFromArp)}]: {productCode} has no {valueName} in ARP.");
            return null;
        }
    }
}
