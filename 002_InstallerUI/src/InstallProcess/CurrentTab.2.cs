/*
 * Holds the installer's current wizard tab, keeps the tab shown before it, and logs every switch
 * through the bootstrapper Engine.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace InstallerUI.src.InstallProcess
{
    /// <summary>
    /// Структура для хранения информации о том, что за таб сейчас
    /// </summary>
    internal class CurrentTab
    {
        private Engine _engine;
        private Tabs _tab;
        public Tabs Tab
        {
            get
            {
                return _tab;
            }
            set
            {
                // PreviousTab is read before the new value is stored, so assigning the same tab
                // makes both equal.
                PreviousTab = _tab;
                _tab = value;
                _engine.Log(LogLevel.Verbose, string.Format("Switch tab from {0} to {1}", PreviousTab.ToString(), _tab.ToString()));
            }
        }
        public Tabs PreviousTab { get; set; } 

        internal CurrentTab(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// False only on the three final tabs: error, reboot and success.
        /// </summary>
        public bool IsNotFinalTab
        {
            get { return Tab != Tabs.FinalTabError && Tab != Tabs.FinalTabReboot && Tab != Tabs.FinalTabSuccess; }
        }
    }
}
