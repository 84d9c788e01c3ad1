using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;

namespace InstallerExtractorRes
{
    /// <summary>
    /// The window shown while the bundle runs. Show() is called on the thread that then runs the
    /// dispatcher; when FinishedWait is set, the window closes and that dispatcher shuts down.
    /// </summary>
    internal sealed class SplashScreen
    {
        private readonly Form _form;

        public SplashScreen(string productName, string operation)
        {
            _form = new Form
            {
                Text = productName,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(400, 100),
                ShowInTaskbar = false,
                TopMost = true
            };
            _form.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = productName + Environment.NewLine + operation
            });
        }

        public ManualResetEvent FinishedWait { get; } = new ManualResetEvent(false);

        public void Show()
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            _form.Show();
            Application.DoEvents();
            ThreadPool.RegisterWaitForSingleObject(FinishedWait,
                (state, timedOut) => dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(Close)),
                null, Timeout.Infinite, true);
        }

        private void Close()
        {
            _form.Close();
            Dispatcher.CurrentDispatcher.InvokeShutdown();
        }
    }
}
