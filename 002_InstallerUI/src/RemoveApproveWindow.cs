using InstallerAPI.Common;
using InstallerUI.InstallerTools;
using InstallerUI.ModalWindows;
using System.Windows;

namespace InstallerUI
{
    /// <summary>
    /// Asks the user to approve removing the product, with the auto-reboot and keep-user-data
    /// choices.
    /// </summary>
    public sealed partial class RemoveApproveWindow : Window
    {
        private readonly IEngineWrapper _engine;

        /// <summary>
        /// ShowDialog returns true when the removal is approved; the choices are then read from
        /// AutoRebootValue and SaveUserData.
        /// </summary>
        public RemoveApproveWindow(IEngineWrapper engine)
        {
            _engine = engine;
            InitializeComponent();
            Init();
        }

        public bool AutoRebootValue => AutoRebootCheckBox.IsChecked == true;

        public bool SaveUserData => SaveUserDataCheckBox.IsChecked == true;

        private void Init()
        {
            this.SetDefaultIcon();
            Title = _engine["DisplayProductName"];
            tb_removeApproveMessage.Text = string.Format(Defines.GetLocalizedString("MainMenu_rtRemove"), _engine["DisplayProductName"]);
            SaveUserDataCheckBox.Content = Defines.GetLocalizedString("ConfirmRemove_removeApproveSaveUserData");
            AutoRebootCheckBox.Content = Defines.GetLocalizedString("ConfirmRemove_removeApproveAutoReboot");
            YesRemove.Content = Defines.GetLocalizedString("MainMenu_rRemove");
            CancelRemove.Content = Defines.GetLocalizedString("MainMenu_butCancel");
        }

        private void CancelRemove_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void YesRemove_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
