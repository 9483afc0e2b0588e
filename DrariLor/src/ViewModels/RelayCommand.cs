/*
 * A parameter not of type T, null included, reaches the action as default(T); CanExecuteChanged
 * ignores subscribers and is never raised.
 */
using System;
using System.Windows.Input;

namespace DrariLor.ViewModels;

/// <summary>把命令参数交给 Action 执行的 ICommand，始终可执行。</summary>
public sealed class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;

    public RelayCommand(Action<T?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter is T t ? t : default);
}
