/*
 * Typed ICommand wrapper: the command parameter is cast to T before it reaches the action or the
 * predicate. Without a predicate CanExecute is true, and controls re-query only after
 * RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace FendeLin.Launcher.ViewModels;

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _run;
    private readonly Func<T?, bool>? _can;

    public RelayCommand(
        Action<T> run,
        Func<T?, bool>? can = null)
    {
        _run = run;

        _can = can;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) =>
        _can?.Invoke((T?)parameter) ?? true;

    /// <summary>
    /// A parameter that is not a T makes this cast throw.
    /// </summary>
    public void Execute(object? parameter) =>
        _run((T)parameter!);

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
