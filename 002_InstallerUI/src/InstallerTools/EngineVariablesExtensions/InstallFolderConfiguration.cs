/*
 * Holds an install folder name and its obsolete names; IsSet reports whether the folder name has
 * non-whitespace text.
 */
using System.Collections.Generic;
using InstallerAPI.Extensions;
#pragma warning disable 1591

namespace InstallerUI.InstallerTools.EngineVariablesExtensions
{
    internal sealed class InstallFolderConfiguration
    {
        public string FolderName { get; set; }
        public List<string> ObsoleteNames { get; set; }
        public bool IsSet()
        {
            return FolderName.IsNotNullOrWhiteSpace();
        }
    }
}
