/*
 * Throttles the process started by an older related bundle so that it runs only in short bursts,
 * and turns that bundle's failures into retries. LackNewMbaProcess replaces any live searcher with
 * a new MbaProcessSearcher for the bundle's product code. Every process it reports gets its own
 * background task, which alternately suspends and resumes it. DelayProceed disposes the searcher,
 * then counts attempts per product code and returns Retry after a pause until the limit is
 * reached. Both return early unless IsLacked holds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.ConfigActions.Interfaces;
using InstallerUI.InstallerTools;
using InstallerUI.InstallPrepare;
using InstallerUI.Various;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.ConfigActions
{
    /// <summary>
    /// Holds back the bootstrapper process ("boot") of a related bundle that this bundle runs,
    /// when the configuration (engine variable EnableMbaLackProcess, {"MaxVersion": "..."})
    /// names a version up to which related bundles need it and MbaRetarderSuspendMode is Thread
    /// or Process. The new process is suspended for MbaRetarderSuspendingTime and released for
    /// MbaRetarderReleasingTime by turns, within MbaRetarderOverTime; a related bundle that fails
    /// is retried after MbaRetarderReleasingTime, up to MbaRetarderAttemptsMaxCount times.
    /// </summary>
    internal sealed class LackRelatedBundleProcess : ConfigActionsCommon, IMbaLackProcesses
    {
        /// <summary>
        /// The only access right OpenThread asks for; suspending and resuming a thread need no
        /// other.
        /// </summary>
        private const int ThreadSuspendResume = 0x0002;

        private readonly ICommandLine _cmdline;
        private readonly MbaLackProcessConfiguration _configuration;
        private readonly MbaRetarderOptions _options;
        /// <summary>
        /// Attempt counts per product code, compared without case. They live as long as the object,
        /// so counts add up across repeated DelayProceed calls.
        /// </summary>
        private readonly Dictionary<string, int> _attempts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds at most one live searcher. It is replaced for each held-back bundle and disposed
        /// when a bundle's result arrives.
        /// </summary>
        private MbaProcessSearcher _searcher;

        public LackRelatedBundleProcess(IEngineWrapper engine, ICommandLine cmdline) : base(engine)
        {
            _cmdline = cmdline;
            // When Get gives null, an empty configuration is used, so IsLacked never meets a null
            // configuration.
            _configuration = Get<MbaLackProcessConfiguration>(ConfigurationParameters.EnableMbaLackProcess) ?? new MbaLackProcessConfiguration();
            _options = MbaRetarderOptions.CreateBundleBootOptions(engine, cmdline);
        }

        public MbaRetarderSuspendMode SuspendMode => _options.MbaRetarderSuspendMode;

        /// <summary>
        /// Starts watching for the process the related bundle is about to start.
        /// </summary>
        public void LackNewMbaProcess(RelatedBundleInfo bundle)
        {
            if (!IsLacked(bundle))
            {
                return;
            }
            // The previous bundle's search is disposed first, so it stops reporting processes.
            _searcher?.Dispose();
            _searcher = new MbaProcessSearcher(bundle.ProductCode, Engine, _cmdline, _configuration);
            // Each found process is held back on a thread-pool task, so the sleeps in Retard do
            // not block the searcher's event.
            _searcher.ProcessFound += (sender, process) => Task.Run(() => Retard(process));
            _searcher.ResetSearch();
        }

        /// <summary>
        /// Retry for a held-back related bundle that failed, while attempts remain; otherwise the
        /// recommended result.
        /// </summary>
        public Result DelayProceed(RelatedBundleInfo bundle, Result recommendedResult)
        {
            // Disposed before any check, so the watch ends for every bundle result, whether held
            // back or not.
            _searcher?.Dispose();
            if (!IsLacked(bundle))
            {
                return recommendedResult;
            }
            // A bundle not seen yet leaves attempts at 0.
            _attempts.TryGetValue(bundle.ProductCode, out var attempts);
            // With a maximum of 3, the first three failures return Retry and the fourth gives back
            // the recommended result; a maximum of 0 or less never retries.
            if (attempts >= _options.MbaRetarderAttemptsMaxCount)
            {
                Engine.LogVerbose($"[{nameof(LackRelatedBundleProcess)}]: {bundle.ProductCode} failed after {attempts} attempts.");
                return recommendedResult;
            }
            _attempts[bundle.ProductCode] = attempts + 1;
            Engine.LogVerbose($"[{nameof(LackRelatedBundleProcess)}]: {bundle.ProductCode} is retried ({attempts + 1}).");
            // Blocks the calling thread for the releasing time before Retry is returned.
            Thread.Sleep(_options.MbaRetarderReleasingTime);
            return Result.Retry;
        }

        private bool IsLacked(RelatedBundleInfo bundle)
        {
            // All four must hold: a suspend mode other than None, a set configuration, a
            // MaxVersion that parses as a Version, and a bundle version at or below it. For
            // example, MaxVersion "2.5" holds back 2.4.1 and 2.5 but not 2.5.1. A null bundle
            // gives false.
            return SuspendMode != MbaRetarderSuspendMode.None
                   && _configuration.IsSet()
                   && Version.TryParse(_configuration.MaxVersion, out var maxVersion)
                   && bundle?.Version != null && bundle.Version <= maxVersion;
        }

        private void Retard(Process process)
        {
            // The cycles are bounded by MbaRetarderOverTime, measured from the first suspend. The
            // check runs only between passes, so the last full suspend-and-release can run past
            // that time.
            var overTime = Stopwatch.StartNew();
            try
            {
                while (overTime.ElapsedMilliseconds < _options.MbaRetarderOverTime && !process.IsProcessDead())
                {
                    Engine.LogVerbose($"[{nameof(LackRelatedBundleProcess)}]: suspend {process.Id} ({SuspendMode:G}).");
                    // Each pass pairs a suspend with a resume, so leaving the loop normally leaves
                    // the process running.
                    Suspend(process, true);
                    Thread.Sleep(_options.MbaRetarderSuspendingTime);
                    Suspend(process, false);
                    Thread.Sleep(_options.MbaRetarderReleasingTime);
                }
            }
            catch (Exception e) when (e.IsOverallHandledException())
            {
                e.HandleException(Engine, $"[{nameof(LackRelatedBundleProcess)}]: cannot hold back {process.Id}.");
            }
        }

        private void Suspend(Process process, bool suspend)
        {
            // Process mode stops and restarts the whole process through its handle; Thread mode
            // below works on each thread separately.
            if (SuspendMode == MbaRetarderSuspendMode.Process)
            {
                if (suspend)
                {
                    NtSuspendProcess(process.Handle);
                }
                else
                {
                    NtResumeProcess(process.Handle);
                }
                return;
            }
            // Refresh reloads the thread list, so threads started since the previous pass are
            // included.
            process.Refresh();
            foreach (ProcessThread thread in process.Threads)
            {
                // A thread that cannot be opened, such as one that has already exited, is skipped.
                var handle = OpenThread(ThreadSuspendResume, false, (uint)thread.Id);
                if (handle == IntPtr.Zero)
                {
                    continue;
                }
                if (suspend)
                {
                    // SuspendThread and ResumeThread move a per-thread suspend count, so a thread
                    // runs again only after as many resumes as suspends.
                    SuspendThread(handle);
                }
                else
                {
                    ResumeThread(handle);
                }
                // Each handle is closed right after use, so handles do not pile up across passes.
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// Native calls used in Process mode; the callers ignore their status results.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtSuspendProcess(IntPtr processHandle);

        [DllImport("ntdll.dll")]
        private static extern int NtResumeProcess(IntPtr processHandle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenThread(int desiredAccess, bool inheritHandle, uint threadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SuspendThread(IntPtr thread);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int ResumeThread(IntPtr thread);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
