/*
 * Two-button dialog telling the user a reboot is needed. The caller reads DialogResult: true for
 * the reboot-now button, false for the close button.
 */
using InstallerAPI.Common;
using InstallerUI.InstallerTools;
using InstallerUI.ModalWindows;
using System.Windows;

namespace InstallerUI
{
    /// <summary>
    /// Логика взаимодействия для NeedRebootWindow.xaml
    /// </summary>
    public sealed partial class NeedRebootWindow : Window
    {
        private readonly IEngineWrapper _engine;

        public NeedRebootWindow(IEngineWrapper engine)
        {
            _engine = engine;
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            this.SetDefaultIcon();
            Title = _engine["DisplayProductName"];
            tb_needReebootMessage.Text = Defines.GetLocalizedString("NeedReboot_needRebootDesc");
            YesExit.Content = Defines.GetLocalizedString("FinalTab_finalButtonRebootNow");
            CancelExit.Content = Defines.GetLocalizedString("FinalTab_finalButtonCloseMaster");
        }

        private void CancelExit_Click(object sender, RoutedEventArgs e)
        {
            // Set before Close so ShowDialog returns false; WPF accepts DialogResult only on a
            // window shown as a dialog.
            DialogResult = false;
            Close();
        }

        private void YesExit_Click(object sender, RoutedEventArgs e)
        {
            // true answers the button that Init labels as reboot now.
            DialogResult = true;
            Close();
        }
    }
}
