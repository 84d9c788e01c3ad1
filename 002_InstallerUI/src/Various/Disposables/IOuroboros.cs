/*
 * Two hooks, OnStart and OnEnd, marking the start and end of one span.
 */
namespace InstallerUI.Various.Disposables
{
    public interface IOuroboros
    {
        void OnStart();

        void OnEnd();
    }
}
