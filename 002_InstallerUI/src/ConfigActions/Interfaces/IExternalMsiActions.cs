using System.Collections.Generic;

namespace InstallerUI.ConfigActions.Interfaces
{
    /// <summary>
    /// Contract for the actions on external installer packages (bundle variable External_msi_actions).
    /// </summary>
    public interface IExternalMsiActions
    {
        List<ExternalMsiActionsData> Data { get; }
    }
}
