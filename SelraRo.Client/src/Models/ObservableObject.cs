using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SelraRo.Client.Models;

/// <summary>
/// Base of the bindable models: Set stores a changed value and raises PropertyChanged, returning
/// false when the value was already equal.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(propertyName);
        return true;
    }

    protected void Raise(string? propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
