// Stands in for the platform's dispatcher, which MAUI has no platform to give here: work runs on
// the calling thread, delayed work on a pool thread.
namespace MauiDispatcher;

/// <summary>
/// Gives every thread the same dispatcher; hand it to DispatcherProvider.SetCurrent before the app
/// is built.
/// </summary>
public class InlineDispatcherProvider : IDispatcherProvider
{
    readonly InlineDispatcher _dispatcher = new();

    public IDispatcher GetForCurrentThread() => _dispatcher;
}

public class InlineDispatcher : IDispatcher
{
    public bool IsDispatchRequired => false;

    public bool Dispatch(Action action)
    {
        action();
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        Task.Delay(delay).ContinueWith(_ => action());
        return true;
    }

    public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
}
