using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerAPI.Extensions;
using InstallerUI.SetupEventHandlers.Interfaces;

namespace InstallerUI.SetupEventHandlers
{
    /// <summary>
    /// Attaches handlers to the bootstrapper application's events and detaches every one of them
    /// on disposal. Shared, so the window, its interaction service and the listeners hold their
    /// subscriptions in one place, and the interaction service's Quit detaches them all.
    /// </summary>
    [Export(typeof(ISetupEventHandler))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class SetupEventHandler : ISetupEventHandler
    {
        private readonly IEngineWrapper _engine;
        private readonly List<Action> _unSubscriptions = new List<Action>();

        [ImportingConstructor]
        public SetupEventHandler(IEngineWrapper engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// The handler runs as it is: an exception goes back to the engine.
        /// </summary>
        public void Subscribe<TEventArgs>(Action<TEventArgs> eventHandler, Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs
        {
            Attach((sender, args) => eventHandler?.Invoke(args), subscription, unSubscription);
        }

        /// <summary>
        /// A listener that must not disturb the installation: its exception is logged as a warning
        /// and goes no further.
        /// </summary>
        public void SubscribeSilentHandler<TEventArgs>(Action<TEventArgs> eventHandler, Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs
        {
            Attach((sender, args) => Invoke(eventHandler, args, false), subscription, unSubscription);
        }

        /// <summary>
        /// For the frequent events (progress, MSI messages): only an exception is logged, as an
        /// error, and goes no further.
        /// </summary>
        public void SubscribeExceptionOnlyHandler<TEventArgs>(Action<TEventArgs> eventHandler, Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs
        {
            Attach((sender, args) => Invoke(eventHandler, args, true), subscription, unSubscription);
        }

        /// <summary>
        /// Each time the event comes it is logged, with or without a handler; an exception of the
        /// handler is logged as an error and goes no further.
        /// </summary>
        public void SubscribeExceptionHandler<TEventArgs>(Action<TEventArgs> eventHandler, Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs
        {
            Attach((sender, args) =>
            {
                _engine.LogVerbose($"[{nameof(SetupEventHandler)}]: {typeof(TEventArgs).Name}");
                Invoke(eventHandler, args, true);
            }, subscription, unSubscription);
        }

        /// <summary>
        /// Detaches every handler attached so far; a second call finds none.
        /// </summary>
        public void Dispose()
        {
            Action[] unSubscriptions;
            lock (_unSubscriptions)
            {
                unSubscriptions = _unSubscriptions.ToArray();
                _unSubscriptions.Clear();
            }
            foreach (var unSubscription in unSubscriptions)
            {
                unSubscription();
            }
        }

        private void Attach<TEventArgs>(EventHandler<TEventArgs> handler, Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs
        {
            subscription(handler);
            lock (_unSubscriptions)
            {
                _unSubscriptions.Add(() => unSubscription(handler));
            }
        }

        private void Invoke<TEventArgs>(Action<TEventArgs> eventHandler, TEventArgs args, bool asError)
        {
            try
            {
                eventHandler?.Invoke(args);
            }
            catch (Exception e) when (e.IsOverallHandledException())
            {
                _engine.LogSeverity($"[{nameof(SetupEventHandler)}]: {typeof(TEventArgs).Name} handler failed.", e,
                    asError ? SeverityLevel.Error : SeverityLevel.Warning);
            }
        }
    }
}
