/*
 * Wraps an Action as an ICommand that can always execute: the parameter is ignored, and
 * CanExecuteChanged drops its handlers because the answer never changes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Automation;
using Avalonia.Input;

namespace Garvora.Phone.Ui.SelfServe;

/// <summary>A synchronous Avalonia command for the modal windows.</summary>
internal sealed class SsCommand : System.Windows.Input.ICommand
{
    private readonly Action _run;
    public SsCommand(Action run) => _run = run;
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run();
}
