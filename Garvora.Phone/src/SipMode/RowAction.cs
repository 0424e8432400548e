using System;

namespace Garvora.Phone.Ui.SipMode;

/// <summary>
/// Действие ряда: идентификатор, подпись кнопки и то, что она выполняет.
/// </summary>
public sealed record RowAction(string Id, string Label, Action Run);
