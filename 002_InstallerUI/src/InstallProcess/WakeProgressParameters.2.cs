/*
 * State holder with public fields and no behaviour of its own; MaxPause is a shared constant and
 * the other fields hold per-instance state.
 */
namespace InstallerUI.src.InstallProcess
{
    // Parameters for making installation looks smooth
    public class WakeProgressParameters
    {
        public const int MaxPause = 180000;
        public int MaxTics;
        public int CurrentTic;
        public bool SavedInstallForward;
        public double SavedBurnProgress;
        public int Shift;
        public int MaxShift;
    }
}
