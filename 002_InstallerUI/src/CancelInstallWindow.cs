/*
 * Confirmation dialog asking whether to cancel the installation. Its title and message are built
 * around the engine's DisplayProductName, and DialogResult records the answer. Closing it in any
 * way also sets Cancel on the CancelEventArgs the caller passed in.
 */
using InstallerAPI.Common;
using InstallerUI.InstallerTools;
using InstallerUI.ModalWindows;
using System.ComponentModel;
using System.Windows;

namespace InstallerUI
{
    /// <summary>
    /// Логика взаимодействия для CancelInstallWindow.xaml
    /// </summary>
    public sealed partial class CancelInstallWindow : Window
    {
        /// <summary>
        /// These are the caller's event arguments, not this window's own; the Closing handler
        /// writes to them.
        /// </summary>
        private readonly CancelEventArgs _e;
        private readonly IEngineWrapper _engine;

        public CancelInstallWindow(IEngineWrapper engine, CancelEventArgs e)
        {
            _e = e;
            _engine = engine;
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            this.SetDefaultIcon();
            Title = string.Format(Defines.GetLocalizedString("CancelInstall_cancelInstallTitle"), _engine["DisplayProductName"]);
            tb_cancelInstallMessage.Text = string.Format(Defines.GetLocalizedString("CancelInstall_cancelInstallMessage"), _engine["DisplayProductName"]);
            CancelInstallYesExit.Content = Defines.GetLocalizedString("CancelInstall_cancelInstallYesExitText");
            CancelInstallCancelExit.Content = Defines.GetLocalizedString("CancelInstall_cancelInstallCancelExitText");
        }

        private void CancelInstallCancelExit_Click(object sender, RoutedEventArgs e)
        {
            // The caller reads this after ShowDialog; WPF accepts DialogResult only on a window
            // shown as a dialog.
            DialogResult = false;
            Close();
        }

        private void CancelInstallYesExit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Sets Cancel on the caller's arguments rather than on e, so this window still closes
            // while the caller sees Cancel set to true.
            _e.Cancel = true;
        }
    }
}
