/*
 * ICommand that forwards Execute to a delegate and CanExecute to an optional predicate, treating a
 * missing predicate as always enabled.
 */
using System.Windows.Input;

namespace PelvaVio.V3.Desktop.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> execute;
    private readonly Func<object?, bool>? canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => execute(parameter);

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// CanExecuteChanged fires only through this method, so owners must call it whenever the
    /// predicate's inputs change.
    /// </summary>
    public void RaiseCanExecuteChanged() =>
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
