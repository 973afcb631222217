/*
 * ICommand wrapper around a delegate: Execute ignores the parameter, CanExecute returns the
 * predicate's result or true, and bound controls re-query only after RaiseCanExecuteChanged.
 */
using System;
using System.Windows.Input;

namespace FendeLin.Launcher.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _run;
    private readonly Func<bool>? _can;

    public RelayCommand(Action run, Func<bool>? can = null)
    {
        _run = run;
        _can = can;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _can?.Invoke() ?? true;

    public void Execute(object? parameter) => _run();

    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
