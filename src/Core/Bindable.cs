/*
 * Base for bindable objects: Notify raises PropertyChanged named after its caller, and NotifyAll
 * passes null, which bindings treat as every property changed.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace ObdeTec.Core;

public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    protected void Notify([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    protected void NotifyAll() =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
}
