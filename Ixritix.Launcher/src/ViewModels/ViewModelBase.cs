using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Ixritix.Launcher.ViewModels;

/// <summary>
/// What every model in the launcher needs: a property, and a way to say it has changed.
/// </summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Sets a field and says so, but only when the value really changed.
    /// Returns true when it did, so the caller can raise the ones that follow from it.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Uses the type's default equality, so two equal strings count as no change and raise
        // nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // The name comes from the calling property through CallerMemberName; a caller passing null
        // explicitly would raise a null name.
        Raise(name!);
        return true;
    }

    protected void Raise(params string[] names)
    {
        foreach (var name in names)
        {
            // Raised one by one, in the order given.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
