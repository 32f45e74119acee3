/*
 * ICommand wrappers around delegates: a plain action, an async action and a typed action whose
 * parameter is converted to T. A missing predicate counts as always executable. Only the async
 * command raises CanExecuteChanged on its own, at the start and end of each run; the others raise
 * it only when RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace JalveLia.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// The command parameter is ignored by both the predicate and the action.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>异步命令：执行中自动禁用，避免重复点击。</summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<System.Threading.Tasks.Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncCommand(Func<System.Threading.Tasks.Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// Execute returns at the first await. A second click while a run is in progress fails
    /// CanExecute and returns at once. Exceptions become a toast instead of escaping the async void
    /// method.
    /// </summary>
    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter)) return;
        // The flag is set before notifying, so bound controls read CanExecute as false and
        // disable.
        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            Ui.Toast(ex.Message);
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
        => _canExecute?.Invoke(Convert(parameter)) ?? true;

    /// <summary>
    /// The parameter is converted here and in CanExecute, so an unconvertible value reaches both as
    /// default(T).
    /// </summary>
    public void Execute(object? parameter) => _execute(Convert(parameter));

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// A parameter of type T is used as is. Otherwise ChangeType to T (or the type inside a
    /// nullable T, so "3" gives 3 for int?) is tried, and null or an unconvertible value gives
    /// default(T).
    /// </summary>
    private static T Convert(object? parameter)
    {
        if (parameter is T t) return t;
        try { return (T)System.Convert.ChangeType(parameter, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T))!; }
        catch { return default!; }
    }
}
