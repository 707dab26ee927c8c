/*
 * The service, ready to run: Run holds it up until the stop token fires, and the quick-close token
 * cuts its shutdown short. It returns the process exit code.
 */
namespace NorbeLia.AppHosting.Desktop.Platform;

public interface IAppDaemonHost
{
    Task<int> Run(CancellationToken stopToken, CancellationToken quickCloseToken);
}
