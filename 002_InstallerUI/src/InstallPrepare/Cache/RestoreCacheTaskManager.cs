/*
 * Keeps one restore task per product code and, after a rollback, starts each task's cached bundle
 * in quiet repair mode. The singleton is built lazily, and it takes its engine from Mef when the
 * instance is first read. CreateTask may be called many times: the first valid call for a product
 * creates a task, and later calls only add package ids to it. RunAll takes the installer's package
 * list, filters it down to each task's reserved ids and builds a command line from them. It
 * launches one process per task that produced a command. The tasks live in a concurrent
 * dictionary, but each task's package list is a plain list.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerAPI.MefImpl;
using InstallerUI.InstallPrepare.BootstrapperModel;
using InstallerUI.InstallerTools;

namespace InstallerUI.InstallPrepare.Cache
{
    /// <summary>
    ///     Executes restore tasks to restore cached bundles after rollback.
    /// </summary>
    internal sealed class RestoreCacheTaskManager : IRestoreCacheManager
    {
        #region Members

        /// <summary>
        /// Lazy builds the manager once, on the first read of Instance, and resolves the engine at
        /// that moment.
        /// </summary>
        private static readonly Lazy<IRestoreCacheManager> InstanceFactory = new Lazy<IRestoreCacheManager>(() =>
            new RestoreCacheTaskManager(Mef.GetService<IEngineWrapper>()));

        private readonly IEngineWrapper _engine;
        /// <summary>
        /// Keyed by ProductCode. A task keeps the RestoreInformation it was created with, so a
        /// later info with another BundlePath for the same product does not change which bundle is
        /// started.
        /// </summary>
        private readonly ConcurrentDictionary<string, RestoreTask> _restoreTasks;

        public static IRestoreCacheManager Instance => InstanceFactory.Value;

        #endregion

        #region .ctors

        private RestoreCacheTaskManager(IEngineWrapper engine)
        {
            _engine = engine;
            _restoreTasks = new ConcurrentDictionary<string, RestoreTask>();
        }

        #endregion

        /// <summary>
        ///     Creates or update existing task.
        /// </summary>
        /// <param name="info">Params required for restoring cached bundles.</param>
        public void CreateTask(RestoreInformation info)
        {
            // ValidateInfo accepts only a non-null info with a non-blank ProductCode and
            // BundlePath. Rejected infos are only logged.
            if (!RestoreTask.ValidateInfo(info))
            {
                _engine.LogVerbose($"Invalid info for creation Restore Task - {info}.");
                return;
            }

            // This lookup only chooses the log wording and does not decide anything.
            _engine.LogVerbose(_restoreTasks.ContainsKey(info.ProductCode)
                ? $"Update task for Launch previous bootstrapper {info.BundlePath} for repair."
                : $"Create task for Launch previous bootstrapper {info.BundlePath} for repair.");


            // A new task already reserves info.PackageId in its constructor, so the Update call
            // that follows repeats it. Update's duplicate check keeps the id from being listed
            // twice.
            _restoreTasks.GetOrAdd(info.ProductCode, key => new RestoreTask(_engine, info)).Update(info.PackageId);
        }

        /// <summary>
        ///     Runs all restore.
        /// </summary>
        /// <param name="packages">Packages to restore when running bootstrapper.</param>
        /// <returns>True if restore is in progress, otherwise False.</returns>
        public bool RunAll(IList<Package> packages)
        {
            // Works on a snapshot, so tasks added while the loop runs are not started in this
            // call.
            var tasks = _restoreTasks.Values.ToList();
            if (!tasks.Any())
            {
                _engine.LogVerbose("Restore tasks is not found. Skip restore previous bundles.");
                return false;
            }

            _engine.LogVerbose($"{nameof(RestoreCacheTaskManager)}: {nameof(RunAll)} for [{tasks.Count}] tasks.");
            
            var started = false;
            foreach (var task in tasks)
            {
                // BuildCommand gives null when none of the task's reserved ids appear in packages.
                var cmdLine = task.BuildCommand(packages);
                if (string.IsNullOrWhiteSpace(cmdLine))
                {
                    _engine.LogVerbose($"Command Line for restore task can not be null. Skip task - {task}.");
                    continue;
                }

                Tools.StartProcess(_engine, task.FilePath, cmdLine);
                started = true;
            }
            
            // False when every command was skipped: no earlier bundle was started.
            return started;
        }

        /// <summary>
        /// Holds the first restore info for one product and collects the package ids to repair with
        /// that bundle.
        /// </summary>
        private sealed class RestoreTask
        {
            private readonly IEngineWrapper _engine;
            private readonly RestoreInformation _info;
            private readonly IList<string> _packageList;

            public RestoreTask(IEngineWrapper engine, RestoreInformation info)
            {
                _engine = engine;
                _info = info;
                _packageList = new List<string>();
                Update(_info.PackageId);
            }

            public string FilePath => _info.BundlePath;

            /// <summary>
            /// Blank ids and ids already present are ignored. The comparison is ordinal and
            /// case-sensitive.
            /// </summary>
            public void Update(string packageId)
            {
                if (!string.IsNullOrWhiteSpace(packageId) && !_packageList.Contains(packageId))
                {
                    _engine.LogVerbose($"Task is reserved to restore cache for {packageId}.");
                    _packageList.Add(packageId);
                }
            }

            /// <summary>
            /// For example, with A reserved (features f1 and f2) and B reserved (no features), the
            /// result is "-quiet -silentrepair -p=A,B -f=f1,f2;". The empty group after ';' stands
            /// for B.
            /// </summary>
            public string BuildCommand(IEnumerable<Package> packages)
            {
                var argP = new StringBuilder("-p=");
                var argF = new StringBuilder("-f=");
                // Packages are emitted in the order of the packages argument, not in reservation
                // order.
                var filteredPackages = packages.Where(package => _packageList.Contains(package.Id)).ToList();
                foreach (var package in filteredPackages)
                {
                    argP.Append(package.Id);
                    argP.Append(",");

                    foreach (var feature in MainWindow.GetAllFeaturesToPackage(_engine, package))
                    {
                        argF.Append(feature);
                        argF.Append(",");
                    }

                    // A package with no features has no comma to remove and keeps an empty
                    // group, so the groups stay in step with the packages.
                    if (argF[argF.Length - 1] == ',')
                        argF = argF.Remove(argF.Length - 1, 1); // remove ","
                    argF.Append(";");
                }

                // This check must come before the trims below; otherwise they would cut the '='
                // from "-p=" and "-f=".
                if (!filteredPackages.Any())
                    return null;

                argP = argP.Remove(argP.Length - 1, 1); // remove ","
                argF = argF.Remove(argF.Length - 1, 1); // remove ","

                return "-quiet -silentrepair " + argP + " " + argF;
            }

            public override string ToString()
            {
                return $" ProductCode={_info.ProductCode} Bundle={FilePath} ";
            }

            /// <summary>
            /// The null-conditional lets a null info fail here instead of throwing.
            /// </summary>
            public static bool ValidateInfo(RestoreInformation info)
            {
                if (string.IsNullOrWhiteSpace(info?.ProductCode)) return false;
                if (string.IsNullOrWhiteSpace(info.BundlePath)) return false;
                return true;
            }
        }
    }
}
