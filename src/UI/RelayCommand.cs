/*
 * Wraps a parameterless action, with an optional enabling predicate, as a WPF ICommand; command
 * parameters are ignored.
 */
using System;
using System.Windows.Input;

namespace CALVEDEX.UI;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _can;

    public RelayCommand(Action execute, Func<bool>? can = null)
    {
        _execute = execute;
        _can = can;
    }

    public bool CanExecute(object? parameter) => _can == null || _can();
    public void Execute(object? parameter) => _execute();
    /// <summary>
    /// Raised only through RaiseCanExecuteChanged; owners must call it whenever the predicate's
    /// answer changes.
    /// </summary>
    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
