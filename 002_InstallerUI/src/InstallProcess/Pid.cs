/*
 * Plain settable holder for Kp, Ki, Kd and an integer TimeStep; it has no logic.
 */
namespace InstallerUI.InstallProcess
{
    public class Pid
    {
        public double Kp { get; set; }
        public double Ki { get; set; }
        public double Kd { get; set; }
        public int TimeStep { get; set; }
    }
}
