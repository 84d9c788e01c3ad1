using System;
using System.Collections.Generic;
using System.IO;
using InstallerAPI.Common;
using InstallerUI.InstallerTools;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.InstallPrepare.Cache
{
    /// <summary>
    /// Puts the cached installer files of an already installed package back into its last used
    /// source folder, so that Windows Installer finds its source when msiexec changes the package.
    /// </summary>
    internal static class ExternalPackageMsiRestore
    {
        /// <summary>
        /// Copies the files of CachedPath into LastUsedSourcePackage when Tools.AnalyzeCacheFolder
        /// returns false for it. Files already at the destination are never replaced. Any
        /// exception is logged and stops the copy, leaving the files copied so far in place.
        /// Returns the folders (Key) and files (Value) it created, so that they can be removed.
        /// When CachedPath holds no MSI either, nothing is copied: the info goes to
        /// RestoreCacheTaskManager, so that the earlier bundle (BundlePath) repairs the package.
        /// </summary>
        public static KeyValuePair<IEnumerable<string>, IEnumerable<string>> RestoreCache(IEngineWrapper engine, RestoreInformation info)
        {
            var createdFolders = new List<string>();
            var createdFiles = new List<string>();
            engine.Log(LogLevel.Verbose, $"Restoring cache for {info.PackageId}");
            if (!Tools.AnalyzeCacheFolder(info.LastUsedSourcePackage))
            {
                if (!Tools.AnalyzeCacheFolder(info.CachedPath))
                {
                    RestoreCacheTaskManager.Instance.CreateTask(info);
                    return new KeyValuePair<IEnumerable<string>, IEnumerable<string>>(createdFolders, createdFiles);
                }
                try
                {

                    if (!Directory.Exists(info.LastUsedSourcePackage))
                    {
                        Directory.CreateDirectory(info.LastUsedSourcePackage);
                        createdFolders.Add(info.LastUsedSourcePackage);
                    }
                    foreach (var file in Directory.GetFiles(info.CachedPath))
                    {
                        var fileDestination = Path.Combine(info.LastUsedSourcePackage, Path.GetFileName(file));
                        if (!File.Exists(fileDestination))
                        {
                            engine.Log(LogLevel.Verbose, $"Restroring {file} in {fileDestination}");
                            File.Copy(file, fileDestination, true);
                            createdFiles.Add(fileDestination);
                        }
                    }
                }
                catch (Exception e)
                {
                    engine.Log(LogLevel.Verbose, $"Unsuspected exception during restoring cache - {e.Message}");
                }

            }

            return new KeyValuePair<IEnumerable<string>, IEnumerable<string>>(createdFolders, createdFiles);
        }
    }
}
