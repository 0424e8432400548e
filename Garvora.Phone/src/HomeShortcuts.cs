/*
 * Builds the home quick-action shortcut plan from the shell's extension, DND state and favourite
 * colleagues, and carries out a quick action when it is run. Attach hooks Publish to three change
 * events and returns the action that unhooks them. Publish condenses the current state into a
 * ShortcutPlan and hands it to Apply, which skips a plan whose text signature matches the static
 * _published. For the two DND kinds, Run starts SetDnd, which reports its outcome as a toast.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>Home quick-action shortcuts, published only when the plan changes.</summary>
public static class HomeShortcuts
{
    public const PhoneUiElement Element = PhoneUiElement.HomeShortcuts;

    /// <summary>
    /// Signature of the last plan Apply recorded. It is static, so every attached shell shares it,
    /// and it is null until the first Apply.
    /// </summary>
    static string? _published;

    public static Action Attach(PhoneShell shell)
    {
        void Changed()
        {
            Publish(shell);
        }

        shell.Data.Changed += Changed;
        shell.Host.ViewChanged += Changed;
        ColleagueOrderUi.Changed += Changed;
        // Publishing once straight away makes the plan match the state at attach time instead of
        // waiting for the first change.
        Changed();
        return () =>
        {
            shell.Data.Changed -= Changed;
            shell.Host.ViewChanged -= Changed;
            ColleagueOrderUi.Changed -= Changed;
            // After sign-out an empty plan is recorded, whose signature is "|" plus the Dial tab
            // label. While still signed in, the last plan is left in place.
            if (shell.Host.Connector.Account is null) Apply([], shell.Host);
        };
    }

    public static void Run(PhoneShell shell, QuickKind kind)
    {
        switch (kind)
        {
            case QuickKind.Dial: shell.OpenTab(PhoneTab.Dial); break;
            case QuickKind.Pa: shell.OpenTab(PhoneTab.Contacts); break;
            case QuickKind.Availability: shell.OpenTab(PhoneTab.Home); break;
            case QuickKind.DndOn:
            // Both DND kinds land on Home first. The SetDnd task is discarded because it reports
            // its own result through toasts.
            case QuickKind.DndOff: shell.OpenTab(PhoneTab.Home); _ = SetDnd(shell, kind == QuickKind.DndOn); break;
        }
    }

    static async Task SetDnd(PhoneShell shell, bool on)
    {
        // Only switching on is refused here, and only when the admin flag is explicitly false. A
        // missing extension or flag lets the request through.
        if (on && shell.Data.Extension?.PresenceAllow?.Dnd == false) { GarvoraToasts.Show(shell, PhoneStrings.AaDisabledByAdminHint); return; }
        try
        {
            var r = await shell.Data.SetDndAsync(on);
            GarvoraToasts.Show(shell, r is null ? PhoneStrings.WorkWaitingForNetwork(1)
                : r.Pending ? PhoneStrings.WaitingConfirmation : on ? PhoneStrings.DndIsOn : PhoneStrings.DndIsOff);
        }
        catch (PhoneApiException e)
        {
            // The checks run in order: offline, admin refusal, unsupported DND, then a generic
            // error carrying the code, or the status when the code is empty.
            GarvoraToasts.Show(shell, e.Offline ? PhoneStrings.NoInternet
                : PresenceButtons.IsNotAllowed(e.Code) ? PhoneStrings.AaDisabledByAdminHint
                : e.Code == "dnd_unsupported" ? PhoneStrings.DndUnavailable
                : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status));
        }
        catch (Garvora.Phone.Offline.PaOpException e)
        {
            GarvoraToasts.Show(shell, PresenceButtons.IsNotAllowed(e.Result.Code, e.Result.Detail) ? PhoneStrings.AaDisabledByAdminHint
                : PhoneText.Of(e.Result.StringKey ?? "PaReasonNeedsPbx").T());
        }
    }

    static void Publish(PhoneShell shell)
    {
        var host = shell.Host;
        PhoneMyExtension? my = shell.Data.Extension;
        var dnd = my?.DndControl;
        // The DND control's state wins when present. Otherwise the extension's plain flag is used,
        // and with no extension loaded this is null.
        bool? on = dnd is not null ? dnd.On : my?.Dnd;
        bool supported = dnd is { Supported: true };

        var dndQuick = new DndQuick(on, supported, dnd?.Pending == true, dnd?.RequestedOn,
            my?.PresenceAllow?.Dnd is not false);
        var favorites = ColleagueOrderUi.Favorites(shell).Select(d => (d.Extension, d.Name)).ToList();
        var plan = ShortcutPlan.Of(host.Connector.Account is not null, dndQuick, shell.View.Visible(PhoneUiElement.HomeFavorites), favorites,
            my?.Extension ?? host.Connector.Account?.Extension, host.Connector.Account?.LocationId);
        Apply(plan, host);
    }

    static void Apply(IReadOnlyList<ShortcutSpec> plan, PhoneHost? host = null)
    {
        // Each spec contributes Id:Kind:Name, joined by "|". The Dial tab label is appended, so a
        // change in that label also counts as a new plan.
        var sig = string.Join("|", plan.Select(s => s.Id + ":" + s.Kind + ":" + s.Name)) + "|" + PhoneStrings.TabDial;
        // Without a running Avalonia application nothing is recorded, so the same plan is handled
        // again once one exists.
        if (sig == _published || Avalonia.Application.Current is null) return;
        if (host is not null)
            host.Log.Info("shortcuts", $"ярлыков значка на Linux нет — план из {plan.Count} не публикуется");
        _published = sig;
    }

    static (string Short, string Long) Labels(ShortcutSpec s) => s.Kind switch
    {
        ShortcutSpec.Kinds.Dial => (PhoneStrings.TabDial, PhoneStrings.TabDial),
        ShortcutSpec.Kinds.DndOn => (PhoneStrings.QsDndOn, PhoneStrings.QsDndOn),
        ShortcutSpec.Kinds.DndOff => (PhoneStrings.QsDndOff, PhoneStrings.QsDndOff),
        ShortcutSpec.Kinds.Pa => (PhoneStrings.Dnd, PhoneStrings.Dnd),
        ShortcutSpec.Kinds.Directory => (PhoneStrings.QsColleagues, PhoneStrings.QsColleagues),
        _ => (s.Name ?? s.Extension ?? "…", PhoneStrings.QsCallTo(s.Name ?? s.Extension)),
    };
}
