/*
 * Single-button notice that the installation cannot go on. The message is chosen by the tab value
 * passed in: an incompatible system, a downgrade, or a detected incompatibility described by the
 * caller's own strings. Its buttons close the window or write a log entry.
 */
using InstallerAPI.Common;
using InstallerAPI.Extensions;
using InstallerUI.InstallerTools;
using InstallerUI.ModalWindows;
using InstallerAPI.Enumeration;
using System.Windows;

namespace InstallerUI
{
    /// <summary>
    /// Логика взаимодействия для IncompatibleWindow.xaml
    /// </summary>
    public sealed partial class IncompatibleWindow : Window
    {
        private readonly IEngineWrapper _engine;
        private readonly InstallProcess.Tabs _currentTab;
        private readonly string _desc;
        private readonly string _rec;

        /// <summary>
        /// desc and rec are read only for the IncompatibleDetected tab, so other callers can omit
        /// them.
        /// </summary>
        public IncompatibleWindow(IEngineWrapper engine, InstallProcess.Tabs currentTab, string desc = "", string rec = "")
        {
            _engine = engine;
            _currentTab = currentTab;
            _desc = desc;
            _rec = rec;

            InitializeComponent();
            Init();
        }

        private void Init()
        {
            this.SetDefaultIcon();
            Title = _engine["DisplayProductName"];
            YesExit.Content = Defines.GetLocalizedString("FinalTab_finalButtonCloseMaster");

            // The site link text is shown only in this branch. Any tab other than these three
            // leaves the message and link visibility as the XAML sets them.
            if(_currentTab == InstallProcess.Tabs.IncompatibleSystem)
            {
                tb_closeMaster.Text = string.Format(Defines.GetLocalizedString("Incompatibility_incompatibleTitle"), _engine["DisplayProductName"]);
                GoSiteText.Text = Defines.GetLocalizedString("Incompatibility_incompatibleLinkText");
                GoSiteText.Visibility = Visibility.Visible;
            }
            else if (_currentTab == InstallProcess.Tabs.Downgrade)
            {
                tb_closeMaster.Text = string.Format(Defines.GetLocalizedString("Incompatibility_downgradeText"), _engine["DisplayProductName"]);
                GoSiteText.Visibility = Visibility.Hidden;
            }
            else if (_currentTab == InstallProcess.Tabs.IncompatibleDetected)
            {
                // For desc "A" and rec "B" this shows "A. B"; with both left at their empty
                // defaults it shows just ". ".
                tb_closeMaster.Text = _desc + ". " + _rec;
                GoSiteText.Visibility = Visibility.Hidden;
            }
        }

        private void YesExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void GoSite_Click(object sender, RoutedEventArgs e)
        {
            // Only writes an Info-severity log entry.
            _engine.LogSeverity("[GoSite_Click]: clicked.", null, SeverityLevel.Info);
        }
    }
}
