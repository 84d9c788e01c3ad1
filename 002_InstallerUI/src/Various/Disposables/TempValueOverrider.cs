/*
 * Applies a new value through a setter at once and passes the caller-supplied old value back to it
 * on dispose.
 */
using System;

namespace InstallerUI.Various.Disposables
{
    public static class TempValueOverrider
    {
        public static IDisposable Override<T>(T oldValue, T newValue, Action<T> setter)
        {
            // For example, Override(1, 5, v => x = v) sets x to 5, and disposing sets it back to
            // 1.
            return ActionWrapper.Create(() => setter.Invoke(newValue), () => setter.Invoke(oldValue));
        }
    }
}
