/*
 * Runs a start action when a wrapper is created and an end action when it is disposed, so a using
 * block brackets code between the two. The static factories accept an IOuroboros instance, a
 * parameterless IOuroboros type, or a pair of delegates wrapped in GenericOuroboros.
 */
using System;

namespace InstallerUI.Various.Disposables
{
    
    public sealed class ActionWrapper : IDisposable
    {
        private readonly IOuroboros _ouroboros;

        private ActionWrapper(IOuroboros ouroboros)
        {
            _ouroboros = ouroboros;
        }

        public static ActionWrapper Create<TOuroboros>() 
            where TOuroboros : IOuroboros, new()
        {
            return Create(new TOuroboros());
        }

        public static ActionWrapper Create(Action startAction,
            Action endAction)
        {
            return Create(new GenericOuroboros(startAction, endAction));
        }

        public static ActionWrapper Create(IOuroboros ouroboros)
        {
            var wrapper = new ActionWrapper(ouroboros);
            // OnStart runs after the wrapper exists but before it is returned. If it throws, the
            // caller gets no wrapper and OnEnd never runs.
            ouroboros.OnStart();
            return wrapper;
        }

        public void Dispose()
        {
            _ouroboros.OnEnd();
        }
    }

    /// <summary>
    /// Adapts two delegates to IOuroboros, invoking the first in OnStart and the second in OnEnd.
    /// </summary>
    internal sealed class GenericOuroboros : IOuroboros
    {
        private readonly Action _startAction;
        private readonly Action _endAction;

        public GenericOuroboros(Action startAction, Action endAction)
        {
            _startAction = startAction;
            _endAction = endAction;
        }

        public void OnStart()
        {
            _startAction.Invoke();
        }

        public void OnEnd()
        {
            _endAction.Invoke();
        }

    }
}
