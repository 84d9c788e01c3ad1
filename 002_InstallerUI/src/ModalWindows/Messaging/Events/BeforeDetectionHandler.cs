/*
 * Handler signature for the before-detection event, taking sender and typed arguments.
 */
namespace InstallerUI.ModalWindows.Messaging.Events
{
    public delegate void BeforeDetectionEventHandler(object sender, BeforeDetectionEventArgs args);
}
