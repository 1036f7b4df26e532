/*
 * Runs a synchronous delegate as an ICommand. CanExecute defers to the optional predicate and
 * returns true when there is none. The owner must call RaiseCanExecuteChanged whenever the
 * predicate's inputs change.
 */
using System;
using System.Threading;
using System.Windows.Input;

namespace SkySwitchPro_V1.Core.Commands;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;
    private readonly SynchronizationContext? _syncCtx;

    public event EventHandler? CanExecuteChanged;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
        _syncCtx = SynchronizationContext.Current;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged()
    {
        var handlers = CanExecuteChanged;
        if (handlers == null) return;

        // A call from a thread with a different context is posted to the captured one; otherwise
        // the handlers run inline on the caller.
        if (_syncCtx != null && !ReferenceEquals(SynchronizationContext.Current, _syncCtx))
            _syncCtx.Post(_ => handlers(this, EventArgs.Empty), null);
        else
            handlers(this, EventArgs.Empty);
    }
}
