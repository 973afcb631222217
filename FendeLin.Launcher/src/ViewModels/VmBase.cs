/*
 * Base for view models: On raises PropertyChanged and, when called with no argument, uses the
 * calling member's name, so setters just call On().
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FendeLin.Launcher.ViewModels;

public abstract class VmBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void On([CallerMemberName] string? p = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
