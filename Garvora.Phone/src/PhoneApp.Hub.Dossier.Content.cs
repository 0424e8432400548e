/*
 * Holds the optional callbacks for dossier actions; every member is init-only and nullable, so a
 * creator sets only the actions it supports and callers must null-check each one before invoking
 * it.
 */
using System;
using Avalonia.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// Being a record, two instances compare equal when all their delegates are equal.
/// </summary>
public sealed record DossierHandlers
{
    public Action? Close { get; init; }
    public Action? Answer { get; init; }
    public Action? Decline { get; init; }
    public Action<Control>? DeclineMenu { get; init; }
    public Action? Deflect { get; init; }
    public Action<bool>? Mute { get; init; }
    public Action? Audio { get; init; }
    public Action? End { get; init; }
    public Action? CallBack { get; init; }
    public Action? TaskCallBack { get; init; }
    public Action? NumberCard { get; init; }
    public Action? AllCalls { get; init; }
    public Action<string>? Business { get; init; }
    public Action<string>? OpenCall { get; init; }
}
