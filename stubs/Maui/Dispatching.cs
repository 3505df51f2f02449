// Stand-in for Microsoft.Maui.Dispatching: the dispatcher posts to the GLib main loop stand-in.
namespace Microsoft.Maui.Dispatching;

public interface IDispatcher
{
    bool Dispatch(Action action);
    bool DispatchDelayed(TimeSpan delay, Action action);
}

public static class DispatcherExtensions
{
    // Runs callback every interval on the loop while it returns true.
    public static void StartTimer(this IDispatcher dispatcher, TimeSpan interval, Func<bool> callback)
    {
        dispatcher.DispatchDelayed(interval, () =>
        {
            if (callback()) dispatcher.StartTimer(interval, callback);
        });
    }
}

internal sealed class LoopDispatcher : IDispatcher
{
    private readonly GLib.MainContext _context;

    public LoopDispatcher(GLib.MainContext context) => _context = context;

    public bool Dispatch(Action action)
    {
        _context.Invoke(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _context.InvokeDelayed(delay, action);
        return true;
    }
}
