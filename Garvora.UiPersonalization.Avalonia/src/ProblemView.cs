/*
 * Builds a sync-problem block from the specs that ControlContracts.Problem returns. The
 * "uip-problem" spec adds a title and reason looked up by the problem code. The "uip-problem-fix"
 * spec adds a button only when canFix accepts the problem's fix. Specs with other ids add nothing.
 */
using System;
using Avalonia.Controls;
using Garvora.UI.Controls;

namespace Garvora.UiPersonalization.Avalonia;

/// <summary>
/// Блок проблемы синхронизации: заголовок, причина и кнопка исправления,
/// если клиент умеет её выполнить. Ширину и видимость задаёт клиент.
/// </summary>
public sealed class ProblemView : ContentControl
{
    public ProblemView(PersonalizationStrings s, UiProblem problem,
        Func<ProblemFix, bool> canFix, Action<ProblemFix> onFix)
    {
        var stack = new StackPanel();

        foreach (var e in ControlContracts.Problem(s, problem))
        {
            if (e.Id == "uip-problem")
            {
                stack.Children.Add(UipTheme.Text(s.ProblemTitle[problem.Code], "Garvora.Text.Body"));
                stack.Children.Add(UipTheme.Caption(s.ProblemReason[problem.Code], top: 2));
                UipTheme.Live(this, e);
            }
            else if (e.Id == "uip-problem-fix" && canFix(problem.Fix))
            {
                // A click passes problem.Fix to onFix. A fix the client cannot run yields no
                // button at all.
                var fix = UipTheme.Button(e, false, () => onFix(problem.Fix));
                fix.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Left;
                fix.Margin = new global::Avalonia.Thickness(0, 8, 0, 0);
                stack.Children.Add(fix);
            }
        }

        Content = UipTheme.Surface(stack);
        Focusable = false;
    }
}
