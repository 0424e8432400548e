/*
 * Builds a server-problem block from the specs of ControlContracts.ServerProblem. The
 * "uip-server-problem" spec shows its label, or an empty string for a null label. Every other spec
 * becomes a left-aligned button that hands plan.Action to onAction.
 */
using System;
using Avalonia.Controls;
using Garvora.UI.Controls;

namespace Garvora.UiPersonalization.Avalonia;

/// <summary>
/// Проблема, пришедшая от сервера: текст сообщения и кнопка действия из плана.
/// Структура повторяет <see cref="ProblemView"/>. Ширину и видимость задаёт клиент.
/// </summary>
public sealed class ServerProblemView : ContentControl
{
    public ServerProblemView(FormStrings s, NativeProblemPlan plan, string message, Action<NativeProblemAction> onAction)
    {
        var stack = new StackPanel();

        foreach (var e in ControlContracts.ServerProblem(s, plan, message))
        {
            if (e.Id == "uip-server-problem")
            {
                stack.Children.Add(UipTheme.Text(e.Label ?? "", "Garvora.Text.Body"));
                UipTheme.Live(this, e);
            }
            else
            {
                // Unlike ProblemView there is no capability check, so each non-message spec yields
                // a button, and all of them report the same plan.Action.
                var b = UipTheme.Button(e, false, () => onAction(plan.Action));
                b.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                b.Margin = new global::Avalonia.Thickness(0, 8, 0, 0);
                stack.Children.Add(b);
            }
        }

        Content = UipTheme.Surface(stack);
        Focusable = false;
    }
}
