/*
 * Moves a WPF progress bar smoothly toward the progress reported by the engine, on a timer that
 * ticks every _pid.TimeStep milliseconds. On each tick, CountTics adds a small extra shift while
 * the reported progress stalls, and CountError uses a PID step to move the internal value toward
 * BurnProgress plus that shift. RefreshGuiProgress then writes the rounded value and a localized
 * status text on the UI thread. Create must run after PackageCount, InstallForward and
 * BurnProgress are set, because it snapshots them and enables the timer at once; Start and Stop
 * then resume and pause it.
 */
using System;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using InstallerAPI.Common;
using InstallerAPI.Enumeration;
using InstallerUI.InstallerTools;

namespace InstallerUI.InstallProcess
{
    public class Progress : IDisposable
    {
        private readonly IUIInteractionService _interactionService;
        private ProgressBar _bar;
        private TextBlock _text;
        private Timer _updateTimer;

        private WakeProgressParameters _wpp;
        private double _value;
        /// <summary>
        /// The last three errors between the target and the shown value, oldest in
        /// _errorValuePrePrevious, feed the velocity-form PID step in CountError.
        /// </summary>
        private double _errorValue { get; set; }
        private double _errorValuePrevious { get; set; }
        private double _errorValuePrePrevious { get; set; }
        /// <summary>
        /// A Kd of zero makes the derivative term drop out, so each tick applies only the
        /// proportional and integral parts.
        /// </summary>
        private Pid _pid = new Pid() { Kp = 0.02, Ki = 0.02, Kd = 0, TimeStep = 100 };

        public bool InstallForward { get; set; } = true;
        public double BurnProgress { private get; set; }
        public ChosenPath ChosenPath { private get; set; }
        public Tabs CurrentTab { private get; set; }
        public int PackageCount { get; set; }

        public Progress(IUIInteractionService interactionService, ProgressBar bar, TextBlock text)
        {
            _interactionService = interactionService;

            _bar = bar;
            _text = text;
        }

        #region Create/Start/Stop

        public void Create()
        {
            // This uses integer division: 4 packages give a MaxShift of 25 and 3 give 33, while a
            // PackageCount of zero throws DivideByZeroException. MaxTics grows with the package
            // count.
            _wpp = new WakeProgressParameters()
            {
                SavedInstallForward = InstallForward,
                SavedBurnProgress = BurnProgress,
                MaxShift = 100 / PackageCount,
                MaxTics = (WakeProgressParameters.MaxPause * PackageCount) / (100 * _pid.TimeStep)
            };

            // The thread only builds and enables the timer and then ends, and Elapsed runs on
            // thread-pool threads. Create waits for the thread, so Start or Stop called right
            // after Create finds the timer.
            var thread = new System.Threading.Thread(() =>
            {

                System.Threading.Thread.CurrentThread.IsBackground = true;

                _updateTimer = new Timer();
                _updateTimer.Elapsed += (sender, e) => UpdateTimer(sender, e);
                _updateTimer.Interval = _pid.TimeStep;

                _updateTimer.Enabled = true;
            });

            thread.Start();
            thread.Join();
        }

        public void Start()
        {
            _updateTimer?.Start();
        }

        public void Stop()
        {
            _updateTimer?.Stop();
        }

        public void Dispose()
        {
            _updateTimer?.Dispose();
        }

        #endregion

        private void UpdateTimer(object source, ElapsedEventArgs e)
        {
            CountTics();
            CountError();

            RefreshGuiProgress();
        }

        private void RefreshGuiProgress()
        {
            _interactionService.RunOnUIThread(() =>
            {
                // Forward, the bar is updated only while it is at or below the target; in reverse,
                // only while it is above the target.
                if (InstallForward && _bar.Value <= BurnProgress + _wpp.Shift)
                {
                    UpdateProgressInfo(Convert.ToInt32(_value));
                }
                else if (!InstallForward && _bar.Value > BurnProgress + _wpp.Shift)
                {
                    UpdateProgressInfo(Convert.ToInt32(_value), true);
                }
            });
        }

        private void UpdateProgressInfo(int progress, bool cancel = false)
        {
            _bar.Value = progress;

            // Paths not listed here leave the text unchanged, and on the Remove and Upgrade
            // final-action tabs only the bar moves.
            switch(ChosenPath)
            {
                case ChosenPath.Install:
                    _text.Text = GetInfoMessage(progress, cancel, "InstallProcess_installProgress", "Installation");
                    break;
                case ChosenPath.Remove:
                    if(CurrentTab != Tabs.RemoveFinalActions)
                    {
                        _text.Text = GetInfoMessage(progress, cancel, "InstallProcess_removeProgress", "Uninstallation");
                    }
                    break;
                case ChosenPath.Edit:
                    _text.Text = GetInfoMessage(progress, cancel, "InstallProcess_editProgress", "Edition");
                    break;
                case ChosenPath.Upgrade:
                    if (CurrentTab != Tabs.UpgradeFinalActions)
                    {
                        _text.Text = GetInfoMessage(progress, cancel, "InstallProcess_upgradeProgress", "Upgrade");
                    }
                    break;
                case ChosenPath.Repair:
                    _text.Text = GetInfoMessage(progress, cancel, "InstallProcess_repairProgress", "Repairment");
                    break;
            }
        }

        private string GetInfoMessage(int progress, bool cancel, string progressMessageKey, string chosenPathWord)
        {
            // Convert.ToInt32 rounds to the nearest integer, so zero shows once the value falls
            // below 0.5; during a cancel this stops the timer.
            if (progress == 0)
            {
                if (cancel)
                {
                    Stop();

                    return string.Format(Defines.GetLocalizedString("RestoringPriorState"));
                }
                else
                {
                    return string.Format(Defines.GetLocalizedString("InitializingTo"), Defines.GetLocalizedString(chosenPathWord));
                }
            }
            else
            {
                return string.Format(Defines.GetLocalizedString(progressMessageKey), progress);
            }
        }

        private void CountTics()
        {
            // A change in reported progress or direction restarts the stall count and drops the
            // shift, so the target falls back to the real BurnProgress.
            if (_wpp.SavedBurnProgress != BurnProgress || _wpp.SavedInstallForward != InstallForward)
            {
                _wpp.SavedBurnProgress = BurnProgress;
                _wpp.SavedInstallForward = InstallForward;

                _wpp.CurrentTic = 0;
                _wpp.Shift = 0;
            }
            else
            {
                // After MaxTics unchanged ticks going forward, Shift grows by one, up to MaxShift
                // and only while BurnProgress plus Shift stays under 100. Going backward mirrors
                // this, down to -MaxShift and only while the sum stays above 0.
                if (++_wpp.CurrentTic == _wpp.MaxTics)
                {
                    if (InstallForward && _wpp.Shift < _wpp.MaxShift && _wpp.Shift + BurnProgress < 100)
                    {
                        ++_wpp.Shift;
                    }
                    if (!InstallForward && _wpp.Shift > -_wpp.MaxShift && _wpp.Shift + BurnProgress > 0)
                    {
                        --_wpp.Shift;
                    }

                    _wpp.CurrentTic = 0;
                }
            }
        }

        private void CountError()
        {
            _errorValuePrePrevious = _errorValuePrevious;
            _errorValuePrevious = _errorValue;

            _errorValue = BurnProgress + _wpp.Shift - _value;
            // Example with target 50 and value 0: the first error of 50 adds 0.02*50 + 0.02*50 =
            // 2, giving 2. The next error of 48 adds 0.02*(48-50) + 0.02*48 = 0.92, giving 2.92,
            // so the steps shrink as the value nears the target.
            _value += _pid.Kp * (_errorValue - _errorValuePrevious) + _pid.Ki * _errorValue + _pid.Kd * (_errorValue - 2 * _errorValuePrevious + _errorValuePrePrevious);
        }

    }
}
