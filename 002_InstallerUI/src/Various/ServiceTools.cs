using System;
using System.ComponentModel;
using System.ServiceProcess;
using InstallerAPI.Common;

namespace InstallerUI.Various
{
    /// <summary>
    /// Windows services (the Service Control Manager).
    /// </summary>
    internal static class ServiceTools
    {
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Stops the service and waits for it to stop. False when it is not installed or does not
        /// stop in time; never throws.
        /// </summary>
        public static bool TryStopService(IEngineWrapper engine, string serviceName)
        {
            try
            {
                using (var service = new ServiceController(serviceName))
                {
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        engine.LogVerbose($"Service {serviceName} is already stopped.");
                        return true;
                    }
                    engine.LogVerbose($"Stopping service {serviceName}...");
                    if (service.Status != ServiceControllerStatus.StopPending)
                    {
                        service.Stop();
                    }
                    service.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                    engine.LogVerbose($"Service {serviceName} stopped.");
                    return true;
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is Win32Exception || e is System.ServiceProcess.TimeoutException || e is ArgumentException)
            {
                engine.LogVerbose($"Can't stop service {serviceName}: {e.Message}");
                return false;
            }
        }
    }
}
