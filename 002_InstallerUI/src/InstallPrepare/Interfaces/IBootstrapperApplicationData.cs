/*
 * Exposes the Bundle model through one read-only Data property.
 */
using InstallerUI.InstallPrepare.BootstrapperModel;

namespace InstallerUI.InstallPrepare.Interfaces
{
    public interface IBootstrapperApplicationData
    {
        Bundle Data { get; }
    }
}
