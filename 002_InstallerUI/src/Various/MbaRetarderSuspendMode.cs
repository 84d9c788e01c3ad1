/*
 * None is 0 and the default; Thread and Process are 1 and 2.
 */
namespace InstallerUI.Various
{
    internal enum MbaRetarderSuspendMode
    {
        None,
        Thread,
        Process
    }
}
