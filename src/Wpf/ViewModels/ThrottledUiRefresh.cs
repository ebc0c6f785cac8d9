/*
 * Limits how often a refresh runs on a dispatcher: the first request runs it at once and starts a
 * timer, later requests only mark it pending, and each tick runs at most one.
 */
using System.Windows.Threading;

namespace Plugin.Platform.Analytics.Wpf.ViewModels;

internal sealed class ThrottledUiRefresh
{
    private readonly Dispatcher _dispatcher;
    private readonly DispatcherTimer _timer;
    private readonly Action _refresh;
    private bool _pending;

    public ThrottledUiRefresh(
        Dispatcher dispatcher,
        TimeSpan interval,
        Action refresh)
    {
        _dispatcher = dispatcher;
        _refresh = refresh;
        _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = interval
        };
        _timer.Tick += OnTick;
    }

    public void Request()
    {
        // Other threads re-post the call, so _pending and the timer change only on the dispatcher
        // thread.
        if (!_dispatcher.CheckAccess())
        {
            _dispatcher.BeginInvoke(Request);
            return;
        }

        if (_timer.IsEnabled)
        {
            _pending = true;
            return;
        }

        _refresh();
        _timer.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // A tick with nothing pending stops the timer, so the next request refreshes immediately.
        if (!_pending)
        {
            _timer.Stop();
            return;
        }

        _pending = false;
        _refresh();
    }
}
