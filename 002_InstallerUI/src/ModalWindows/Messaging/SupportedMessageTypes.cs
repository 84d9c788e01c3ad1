/*
 * Message type names; each value equals its constant's name, so nameof gives the same string.
 */
namespace InstallerUI.ModalWindows.Messaging
{
    internal static class SupportedMessageTypes
    {
        public const string CheckingBuildVersionEquality = "CheckingBuildVersionEquality";
        public const string PreventUpdateOnWrongVersion = "PreventUpdateOnWrongVersion";
    }
}
