/*
 * Watches for a newly started process named ProcessName, or the configured alternative name, and
 * raises ProcessFound for it. ResetSearch must run first: it records the ids of matching processes
 * already running, sets a fresh cancellation token and starts the timer, whose ticks call
 * FindMbaProcess. Each tick passes candidates to DetermineMbaProcess, which grows the shared set
 * of known ids and reports a hit only for a process whose parent is an unseen process of the same
 * name. On a hit the token is cancelled and the timer stopped before handlers run, and then the
 * command lines of the candidates are logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Timers;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions;
using InstallerUI.Extensions;
using static InstallerUI.Extensions.TaskExtensions;

namespace InstallerUI.Various
{
    internal sealed class MbaProcessSearcher : IDisposable
    {
        private const string ProcessName = "boot";
        private readonly string _code;
        private readonly IEngineWrapper _engine;
        private readonly System.Timers.Timer _mBaProcessSearchingTimer;
        /// <summary>
        /// Ids that can never be a hit: the snapshot taken at reset plus every parent id seen
        /// later. The set also serves as the lock between ticks and ResetSearch.
        /// </summary>
        private readonly SortedSet<int> _parentProcessIds;
        /// <summary>
        /// Ids of processes first seen after the latest reset; FoundedProcesses returns this set
        /// itself, so ticks keep adding to it and ResetSearch clears it.
        /// </summary>
        private readonly SortedSet<int> _newProcessIds;
        private readonly MbaLackProcessConfiguration _configuration;
        private CancellationTokenSource _findProcessSynchronizer;
        /// <summary>
        /// Stays the default, uncancelled token until ResetSearch assigns one; ticks read this
        /// field on every check, so they always test the token of the latest search.
        /// </summary>
        private CancellationToken _token;

        public MbaProcessSearcher(string code, IEngineWrapper engine, ICommandLine cmdline, MbaLackProcessConfiguration configuration)
        {
            _code = code;
            _engine = engine;
            _configuration = configuration;
            _parentProcessIds = new SortedSet<int>();
            _newProcessIds = new SortedSet<int>();

            _mBaProcessSearchingTimer = new System.Timers.Timer();
            _mBaProcessSearchingTimer.Elapsed += FindMbaProcess;
            // The interval is read through GetOrSetIntValue with 100 as the default; the timer is
            // not started here, only by ResetSearch.
            _mBaProcessSearchingTimer.Interval = engine.GetOrSetIntValue("MbaProcessSearchInterval", 100, cmdline);

            _findProcessSynchronizer = new CancellationTokenSource();
        }

        public event EventHandler<Process> ProcessFound;

        /// <summary>
        /// Command line of the process taken as the root of the search; null after a reset until
        /// DetermineMbaProcess sets it.
        /// </summary>
        public string MainProcessCmdLine { get; private set; }

        public IEnumerable<int> FoundedProcesses => _newProcessIds;

        public void ResetSearch()
        {
            MainProcessCmdLine = null;

            // A tick still running waits on the lock until the new snapshot is taken.
            lock (_parentProcessIds)
            {
                _parentProcessIds.Clear();
                _newProcessIds.Clear();
                SkipErrors<ObjectDisposedException>(() => _findProcessSynchronizer?.Cancel(), _engine);
                SkipErrors<ObjectDisposedException>(() => _findProcessSynchronizer?.Dispose(), _engine);
                _findProcessSynchronizer = new CancellationTokenSource();
                // After this assignment every token check in a tick sees the new, uncancelled
                // token, even in a tick that started before the reset.
                _token = _findProcessSynchronizer.Token;

                // Runs under the lock so that no tick tests candidates against a half-built
                // snapshot.
                CollectExistProcesses();
            }

            // Started after the lock is released; calling Start on a timer that is already running
            // leaves it running.
            RunSearching();
        }

        private void RunSearching()
        {
            _engine.LogVerbose($@"[{GetType().Name}.{nameof(RunSearching)}]: start listening '{ProcessName}' ({_code})");

            try
            {
                SkipErrors<ObjectDisposedException>(() => _mBaProcessSearchingTimer?.Start(), _engine);
            }
            catch (Exception ex) when (ex.IsOverallHandledException())
            {
                _engine.LogError(ex.Message);
            }
        }

        private void CollectExistProcesses()
        {
            _engine.LogVerbose($@"[{GetType().Name}.{nameof(CollectExistProcesses)}]: '{ProcessName}' ({_code})");

            // The snapshot matches names by substring, while ticks look up exact names, so it can
            // record processes that a tick would never return.
            var procs = Process.GetProcesses();
            foreach (var p in procs)
            {
                // With an alternative name configured, a process with either name is recorded,
                // as the search takes either.
                if (!p.ProcessName.Contains(ProcessName)
                        && !(_configuration.AlternativeProcessName.IsNotNullOrWhiteSpace()
                        && p.ProcessName.Contains(_configuration.AlternativeProcessName)))
                {
                    continue;
                }

                // The id is recorded before the module is read, so a process whose details cannot
                // be read is still excluded from hits.
                _parentProcessIds.Add(p.Id);

                try
                {
                    _engine.LogVerbose(string.Format(@"[{0}.{1}]: ID: {2}  Name: {3}", GetType().Name, nameof(CollectExistProcesses), p.Id, p.ProcessName));
                    // Reading MainModule can throw for a process this one may not inspect; an
                    // exception that passes the filter is written to the console, and the loop
                    // goes on.
                    var module = p.MainModule;
                    _engine.LogVerbose($@"[{GetType().Name}.{nameof(CollectExistProcesses)}]: ModuleName: {module?.ModuleName} FileName: {module?.FileName} " +
                           $"ProductName: {module?.FileVersionInfo.ProductName} InternalName: {module?.FileVersionInfo.InternalName} OriginalFilename: {module?.FileVersionInfo.OriginalFilename} " +
                           $"FileVersion: {module?.FileVersionInfo.FileVersion} ProductVersion: {module?.FileVersionInfo.ProductVersion} FileDescription: {module?.FileVersionInfo.FileDescription}");
                }
                catch (Exception ex) when (ex.IsOverallHandledException())
                {
                    Console.WriteLine(ex);
                }
            }

            _engine.LogVerbose($@"[{GetType().Name}.{nameof(CollectExistProcesses)}]: finished. ({_code})");
        }

        /// <summary>
        /// Runs on a thread-pool thread for every timer tick, so ticks can overlap; the sets are
        /// changed under a lock, and the token check is the only guard against work after a hit or
        /// reset.
        /// </summary>
        private void FindMbaProcess(object source, ElapsedEventArgs e)
        {
            if (_token.IsCancellationRequested)
            {
                return;
            }

            // Exact-name lookup. The alternative name is only tried when no process has the main
            // name, so one tick never mixes the two.
            var procs = Process.GetProcessesByName(ProcessName);
            var anyProcs = procs.Any();

            if (!anyProcs)
            {
                if (_configuration.AlternativeProcessName.IsNotNullOrWhiteSpace())
                {
                    procs = Process.GetProcessesByName(_configuration.AlternativeProcessName);
                    anyProcs = procs.Any();
                }

                if (!anyProcs)
                {
                    return;
                }
            }

            foreach (var p in procs)
            {
                if (_token.IsCancellationRequested)
                    break;

                // Only the decision is taken under the lock. The event is raised outside it, and
                // the loop stops at the first hit.
                lock (_parentProcessIds)
                {
                    if (!DetermineMbaProcess(p))
                        continue;
                }

                // The Select is lazy, so each parent id is read only when LogCommandLines lists
                // it, after the handlers have run.
                RaiseProcessFoundEvent(p, procs.Select(p2 => new KeyValuePair<int, Process>(p2.GetParentId(), p2)));
                break;
            }
        }

        private void RaiseProcessFoundEvent(Process process, IEnumerable<KeyValuePair<int, Process>> processes)
        {
            // A hit that has already exited is dropped without cancelling anything, so the timer
            // keeps searching on later ticks.
            if (process.IsProcessDead())
            {
                _engine.LogVerbose($@"[{GetType().Name}.{nameof(RaiseProcessFoundEvent)}]: process '{ProcessName}' is not found. Wrong event will be suppress. ({_code})");
                return;
            }
            // Cancelling and stopping come before the handlers run, so overlapping ticks stop at
            // their token checks and do not raise a second event.
            SkipErrors<ObjectDisposedException>(() => _findProcessSynchronizer?.Cancel(), _engine);
            SkipErrors<ObjectDisposedException>(() => _mBaProcessSearchingTimer?.Stop(), _engine);
            ProcessFound?.Invoke(this, process);

            LogCommandLines(processes);
        }

        /// <summary>
        /// Returns true only for an unknown id whose parent id is also new to the set and whose
        /// parent is named exactly ProcessName, ignoring case. With the set {10}, a new process 20
        /// whose parent 15 is named boot gives true; a later child 21 of 15 gives false, because 15
        /// was added for 20. Every other unseen process still adds its parent id, so each parent is
        /// judged at most once per search.
        /// </summary>
        private bool DetermineMbaProcess(Process process)
        {
            if (!_parentProcessIds.Contains(process.Id))
            {
                _newProcessIds.Add(process.Id);


                var parentId = process.GetParentId();
                if (_parentProcessIds.Add(parentId))
                {
                    _engine.LogVerbose($@"[{GetType().Name}.{nameof(DetermineMbaProcess)}]: {DateTime.Now:O} processID: {process.Id} parentID: {parentId}. ({_code})");

                    // A parent that has already exited cannot be looked up; the new process then
                    // stands for itself, as when its parent has another name.
                    Process parentProcess = null;
                    SkipErrors<ArgumentException>(() => parentProcess = Process.GetProcessById(parentId), _engine);
                    using (parentProcess)
                    {
                        if (parentProcess == null || !parentProcess.ProcessName.Equals(ProcessName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // When the parent is not named ProcessName, the root is the parent if
                            // IsRelatedProcessTo accepts it for either name, and otherwise the
                            // process itself.
                            var parent = (parentProcess.IsRelatedProcessTo(ProcessName)
                                      || _configuration.AlternativeProcessName.IsNotNullOrWhiteSpace() && parentProcess.IsRelatedProcessTo(_configuration.AlternativeProcessName))
                                   ? parentProcess
                                   : process;

                            _parentProcessIds.Add(parent.Id);
                            MainProcessCmdLine = parent.GetCommandLine();

                            return false;
                        }
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The comparer puts an entry ahead when its parent id equals the other entry's process id
        /// and behind otherwise, and it treats pairs with a null process as equal. Exited processes
        /// are skipped, and the lines carry DetermineMbaProcess as their method name.
        /// </summary>
        private void LogCommandLines(IEnumerable<KeyValuePair<int, Process>> processes)
        {
            if (processes == null)
                return;

            var list = processes.ToList();
            list.Sort((kvp1, kvp2) =>
            {
                if (kvp1.Value == null || kvp2.Value == null)
                {
                    return 0;
                }

                return kvp1.Key == kvp2.Value.Id ? -1 : 1;
            });

            foreach (var p in list)
            {
                Process process = p.Value;
                if (process.IsProcessDead())
                    continue;
                string cmdline = process.GetCommandLine();
                _engine.LogVerbose(string.Format(@"[{0}.{1}]: ID: {2} ParentID: {3} Name: {4} CmdLine: {5}. ({6})", 
                    GetType().Name, "DetermineMbaProcess", process.Id, p.Key, process.ProcessName, cmdline, _code));
            }

            // MainProcessCmdLine is null here when no root has been chosen since the reset.
            _engine.LogVerbose($@"[{GetType().Name}.DetermineMbaProcess]: Root Command Line ({_code}):{Environment.NewLine}" + MainProcessCmdLine);
        }

        /// <summary>
        /// Cancels before stopping and disposing, so after a ResetSearch a tick already running
        /// returns at its next token check. Each step goes through SkipErrors for
        /// ObjectDisposedException, so a second Dispose still completes.
        /// </summary>
        public void Dispose()
        {
            SkipErrors<ObjectDisposedException>(() => _findProcessSynchronizer?.Cancel(), _engine);
            SkipErrors<ObjectDisposedException>(() => _mBaProcessSearchingTimer?.Stop(), _engine);
            SkipErrors<ObjectDisposedException>(() => _mBaProcessSearchingTimer?.Dispose(), _engine);
            SkipErrors<ObjectDisposedException>(() => _findProcessSynchronizer?.Dispose(), _engine);
        }
    }
}
