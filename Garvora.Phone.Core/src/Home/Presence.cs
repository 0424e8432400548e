using System.Globalization;
using Garvora.Phone.Calls;

namespace Garvora.Phone.Home;

/// <summary>The three availability buttons.</summary>
public enum PresenceButton { OnSite, Dnd, AutoAnswer }

/// <summary>The glyph of a button.</summary>
public enum PresenceIcon { Unknown, Available, Away, Paused, Moon, MoonOff, MoonProhibited, Call, Wordmark, PartialCall, Clock, Error, Dialpad }

/// <summary>How a button is framed: plain, chosen, or calling for attention.</summary>
public enum PresenceTone { Neutral, Selected, Warning }

/// <summary>What pressing a button does: switch it, or lead somewhere that explains.</summary>
public enum PresenceInteraction { Toggle, Navigate }

/// <summary>Where the row stands: facts known, a change being sent, a change waiting for the PBX, or a change that failed.</summary>
public enum PresencePhase { Known, Changing, Unconfirmed, Failed }

/// <summary>What a footer action does.</summary>
public enum PresenceFooterDoes { Check, Giveup, Discard, Apply, Retry, Sound }

public enum PresenceFooterTone { Normal, Warning, Danger }

/// <summary>How a press is handled: ignored, by reloading unknown state, by explaining why it cannot change, by changing, or by a PBX service call.</summary>
public enum PresencePlanKind { None, Reload, NeedsService, Change, ServiceCall }

/// <summary>A text by table key (<c>PhoneStrings.Table</c>, lower-camel) with its named values.</summary>
public sealed record PresenceText(string Key, IReadOnlyDictionary<string, string>? Vars = null);

/// <summary>The row's caption, marked when the facts are old.</summary>
public sealed record PresenceHeading(string Key, IReadOnlyDictionary<string, string>? Vars, bool Stale);

/// <summary>The accessible state of a button: a template key and its values.</summary>
public sealed record PresenceA11y(string TemplateKey, IReadOnlyDictionary<string, string>? Vars = null);

/// <summary>One button as drawn: its texts (keys), whether it is checked (null: not a toggle), tone, icon, progress and accessible state.</summary>
public sealed record PresentationButton(
    PresenceButton Button,
    string Id,
    string TitleKey,
    string? StateKey,
    bool StateUnknown,
    string? ActionKey,
    bool Arrow,
    bool? Checked,
    PresenceInteraction Interaction,
    PresenceTone Tone,
    PresenceIcon Icon,
    bool Progress,
    PresenceA11y A11y,
    string? ExplainKey);

public sealed record PresenceFooterAction(string Key, PresenceFooterDoes Does);

/// <summary>The footer: one line per state cause, the actions, and the tone of the lines.</summary>
public sealed record PresenceFooter(IReadOnlyList<PresenceText> Lines, IReadOnlyList<PresenceFooterAction> Actions, PresenceFooterTone Tone);

/// <summary>The whole row as drawn.</summary>
public sealed record PresencePresentationView(PresenceHeading Heading, IReadOnlyList<PresentationButton> Buttons, PresenceFooter Footer, PresencePhase Phase);

/// <summary>How a press will be handled, with the explanation key for <see cref="PresencePlanKind.NeedsService"/>.</summary>
public sealed record PresencePlan(PresencePlanKind Kind, string Key = "");

/// <summary>A change the row is making: which button, to what, how far it got, the refusal code, and the time it was asked.</summary>
public sealed record PresenceOp(PresenceButton Button, bool Target, PresencePhase Phase, string? Code, string Time);

/// <summary>
/// The facts the row is drawn from: the self-pause and DND (null: not known), what the PBX and the
/// administrator allow, whether DND goes by a service code (and its codes), auto-answer, when the
/// facts were read and whether they are old, and the row's own change in progress.
/// </summary>
public sealed record PresenceRowInput(
    bool? Paused,
    bool PauseAllowed,
    bool? Dnd,
    bool DndSupported,
    bool DndAllowed,
    bool AutoAnswer,
    long? UpdatedAtMs,
    bool Stale,
    PresenceOp? Op = null,
    string? DndServiceOn = null,
    string? DndServiceOff = null)
{
    /// <summary>DND is switched by dialling a PBX service code.</summary>
    public bool DndViaService => DndServiceOn is not null && DndServiceOff is not null;

    /// <summary>The state a button shows now; null when not known.</summary>
    public bool? StateOf(PresenceButton b) => b switch
    {
        PresenceButton.OnSite => Paused is { } p ? !p : null,
        PresenceButton.Dnd => Dnd,
        _ => AutoAnswer,
    };
}

/// <summary>Projects the row from its facts and plans a press.</summary>
public static class PresencePresentation
{
    public static PresencePresentationView Project(PresenceRowInput input)
    {
        var op = input.Op;
        var heading = op is { Phase: PresencePhase.Changing } ? new PresenceHeading("aaStatusChanging", null, input.Stale)
            : input.UpdatedAtMs is { } at
                ? new PresenceHeading("workUpdatedAt", new Dictionary<string, string>
                    { ["time"] = DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("t", CultureInfo.CurrentCulture) }, input.Stale)
                : new PresenceHeading("statusNotKnownYet", null, input.Stale);
        var buttons = new[] { OnSite(input), Dnd(input), Auto(input) };
        return new PresencePresentationView(heading, buttons, Footer(input), op?.Phase ?? PresencePhase.Known);
    }

    public static PresencePlan PlanPress(PresenceRowInput input, PresenceButton button)
    {
        if (input.Op is { Phase: PresencePhase.Changing }) return new(PresencePlanKind.None);
        return button switch
        {
            PresenceButton.OnSite when input.Paused is null => new(PresencePlanKind.Reload),
            PresenceButton.OnSite when !input.PauseAllowed => new(PresencePlanKind.NeedsService, "aaDisabledByAdminHint"),
            PresenceButton.Dnd when input.Dnd is null => new(PresencePlanKind.Reload),
            PresenceButton.Dnd when !input.DndAllowed => new(PresencePlanKind.NeedsService, "aaDisabledByAdminHint"),
            PresenceButton.Dnd when !input.DndSupported => new(PresencePlanKind.NeedsService, "dndUnavailable"),
            PresenceButton.Dnd when input.DndViaService => new(PresencePlanKind.ServiceCall),
            _ => new(PresencePlanKind.Change),
        };
    }

    private static bool Busy(PresenceRowInput i, PresenceButton b) => i.Op is { Phase: PresencePhase.Changing } op && op.Button == b;

    private static PresentationButton OnSite(PresenceRowInput i)
    {
        var paused = i.Paused;
        var state = paused switch { null => null, true => "presenceAway", false => "presenceAvailable" };
        return new PresentationButton(PresenceButton.OnSite, "home.onSite", "aaStatusPresence", state, paused is null,
            paused switch { null => null, true => "comeBack", false => "stepAway" }, paused is not null,
            paused is null ? null : !paused, i.PauseAllowed ? PresenceInteraction.Toggle : PresenceInteraction.Navigate,
            paused == true ? PresenceTone.Warning : PresenceTone.Neutral,
            paused switch { null => PresenceIcon.Unknown, true => PresenceIcon.Away, false => PresenceIcon.Available },
            Busy(i, PresenceButton.OnSite), new PresenceA11y(state ?? "statusNotKnownYet"),
            i.PauseAllowed ? null : "aaDisabledByAdminHint");
    }

    private static PresentationButton Dnd(PresenceRowInput i)
    {
        var on = i.Dnd;
        var usable = i.DndSupported && i.DndAllowed;
        var state = on switch { null => null, true => "dndIsOn", false => "dndIsOff" };
        var icon = !i.DndAllowed ? PresenceIcon.MoonProhibited : !i.DndSupported ? PresenceIcon.MoonOff
            : on is null ? PresenceIcon.Unknown : i.DndViaService ? PresenceIcon.Dialpad : on == true ? PresenceIcon.Moon : PresenceIcon.MoonOff;
        return new PresentationButton(PresenceButton.Dnd, "home.dnd", "aaBtnDnd", state, on is null && usable,
            usable && on is not null ? on == true ? "turnOff" : "turnOn" : null, usable && on is not null,
            usable ? on : null, usable ? PresenceInteraction.Toggle : PresenceInteraction.Navigate,
            on == true ? PresenceTone.Selected : PresenceTone.Neutral, icon, Busy(i, PresenceButton.Dnd),
            new PresenceA11y(state ?? "statusNotKnownYet"),
            !i.DndAllowed ? "aaDisabledByAdminHint" : !i.DndSupported ? "dndUnavailable" : null);
    }

    private static PresentationButton Auto(PresenceRowInput i)
    {
        // Auto-answer does not answer while the user is away or in DND: the icon says it is only partly on.
        var partly = i.AutoAnswer && (i.Paused == true || i.Dnd == true);
        var state = i.AutoAnswer ? "aaOnBadge" : "aaModeOff";
        return new PresentationButton(PresenceButton.AutoAnswer, "home.autoAnswer", "aaBtnAuto", state, false,
            i.AutoAnswer ? "turnOff" : "turnOn", true, i.AutoAnswer, PresenceInteraction.Toggle,
            i.AutoAnswer ? PresenceTone.Selected : PresenceTone.Neutral,
            partly ? PresenceIcon.PartialCall : i.AutoAnswer ? PresenceIcon.Call : PresenceIcon.Wordmark,
            Busy(i, PresenceButton.AutoAnswer), new PresenceA11y(state), partly ? "aaAbsentText" : null);
    }

    private static PresenceFooter Footer(PresenceRowInput i) => i.Op switch
    {
        { Phase: PresencePhase.Changing } => new([new("aaStatusChanging")], [], PresenceFooterTone.Normal),
        { Phase: PresencePhase.Unconfirmed } => new([new("waitingConfirmation")],
            [new("checkConnection", PresenceFooterDoes.Check), new("aaStatusCancel", PresenceFooterDoes.Giveup)], PresenceFooterTone.Warning),
        { Phase: PresencePhase.Failed } op => new(
            op.Code is { Length: > 0 } code ? [new("notSent"), new("appErrGeneric", new Dictionary<string, string> { ["code"] = code })] : [new("notSent")],
            [new("retry", PresenceFooterDoes.Retry), new("aaStatusCancel", PresenceFooterDoes.Discard)], PresenceFooterTone.Danger),
        _ when i.Stale && i.UpdatedAtMs is not null => new([new("workCachedCopy", new Dictionary<string, string>
            { ["time"] = DateTimeOffset.FromUnixTimeMilliseconds(i.UpdatedAtMs.Value).ToLocalTime().ToString("t", CultureInfo.CurrentCulture) })],
            [new("checkConnection", PresenceFooterDoes.Check)], PresenceFooterTone.Warning),
        _ => new(i.AutoAnswer && (i.Paused == true || i.Dnd == true) ? [new("aaAbsentTitle")] : [],
            [new("aaStatusSound", PresenceFooterDoes.Sound)], PresenceFooterTone.Normal),
    };
}

/// <summary>
/// The row's change runner. A press sends the change through <c>write</c> (or, for DND by service
/// code, dials the code after the user agrees); a failure stays on the row for retry or discard,
/// and a service call waits until <see cref="CheckAsync"/> reloads the facts.
/// </summary>
/// <param name="write">switches a button's state on the server or in the settings</param>
/// <param name="reload">reads the facts again</param>
/// <param name="dial">dials a service code</param>
public sealed class PresenceRow(Func<PresenceButton, bool, Task> write, Func<Task> reload, Action<string> dial)
{
    /// <summary>The change in progress, waiting, or failed; null when none.</summary>
    public PresenceOp? Op { get; private set; }

    public event Action? Changed;

    public async Task PressAsync(PresenceRowInput input, PresenceButton button, Func<Task<bool>> confirmService, string time)
    {
        var plan = PresencePresentation.PlanPress(input, button);
        var target = !(input.StateOf(button) ?? false);
        if (plan.Kind == PresencePlanKind.ServiceCall)
        {
            if (!await confirmService()) return;
            Set(new PresenceOp(button, target, PresencePhase.Unconfirmed, null, time));
            dial(target ? input.DndServiceOn! : input.DndServiceOff!);
            return;
        }
        if (plan.Kind == PresencePlanKind.Change) await RunAsync(new PresenceOp(button, target, PresencePhase.Changing, null, time));
    }

    /// <summary>Reads the facts again; a change waiting for the PBX is then settled by what they say.</summary>
    public async Task CheckAsync()
    {
        await reload();
        if (Op is { Phase: PresencePhase.Unconfirmed }) Set(null);
    }

    /// <summary>Gives up the waiting or failed change.</summary>
    public void Cancel() => Set(null);

    /// <summary>Sends the kept change once more (an old one the user agreed to apply).</summary>
    public Task ApplyAsync() => Op is { } op ? RunAsync(op with { Phase = PresencePhase.Changing, Code = null }) : reload();

    /// <summary>Retries the failed change, from the facts as they are now.</summary>
    public Task RetryAsync(PresenceRowInput input) =>
        Op is { Phase: PresencePhase.Failed } op ? RunAsync(op with { Phase = PresencePhase.Changing, Code = null }) : Task.CompletedTask;

    private async Task RunAsync(PresenceOp op)
    {
        Set(op);
        try
        {
            await write(op.Button, op.Target);
            Set(null);
        }
        catch (Exception e) when (e is Api.PhoneApiException or Offline.PaOpException)
        {
            Set(op with { Phase = PresencePhase.Failed, Code = e is Api.PhoneApiException api ? api.Code : ((Offline.PaOpException)e).Result.Code });
            throw;
        }
    }

    private void Set(PresenceOp? op)
    {
        Op = op;
        Changed?.Invoke();
    }
}

/// <summary>Auto-answer as it acts with the user's availability.</summary>
public static class PresenceButtons
{
    /// <summary>Auto-answer in effect: off while the user has stepped away or is in DND.</summary>
    public static AutoAnswerSettings Effective(AutoAnswerSettings settings, PresenceRowInput? presence) =>
        presence is { Paused: true } or { Dnd: true } ? settings with { Mode = AutoAnswerMode.Off } : settings;

    /// <summary>A refusal that means the administrator does not allow the change.</summary>
    public static bool IsNotAllowed(string? code, string? detail = null) =>
        code is "not_allowed" or "forbidden" or "presence_not_allowed" or "dnd_not_allowed"
        || detail is "admin" or "policy";
}
