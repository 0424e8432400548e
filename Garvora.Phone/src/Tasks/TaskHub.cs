using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Strings;
using Garvora.Phone.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Tasks;

/// <summary>
/// The callback tasks of a shell's place: the list (<see cref="Service"/>), the offers the cloud
/// makes to this user (coach frames <c>task.*</c> and <c>callback.task</c> pushes), held while the
/// user is on a call, their toasts and notes, and the task actions.
/// </summary>
public sealed class TaskHub
{
    private static readonly ConditionalWeakTable<PhoneShell, TaskHub> All = new();

    /// <summary>A list read this recently is not read again unless forced.</summary>
    private const long FreshMs = 30_000;

    private readonly List<HeldOffer> _offers = [];
    private readonly HashSet<string> _preparing = new(StringComparer.Ordinal);
    private readonly TaskToast _toast;
    private bool _busy;

    private TaskHub(PhoneShell shell)
    {
        Shell = shell;
        var host = shell.Host;
        Service = new CallbackTaskService(host.Api, new TaskOutbox(Path.Combine(host.Layout.Root, "task-outbox.json"), host.Api, host.Log),
            () => host.Connector.Account, () => host.Sub);
        _toast = new TaskToast(host.Log);
        Service.Changed += _ => Dispatcher.UIThread.Post(OnList);
        Service.Outbox.Changed += () => Dispatcher.UIThread.Post(Raise);
        if (host.Engine is { } engine) engine.Changed += OnEngine;
        _ = RefreshAsync(true);
        if (Me is { } me) _ = FlushAsync(me);
    }

    /// <summary>The hub of the shell made last; null before any.</summary>
    public static TaskHub? Current { get; private set; }

    public static TaskHub Of(PhoneShell shell) => All.GetValue(shell, s => Current = new TaskHub(s));

    public PhoneShell Shell { get; }

    public CallbackTaskService Service { get; }

    public TaskTexts Texts { get; } = new();

    /// <summary>The signed-in person.</summary>
    public string? Me => Shell.Host.Sub;

    /// <summary>Offers, the list or the outbox changed; raised on the UI thread.</summary>
    public event Action? Changed;

    /// <summary>On a call: offers wait (<see cref="Held"/>) instead of popping up.</summary>
    public bool Busy => Shell.Host.Engine?.HasActiveCalls == true;

    public int Held => Rows.Count;

    /// <summary>The open offers with their tasks (null until the task is read), oldest first.</summary>
    public IReadOnlyList<(HeldOffer, PhoneCallback?)> Rows =>
        [.. _offers.Select(o => (o, Service.Item(o.TaskId))).Where(r => r.Item2 is null || r.Item2.Status == "new" && r.Item2.Assignee is null)];

    /// <summary>The user's own tasks the assistant is preparing, or could not prepare.</summary>
    public IReadOnlyList<PhoneCallback> PreparingMine =>
        [.. Service.List.Items.Where(c => c.Status == "new" && Mine(c) && (CallbackTaskRules.Preparing(c) || CallbackTaskRules.NeedsManual(c)))];

    /// <summary>The shell left the window: calls no longer pop its offers up, and its offers and their toasts go.</summary>
    public void Leave()
    {
        if (Shell.Host.Engine is { } engine) engine.Changed -= OnEngine;
        if (Current == this) Current = null;
        _offers.Clear();
        _toast.Clear();
    }

    /// <summary>Reads the list, unless it was read in the last 30 s and <paramref name="force"/> is false.</summary>
    public async Task RefreshAsync(bool force)
    {
        if (!force && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Service.List.AtMs < FreshMs) return;
        try { await Service.RefreshAsync(); }
        catch (PhoneApiException e) { Shell.Host.Log.Info("tasks", $"задачи: {e.Status} {e.Code}"); }
    }

    public Task ClaimAsync(PhoneCallback c) => ActAsync(c, "claim");

    public Task SnoozeAsync(PhoneCallback c) => ActAsync(c, "snooze");

    public Task ReleaseAsync(PhoneCallback c) => ActAsync(c, "release");

    public Task CancelAsync(PhoneCallback c) => ActAsync(c, "cancel");

    /// <summary>Takes the task when nobody holds it, then calls the number.</summary>
    public async Task DialAsync(PhoneCallback c)
    {
        if (c.Assignee is null && !await ActAsync(c, "claim")) return;
        Shell.Dial(c.Phone, c.Name, "task");
    }

    /// <summary>A task frame of the coach line: <c>task.offer</c> {id, waiting}, <c>task.closed</c> {id}; any other reads the list again.</summary>
    public void OnFrame(JsonElement raw)
    {
        string? Str(string n) => raw.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var waiting = raw.TryGetProperty("waiting", out var w) && w.ValueKind == JsonValueKind.True;
        Dispatcher.UIThread.Post(() => OnSignal(Str("type")?.Split('.').LastOrDefault(), Str("id"), waiting));
    }

    /// <summary>A <c>callback.task</c> push: <c>task</c> (the id), <c>event</c> (offer, closed…), <c>waiting</c> ("1").</summary>
    public void OnPush(IReadOnlyDictionary<string, string> data) =>
        Dispatcher.UIThread.Post(() => OnSignal(data.GetValueOrDefault("event"), data.GetValueOrDefault("task"), data.GetValueOrDefault("waiting") is "1" or "true"));

    /// <summary>A click on a task toast: take, call, not now, edit (the note), or the toast itself.</summary>
    public async Task OnActivationAsync(TaskToastActions.Click click)
    {
        try { await Service.EnsureAsync(click.TaskId); }
        catch (PhoneApiException e) { Shell.Host.Log.Info("tasks", $"задача {click.TaskId}: {e.Status} {e.Code}"); }
        var c = Service.Item(click.TaskId);
        switch (click.Action)
        {
            case "take" when c is not null: await ClaimAsync(c); break;
            case "call" when c is not null: await DialAsync(c); break;
            case "later" when c is not null: await SnoozeAsync(c); break;
            case "edit":
            case "open" when click.Note:
                TaskEditDialog.Open(this, click.TaskId);
                break;
            default:
                Shell.OpenTab(PhoneTab.Home);
                break;
        }
    }

    private bool Mine(PhoneCallback c) => Me is { } me && (c.CreatedBy == me || c.Assignee == me);

    private void OnSignal(string? kind, string? id, bool waiting)
    {
        if (id is { Length: > 0 })
        {
            if (kind == "offer" && _offers.All(o => o.TaskId != id))
            {
                _offers.Add(new HeldOffer(id, waiting, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                _ = OfferAsync(id);
            }
            else if (kind != "offer") Drop(id);
        }
        _ = RefreshAsync(true);
        Raise();
    }

    /// <summary>Reads the offered task and pops its toast, unless the user is on a call.</summary>
    private async Task OfferAsync(string id)
    {
        try { await Service.EnsureAsync(id); }
        catch (PhoneApiException e) { Shell.Host.Log.Info("tasks", $"задача {id}: {e.Status} {e.Code}"); }
        if (!Busy && _offers.Any(o => o.TaskId == id)) _toast.Offer(id, Service.Item(id), Texts, false);
        Raise();
    }

    private void Drop(string id)
    {
        _offers.RemoveAll(o => o.TaskId == id);
        _toast.Remove(id);
    }

    private async Task<bool> ActAsync(PhoneCallback c, string action)
    {
        var result = await Service.ActAsync(c, action);
        var text = result switch
        {
            CallbackCaseResult.Rejected r => PhoneStrings.TaskFailed(r.Code),
            CallbackCaseResult.Closed => PhoneStrings.TaskClosed,
            CallbackCaseResult.RetryLater => PhoneStrings.NoInternet,
            _ => null,
        };
        Dispatcher.UIThread.Post(() =>
        {
            if (result is not CallbackCaseResult.RetryLater) Drop(c.Id);
            if (text is not null) GarvoraToasts.Show(Shell, text);
            Raise();
        });
        return result is CallbackCaseResult.Ok;
    }

    /// <summary>
    /// The list changed: offers of closed or taken tasks go, a finished preparation of the user's own
    /// task gets a note, and the home data's callbacks (which hold the tasks) are read again.
    /// </summary>
    private void OnList()
    {
        _ = Garvora.Phone.Home.HomeData.For(Shell).RefreshAsync();
        foreach (var o in Rows.Where(r => r.Item2 is null && Service.List.AtMs > r.Item1.OfferedAtMs).ToList()) Drop(o.Item1.TaskId);
        var open = Rows.Select(r => r.Item1.TaskId).ToHashSet(StringComparer.Ordinal);
        foreach (var o in _offers.Where(o => !open.Contains(o.TaskId)).ToList()) Drop(o.TaskId);
        _toast.Keep(open);
        foreach (var c in Service.List.Items.Where(Mine))
        {
            if (CallbackTaskRules.Preparing(c)) _preparing.Add(c.Id);
            else if (_preparing.Remove(c.Id))
                _toast.Note(c, Texts.Title(c), CallbackTaskRules.NeedsManual(c) ? PhoneStrings.TaskNeedsManual : Texts.Details(c) ?? TaskTexts.Who(c));
        }
        Raise();
    }

    /// <summary>A call ended: the offers held meanwhile pop up, quietly.</summary>
    private void OnEngine()
    {
        var busy = Busy;
        if (busy == _busy) return;
        _busy = busy;
        if (!busy)
            foreach (var (o, c) in Rows) _toast.Offer(o.TaskId, c, Texts, true);
        Raise();
    }

    private async Task FlushAsync(string me)
    {
        try { await Service.Outbox.FlushAsync(me); }
        catch (PhoneApiException e) { Shell.Host.Log.Info("tasks", $"очередь задач: {e.Status} {e.Code}"); }
    }

    private void Raise() => Changed?.Invoke();
}
