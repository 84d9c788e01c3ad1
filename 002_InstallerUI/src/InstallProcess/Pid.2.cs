namespace InstallerUI.src.InstallProcess
{
    /// <summary>
    /// Serialized class for throttle
    /// </summary>
    public class Pid
    {
        /// <summary>
        /// Public setters and the implicit parameterless constructor let Json.NET populate this
        /// class.
        /// </summary>
        public double Kp { get; set; }

        public double Ki { get; set; }

        public double Kd { get; set; }

        public int TimeStep { get; set; }
    }
}
