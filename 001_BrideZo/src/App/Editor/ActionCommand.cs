/*
 * Wraps a delegate and an optional predicate as an ICommand so WPF buttons can bind to plain
 * actions, with re-query handled by WPF's global CommandManager.
 */
using System.Windows.Input;

namespace BrideZo.App.Editor;

/// <summary>A minimal <see cref="ICommand"/> over a delegate — gives the WPF panels (annotation content,
/// toolbar) a command to bind their buttons to.</summary>
internal sealed class ActionCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public ActionCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        // Handlers hook WPF's global re-query signal, so CanExecute is asked again after input
        // events rather than when this command chooses.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// The parameter is ignored, and with no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();
}
