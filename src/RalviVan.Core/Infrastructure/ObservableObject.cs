/*
 * Base class for bindable objects: raises PropertyChanged when a property really changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RalviVan.Core.Infrastructure;

/// <summary>
/// Gives bindable subclasses SetProperty, which stores a new value and raises PropertyChanged with
/// the caller's member name. It returns false and raises nothing when the default equality comparer
/// finds the value unchanged.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
