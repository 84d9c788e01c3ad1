/*
 * Restores a package's cache through ExternalPackageMsiRestore during Apply and records the
 * folders and files that the restore created, so that RollBack removes those and no others. Both
 * methods run their work through ActionExecute, passing the package and their own method name. The
 * two list fields are the only state shared between the methods, so RollBack has something to
 * remove only after Apply has run on the same instance.
 */
using System.Collections.Generic;
using System.Linq;
using InstallerAPI.Common;
using InstallerAPI.MefImpl;
using InstallerResources;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallPrepare.Cache;

namespace InstallerUI.InstallProcess.PackageActions
{
    internal sealed class CheckPackageCache : BasePackageAction
    {
        /// <summary>
        /// Files created by the last Apply. RollBack removes these and then empties the list.
        /// </summary>
        private ICollection<string> _createdCacheFiles;

        /// <summary>
        /// Folders created by the last Apply. RollBack removes the files in each of them.
        /// </summary>
        private ICollection<string> _createdCacheFolders;

        protected override string ActionDisplayName
        {
            get { return "CheckPackageCache"; }
        }

        public override bool Apply(Package package)
        {
            return ActionExecute(
                (p) =>
                {
                    var restoreInformation = new RestoreInformation(p);
                    // The Key of the result holds the created folders and the Value holds the
                    // created files.
                    var restoreResult = ExternalPackageMsiRestore.RestoreCache(Engine, restoreInformation);
                    // ToList copies each sequence into a list, so RollBack works from its own
                    // collection.
                    _createdCacheFolders = restoreResult.Key.ToList();
                    _createdCacheFiles = restoreResult.Value.ToList();
                },
                package, nameof(Apply));
        }

        public override bool RollBack(Package package)
        {
            return ActionExecute(
                (p) =>
                {
                    // Until Apply has restored the cache both lists are null, and there is
                    // nothing to remove.
                    Tools.RemoveFiles(Engine, _createdCacheFiles);
                    // Clearing the list means that a second RollBack finds no files left to
                    // remove.
                    _createdCacheFiles?.Clear();
                    if (_createdCacheFolders == null)
                    {
                        return;
                    }

                    foreach (var folder in _createdCacheFolders)
                    {
                        // Folders are handled one at a time with a separate call, unlike files,
                        // which are removed in a single call.
                        Tools.DelayRemoveFilesInFolder(folder);
                    }
                },
            package, nameof(RollBack));
        }
    }
}
