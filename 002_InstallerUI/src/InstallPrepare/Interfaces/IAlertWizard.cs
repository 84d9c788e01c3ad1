/*
 * Initialize prepares the wizard; BeforeActionEventHandler can cancel an action through
 * CancelEventArgs.
 */
using System.ComponentModel;

namespace InstallerUI.InstallPrepare.Interfaces
{
    internal interface IAlertWizard
    {
        void Initialize();

        void BeforeActionEventHandler(object sender, CancelEventArgs args);
    }
}
