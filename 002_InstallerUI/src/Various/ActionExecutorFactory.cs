using System;
using System.Collections.Generic;
using System.Threading;
using InstallerUI.Extensions;

namespace InstallerUI.Various
{
    /// <summary>
    /// Executors that run an action after a delay.
    /// </summary>
    internal static class ActionExecutorFactory
    {
        public static DeferredExecutor GetDeferredExecutor(TimeSpan delay)
        {
            return new DeferredExecutor(delay);
        }
    }

    /// <summary>
    /// Runs an action once its delay has passed without a new request under the same key: a
    /// request made while another with its key waits replaces it and starts the delay again.
    /// </summary>
    internal sealed class DeferredExecutor
    {
        private static readonly Dictionary<string, Timer> Pending = new Dictionary<string, Timer>();
        private readonly TimeSpan _delay;

        public DeferredExecutor(TimeSpan delay)
        {
            _delay = delay;
        }

        /// <summary>
        /// Runs the action on the timer's thread.
        /// </summary>
        public void Engage(Action action, string key)
        {
            Schedule(action, key);
        }

        /// <summary>
        /// Runs the action on a new background thread.
        /// </summary>
        public void EngageBackground(Action action, string key)
        {
            Schedule(() => action.RunBackground(), key);
        }

        private void Schedule(Action action, string key)
        {
            lock (Pending)
            {
                if (Pending.TryGetValue(key, out var waiting))
                {
                    waiting.Dispose();
                }
                Timer timer = null;
                timer = new Timer(_ =>
                {
                    lock (Pending)
                    {
                        if (!Pending.TryGetValue(key, out var current) || current != timer)
                        {
                            return;
                        }
                        Pending.Remove(key);
                    }
                    timer.Dispose();
                    action();
                }, null, Timeout.Infinite, Timeout.Infinite);
                Pending[key] = timer;
                timer.Change(_delay, Timeout.InfiniteTimeSpan);
            }
        }
    }
}
