/*
 * Works out a package's install directory from the InstallFolderConfiguration that the constructor
 * reads once from the engine. CheckFolderName then adds the configured folder name to a path, or
 * swaps it in for an obsolete one.
 */
using System;
using System.IO;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.InstallerTools.EngineVariablesExtensions;

namespace InstallerUI.ConfigActions {
    internal sealed class PackageInstallFolder : ConfigActionsCommon {
        public PackageInstallFolder(IEngineWrapper engine, string packageId) : base(engine) {
            this.PackageId = packageId;
            // The setting key is the package id plus "_InstallPath", e.g. "Pkg1_InstallPath".
            // Configuration may be null, and CheckFolderName treats that as no folder name being
            // configured.
            this.Configuration = this.Get<InstallFolderConfiguration>(this.PackageId + "_InstallPath");
        }

        /// <summary>
        /// Bundle package Id
        /// </summary>
        public string PackageId { get; }

        /// <summary>
        /// Defines install path configuration
        /// </summary>
        public InstallFolderConfiguration Configuration { get; }

        public string CheckFolderName(string path) {
            if (string.IsNullOrWhiteSpace(this.Configuration?.FolderName)) {
                return path;
            }
            var directoryInfo = new DirectoryInfo(path);
            if (StringComparer.InvariantCultureIgnoreCase.Equals(directoryInfo.Name, this.Configuration.FolderName)) {
                return path;
            }
            // An obsolete last segment is dropped first, so with FolderName "New", "C:\Apps\Old"
            // becomes "C:\Apps\New" rather than "C:\Apps\Old\New". If the path has no parent it
            // becomes an empty string, and the result is the folder name alone.
            if (this.Configuration.ObsoleteNames?.Contains(directoryInfo.Name) == true) {
                path = directoryInfo.Parent?.FullName ?? string.Empty;
            }
            this.Engine.LogVerbose($"[{nameof(PackageInstallFolder)}]: {nameof(CheckFolderName)} is applied to {this.PackageId}");
            return Path.Combine(path, this.Configuration.FolderName);
        }
    }
}
