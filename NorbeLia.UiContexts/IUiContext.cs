/*
 * What the app logic asks of the window it serves: whether it is in front, whether it is gone, and
 * running work on its UI thread.
 */
namespace NorbeLia.AppLogic.Abstractions.UiContexts;

public interface IUiContext
{
    Task<bool> IsActive();
    Task<bool> IsDestroyed();
    Task<T> RunOnUiThread<T>(Func<T> action);
}
