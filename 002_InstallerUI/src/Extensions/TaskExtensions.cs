/*
 * Helpers for running delegates. SkipErrors swallows and logs selected exceptions, and
 * RunBackground starts an action on a background thread. StartStaTask runs a function on a
 * single-threaded apartment thread and exposes its result as a Task. ActionExtensions gives
 * SkipErrors extension-method syntax.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using InstallerAPI.Common;
using InstallerAPI.Extensions;

namespace InstallerUI.Extensions
{
    internal static class TaskExtensions
    {
        /// <summary>
        /// Runs the action; an exception of the type TException is logged and goes no further.
        /// </summary>
        public static void SkipErrors<TException>(Action action, IEngineWrapper engine) where TException : Exception
        {
            // Only TException instances for which IsOverallHandledException is true are caught;
            // anything else propagates. Logging is skipped when engine is null.
            try
            {
                action();
            }
            catch (TException e) when (e.IsOverallHandledException())
            {
                engine?.LogVerbose($"[{nameof(SkipErrors)}]: {e.GetType().Name}: {e.Message}");
            }
        }

        public static Task RunBackground(this Action task, CancellationToken ct = default)
        {
            // The returned task completes as soon as the thread has been started, not when the
            // action finishes; ct can only stop the thread from being started.
            return new TaskFactory(ct).StartNew(() => new Thread((task.Invoke)){ IsBackground = true }.Start(), ct);
        }

        public static Task<T> StartStaTask<T>(this Func<T> task, bool backGround = false)
        {
            var tcs = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    var result = task.Invoke();
                    tcs.SetResult(result);
                }
                catch (Exception e) when (e.IsOverallHandledException())
                {
                    tcs.SetException(e);
                }
            }) {IsBackground = backGround};
            // The apartment state must be set before Start. The result, or an exception that
            // passed the filter, reaches the caller through tcs.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return tcs.Task;
        }
    }

    internal static class ActionExtensions
    {
        /// <summary>
        /// TaskExtensions.SkipErrors called on the action.
        /// </summary>
        public static void SkipErrors<TException>(this Action action, IEngineWrapper engine) where TException : Exception
        {
            TaskExtensions.SkipErrors<TException>(action, engine);
        }
    }
}
