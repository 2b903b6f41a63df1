/*
 * Base for bindable types: Set stores a new value and raises PropertyChanged with the caller's
 * member name only when the value changes.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BrideZo.Core;

/// <summary>
/// INotifyPropertyChanged 의 기본 구현.
/// </summary>
public abstract class ObservableObject : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null) {
        // An equal value raises nothing and returns false, so callers can skip follow-up updates.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
