namespace InstallerUI.InstallProcess
{
    /// <summary>
    /// State kept between ticks of the progress animation: tick counters, the saved Burn progress
    /// and its direction, and the shift bounds.
    /// </summary>
    public class WakeProgressParameters
    {
        /// <summary>
        /// The maximum number of tics.
        /// </summary>
        public int MaxTics;

        /// <summary>
        /// The maximum pause.
        /// </summary>
        public const int MaxPause = 180000;

        /// <summary>
        /// The current tic.
        /// </summary>
        public int CurrentTic;

        /// <summary>
        /// A value indicating whether the install runs forward.
        /// </summary>
        public bool SavedInstallForward;

        /// <summary>
        /// The saved burn progress.
        /// </summary>
        public double SavedBurnProgress;

        /// <summary>
        /// The shift.
        /// </summary>
        public int Shift;

        /// <summary>
        /// The maximum shift.
        /// </summary>
        public int MaxShift;
    }
}
