using InstallerAPI.Enumeration;

namespace InstallerUI.ConfigActions.Interfaces
{
    /// <summary>
    /// Contract for the actions on Windows services before apply (bundle variable External_service_actions).
    /// </summary>
    public interface IExternalServiceActions
    {
        void Do(ChosenPath currentPath);
    }
}
