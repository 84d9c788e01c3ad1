/*
 * Maps an action kind to a new action object, with one overload for each shape of arguments. Each
 * overload recognises only one kind and returns null for any other, which the storage treats as a
 * failed assignment.
 */
namespace InstallerUI.InstallProcess.PackageActions
{
    internal static class PackageActionFactory
    {
        public static BasePackageAction GetAction(AssignedActionKind action)
        {
            return action == AssignedActionKind.CheckCache ? new CheckPackageCache() : null;
        }

        public static BasePackageAction GetAction(AssignedActionKind action, string applyValue, string rollbackValue)
        {
            return action == AssignedActionKind.Rename ? new ChangePackageName(applyValue, rollbackValue) : null;
        }

        public static BasePackageAction GetAction(AssignedActionKind action, int applyValue, int rollbackValue)
        {
            return action == AssignedActionKind.SystemComponent ? new SetSystemComponentFlag(applyValue, rollbackValue) : null;
        }
    }
}
