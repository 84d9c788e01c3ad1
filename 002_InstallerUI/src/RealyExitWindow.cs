using InstallerAPI.Common;
using InstallerUI.InstallerTools;
using InstallerUI.ModalWindows;
using System.ComponentModel;
using System.Windows;

namespace InstallerUI
{
    /// <summary>
    /// Asks whether to leave the installer before the installation has started.
    /// </summary>
    public sealed partial class RealyExitWindow : Window
    {
        private readonly CancelEventArgs _e;
        private readonly IEngineWrapper _engine;

        /// <summary>
        /// e belongs to the caller's Closing event; closing this dialog without choosing to leave
        /// sets Cancel on it. ShowDialog returns true when the user chooses to leave.
        /// </summary>
        public RealyExitWindow(IEngineWrapper engine, CancelEventArgs e)
        {
            _e = e;
            _engine = engine;
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            this.SetDefaultIcon();
            Title = _engine["DisplayProductName"];
            tb_reallyExitMessage.Text = string.Format(Defines.GetLocalizedString("ReallyExit_reallyExitText"), _engine["DisplayProductName"]);
            YesExit.Content = Defines.GetLocalizedString("ReallyExit_yesExitText");
            CancelExit.Content = Defines.GetLocalizedString("ReallyExit_cancelExitText");
        }

        private void CancelExit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void YesExit_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            _e.Cancel = DialogResult != true;
        }
    }
}
