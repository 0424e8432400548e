namespace Garvora.Phone.Ui;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

/// <summary>
/// The ringing actions. Decline has a chevron: on hold, a carrier can still pull
/// the held leg back. No context menu on Answer, which would bury the
/// accept action.
/// </summary>
internal static class IncomingActions
{
    /// <summary>
    /// Decline plus its chevron menu: hold plus decline is where a carrier's
    /// "return the held leg" lives. Answer has no menu — it would
    /// bury the accept action.
    /// </summary>
    public static Control Decline(Action decline, Action<Control>? declineMenu)
    {
        Button dec = CallButtons.Big("callEnd", Kit.Red, PhoneStrings.Decline,
            "call_decline", decline);
        // Without a menu, Decline is the bare button: no chevron and no right-click handling.
        if (declineMenu == null) return dec;
        // Either opens it: a right click on the red button, or the ⌄ below it.
        dec.PointerReleased += (_, e) =>
        {
            // Only a right-button release opens the menu. Other buttons fall through to the
            // button's own decline click. Handled keeps the right release from travelling further.
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Right) return;
            e.Handled = true;
            declineMenu(dec);
        };
        // Declared first so the lambda can capture the variable and anchor the menu on the chevron
        // itself. It is assigned before any click can fire.
        Button? chevron = null;
        chevron = Kit.TextButton("▾", null, () => declineMenu(chevron!));
        chevron.HorizontalAlignment = HorizontalAlignment.Center;
        chevron.Padding = new Thickness(10, 0, 10, 0);
        // Zero minimum height keeps the chevron a slim strip under the red disc instead of a
        // full-height button.
        chevron.MinHeight = 0;
        ToolTip.SetTip(chevron, PhoneStrings.IncDeclineCb);
        chevron.A11yName(PhoneStrings.IncDeclineCb);
        chevron.TestId(PhoneUiElements.Id(PhoneUiElement.CallDeclineCallbackAction));
        // Decline keeps its own height (a tall bar of background around a short
        // red disc reads as a mistake): the chevron sits centred under it, both
        // inside one top-aligned column.
        var stack = Top(new StackPanel { HorizontalAlignment = HorizontalAlignment.Center });
        stack.Children.Add(dec);
        stack.Children.Add(chevron);
        return stack;
    }

    /// <summary>
    /// Every cell of the row top-aligned: the action row is as tall as its
    /// tallest cell, and a label wrapping to a second line stretched the
    /// answer circle and threw it off centre against Decline.
    /// </summary>
    public static T Top<T>(T e) where T : Control
    {
        e.VerticalAlignment = VerticalAlignment.Top;
        return e;
    }

    public static Control Row(Action decline, Action answer, Action? deflect = null,
        Action<Control>? declineMenu = null)
    {
        // Two or three equal columns: Decline, then Transfer only when deflecting is possible,
        // then Answer. Answer therefore always sits at the far right.
        var grid = new UniformGrid2(deflect == null ? 2 : 3);
        grid.Add(Decline(decline, declineMenu));
        if (deflect != null)
        {
            grid.Add(Top(CallButtons.Big("transfer", Kit.Blue, PhoneStrings.Transfer,
                "call_deflect", deflect)));
        }
        grid.Add(Top(CallButtons.Big("phone", Kit.Green, PhoneStrings.Answer,
            "call_answer", answer)));
        return grid.Panel.TestId(PhoneUiElements.Id(PhoneUiElement.CallRingingActions));
    }
}

/// <summary>
/// A one-row uniform grid whose cells each get a small margin.
/// </summary>
internal sealed class UniformGrid2(int columns)
{
    public Avalonia.Controls.Primitives.UniformGrid Panel { get; } = new() { Columns = columns, Rows = 1 };

    public void Add(Control e)
    {
        // Every cell's margin is overwritten with 4 on all sides, replacing whatever margin the
        // control already had.
        e.Margin = new Thickness(4);
        Panel.Children.Add(e);
    }
}
