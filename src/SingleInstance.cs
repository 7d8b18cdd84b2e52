/*
 * Lets a running copy be brought forward by a later one: the running copy creates a named
 * auto-reset event and waits on it on a background thread, and a later copy opens that event and
 * sets it.
 */
using System.Threading;
using DorroRen.Services;

namespace DorroRen;

/// <summary>A second copy signals the running one through a named event, which then shows its window.</summary>
public static class SingleInstance
{
    private const string EventName = @"DorroRen.SingleInstance.Show";

    public static void SignalExisting()
    {
        try
        {
            // TryOpenExisting returns false when no copy has created the event yet, and then
            // nothing is signalled.
            if (EventWaitHandle.TryOpenExisting(EventName, out var handle))
                using (handle) handle.Set();
        }
        catch (Exception ex) { AppLogger.Shared.Warn("Failed to signal the running copy: " + ex.Message); }
    }

    public static void StartListener(Action onSignal)
    {
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
        new Thread(() =>
        {
            // Each wake-up runs onSignal once; a failure is logged and the loop goes back to
            // waiting.
            while (handle.WaitOne())
                try { onSignal(); } catch (Exception ex) { AppLogger.Shared.Warn("Failed to show the window: " + ex.Message); }
        }) { IsBackground = true, Name = "SingleInstance listener" }.Start();
    }
}
