/*
 * Attaches handlers to events without naming the event. The caller passes the handler plus two
 * lambdas that attach and detach an EventHandler<TEventArgs>, for example e => engine.X += e and e
 * => engine.X -= e. Four methods share this shape and differ only by name and purpose. Each call
 * supplies the detach lambda, so the implementation can later remove exactly the handler it
 * attached.
 */
using System;

namespace InstallerUI.SetupEventHandlers.Interfaces
{
    public interface ISetupEventHandler : IDisposable
    {
        void Subscribe<TEventArgs>(
            Action<TEventArgs> eventHandler,
            Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs;

        void SubscribeSilentHandler<TEventArgs>(
            Action<TEventArgs> eventHandler,
            Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs;

        void SubscribeExceptionOnlyHandler<TEventArgs>(
            Action<TEventArgs> eventHandler,
            Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs;

        void SubscribeExceptionHandler<TEventArgs>(
            Action<TEventArgs> eventHandler,
            Action<EventHandler<TEventArgs>> subscription,
            Action<EventHandler<TEventArgs>> unSubscription) where TEventArgs : EventArgs;
    }
}
