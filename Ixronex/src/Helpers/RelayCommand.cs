/*
 * Wraps an execute delegate and an optional enable predicate as a WPF command. Execute runs the
 * delegate without checking CanExecute first.
 */
using System;
using System.Windows.Input;

namespace Ixronex.Helpers;

/// <summary>ICommand over delegates; WPF re-queries CanExecute on its own schedule.</summary>
public class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Handlers attach to the global requery event, so this command has no way to announce a change
    /// of its own.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no predicate the command is always enabled. Otherwise the predicate decides for each
    /// parameter.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);
}
