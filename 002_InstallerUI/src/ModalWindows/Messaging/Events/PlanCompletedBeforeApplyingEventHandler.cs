/*
 * Handler signature for the plan-completed-before-applying event, taking sender and typed
 * arguments.
 */
namespace InstallerUI.ModalWindows.Messaging.Events
{
    public delegate void PlanCompletedBeforeApplyingEventHandler(object sender, PlanCompletedBeforeApplyingEventArgs args);
}
