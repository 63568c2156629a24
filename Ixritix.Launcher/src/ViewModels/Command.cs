using System;
using System.Windows.Input;

namespace Ixritix.Launcher.ViewModels;

/// <summary>
/// A command that runs a closure.
/// </summary>
public sealed class Command : ICommand
{
    private readonly Func<object?, bool>? canRun;
    private readonly Action<object?> run;

    public Command(Action<object?> run, Func<object?, bool>? canRun = null)
    {
        this.canRun = canRun;
        this.run = run;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no test given, the command can always run.
    /// </summary>
    public bool CanExecute(object? parameter) => canRun?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        // The test is checked again on run, so a stale button state cannot run a command that may
        // not run now.
        if (CanExecute(parameter))
        {
            run(parameter);
        }
    }

    /// <summary>
    /// Says that whether this can run has changed.
    /// </summary>
    public void Refresh() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
