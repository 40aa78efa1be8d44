/*
 * Runs an action on the application's dispatcher thread, directly when already there, otherwise
 * through a blocking Invoke.
 */
using System.Windows;

namespace StockTracker;

static class Utils
{
    public static void DoOnUIThread(Action action)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (dispatcher.CheckAccess())
        {
            action();
        }
        else
        {
            dispatcher.Invoke(action);
        }
    }
}
