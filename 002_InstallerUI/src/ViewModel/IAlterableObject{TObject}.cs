/*
 * Adds edit transactions and typed cloning; TObject must itself implement this interface.
 */
using System;

namespace InstallerUI.ViewModel
{
    public interface IAlterableObject<out TObject> : IAlterableObject, ICloneable where TObject : class, IAlterableObject<TObject>
    {
        TObject OriginalObject { get; }

        void BeginEdit();

        void EndEdit();

        void CancelEdit();

        /// <summary>
        /// Hides ICloneable.Clone, so implementers also need the object-returning version.
        /// </summary>
        TObject Clone();
    }
}
