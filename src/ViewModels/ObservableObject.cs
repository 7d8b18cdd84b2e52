using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace DorroRen.ViewModels;

/// <summary>
/// Base for bindable models; change events are delivered on the UI dispatcher whenever one exists.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Returns false on an equal value so callers can skip raising dependent properties.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    protected void Raise([CallerMemberName] string? name = null)
    {
        // UI handlers subscribe to these on construction — always the UI
        // thread. A mutation made from any other thread must still land on
        // the UI thread here.
        var app = Application.Current;
        // With no application or dispatcher, for example during shutdown, the event is raised on
        // the calling thread.
        if (app?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            // Queued asynchronously, so handlers run after the caller returns instead of blocking
            // it.
            dispatcher.BeginInvoke(new Action(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name))));
            return;
        }
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
