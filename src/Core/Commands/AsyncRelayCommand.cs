/*
 * Runs an async delegate as an ICommand and refuses to start it again while an earlier run is
 * still pending. Execute starts the delegate and passes its task to SafeRun, which drops any
 * exception and clears _runningTask when the run ends. CanExecute reads that same field. Every
 * change of state raises CanExecuteChanged on the context captured at construction.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SkySwitchPro_V1.Core.Commands;

public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _executeAsync;
    private readonly Func<bool>? _canExecute;
    private readonly SynchronizationContext? _syncCtx;
    private Task? _runningTask;

    public event EventHandler? CanExecuteChanged;

    public AsyncRelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
        // Captured so that the raise after ConfigureAwait(false), which may run on a pool thread,
        // can be posted back to the constructing context.
        _syncCtx = SynchronizationContext.Current;
    }

    public bool CanExecute(object? parameter)
        => (_canExecute?.Invoke() ?? true) && (_runningTask == null || _runningTask.IsCompleted);

    public void Execute(object? parameter)
    {
        // Non bloccare: fire-and-forget, ma “owned” dentro al command
        if (_runningTask != null && !_runningTask.IsCompleted) return;

        // The delegate runs synchronously up to its first await, so an exception thrown before
        // then escapes Execute and leaves _runningTask unchanged.
        var t = _executeAsync();
        _runningTask = SafeRun(t);

        RaiseCanExecuteChanged();
    }

    public void RaiseCanExecuteChanged()
    {
        var handlers = CanExecuteChanged;
        if (handlers == null) return;

        if (_syncCtx != null && !ReferenceEquals(SynchronizationContext.Current, _syncCtx))
            _syncCtx.Post(_ => handlers(this, EventArgs.Empty), null);
        else
            handlers(this, EventArgs.Empty);
    }

    private async Task SafeRun(Task t)
    {
        try { await t.ConfigureAwait(false); }
        catch { }
        finally
        {
            _runningTask = null;
            RaiseCanExecuteChanged();
        }
    }
}
