using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Core.Support;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// The staff's work screen with an intercom stand: the stand's state, the translation mode on or
/// off, the conversation as it is translated, the guest code, and the end of the session. It
/// connects to the stand it is opened for (or to the stand whose code the staff types) when no
/// session runs yet. Leaving the page keeps the session; "End" closes it.
/// </summary>
public sealed class IntercomStaffPage : StackPage
{
    private readonly PhoneShell _shell;
    private readonly IntercomHub _hub;
    private readonly string? _deviceId;
    private readonly bool _byCode;
    private readonly StackPanel _body = new();
    private readonly WpfTextBox _code = new WpfTextBox { MaxLength = 12 }.TestId("icom-staff-code");
    private IntercomSession? _session;
    private bool _busy, _queued, _hooked;
    private string? _error;

    /// <summary>Opens the page for the running session, for the stand <paramref name="deviceId"/>, or to connect by a code.</summary>
    public static void Open(PhoneShell shell, string? deviceId = null, bool byCode = false)
    {
        if (shell.Host.Intercom is not { } hub) return;
        // One work screen at a time: a new open replaces the one on top.
        if (shell.Pages.Top is IntercomStaffPage open) shell.Pages.Pop(open);
        shell.Pages.Push(new IntercomStaffPage(shell, hub, deviceId, byCode));
    }

    private IntercomStaffPage(PhoneShell shell, IntercomHub hub, string? deviceId, bool byCode)
    {
        _shell = shell;
        _hub = hub;
        _deviceId = deviceId;
        _byCode = byCode;
        Title = PhoneStrings.CtrIcTitle;
        Content = Kit.Centered(_body.TestId("icom-staff"), 560);
        Render();
    }

    protected override void OnShown()
    {
        // Shown again when uncovered: subscribed and connecting once.
        if (_hooked) return;
        _hooked = true;
        _hub.Changed += Queue;
        // A stand named but not joined here yet is joined now.
        if (_hub.Session is null && _deviceId is { } device) _ = ConnectAsync(() => _hub.ConnectStandAsync(device));
        Render();
    }

    protected override void OnClosed()
    {
        _hooked = false;
        _hub.Changed -= Queue;
        Bind(null);
    }

    /// <summary>Hub and session changes come on any thread; one render per dispatcher pass.</summary>
    private void Queue()
    {
        if (_queued) return;
        _queued = true;
        WpfCompat.BeginInvoke(Dispatcher, () =>
        {
            _queued = false;
            Render();
        });
    }

    private void Bind(IntercomSession? s)
    {
        if (ReferenceEquals(s, _session)) return;
        if (_session is not null) _session.Changed -= OnView;
        _session = s;
        if (s is not null) s.Changed += OnView;
    }

    private void OnView(IntercomView v) => Queue();

    private async Task ConnectAsync(Func<Task<IcText?>> connect)
    {
        if (_busy) return;
        _busy = true;
        _error = null;
        Render();
        IcText? problem;
        try { problem = await connect(); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _shell.Host.Log.Warn("icom", "стойка не подключена", e);
            problem = new IcText("ctrUnavailable");
        }
        _busy = false;
        _error = problem is null ? null : IntercomSimpleUi.Text(problem);
        Render();
    }

    /// <summary>
    /// The stand that shows this code (<c>POST …/intercom/pair {code}</c> → <c>{deviceId}</c>), then
    /// joined as any stand.
    /// </summary>
    private async Task<IcText?> PairAsync(string code)
    {
        if (_hub.Place is not { } p) return new IcText("ctrUnavailable");
        JsonElement answer;
        try
        {
            answer = await _hub.Api.CallAsync(HttpMethod.Post,
                $"/v1/phone/places/{Uri.EscapeDataString(p.OwnerId)}/{Uri.EscapeDataString(p.LocationId)}/intercom/pair",
                new JsonObject { ["code"] = code });
        }
        catch (PhoneApiException e)
        {
            return new IcText(e.Offline ? "ctrIcNoServer" : e.Status == 404 ? "icStaffCodeWrong" : "ctrUnavailable");
        }
        return answer.ValueKind == JsonValueKind.Object && answer.TryGetProperty("deviceId", out var d) && d.GetString() is { Length: > 0 } device
            ? await _hub.ConnectStandAsync(device)
            : new IcText("ctrUnavailable");
    }

    private void Render()
    {
        var s = _hub.Session is { Role: IcomRole.Source } session ? session : null;
        Bind(s);
        _body.Children.Clear();
        if (s is null)
        {
            RenderConnect();
            return;
        }
        var v = s.View;
        _body.Children.Add(Kit.Text(v.DeviceLabel is { Length: > 0 } label ? label : PhoneStrings.CtrIcPointTitle, "Garvora.Text.Title")
            .TestId("icom-staff-device"));
        if (v.Pair != IntercomPairState.Paired)
            _body.Children.Add(Kit.Caption(IntercomUi.PairText(v.Pair, v.DeviceLabel), 4).TestId("icom-staff-pair"));
        if (IntercomUi.ReasonText(v.Reason) is { } why)
            _body.Children.Add(Kit.Caption(why, 4).TestId("icom-staff-reason"));
        if (v.Error is { } error)
        {
            var failed = Kit.Text(IntercomUi.ReasonText(error) ?? PhoneStrings.CtrIcNoServer, "Garvora.Text.Body", 8).TestId("icom-staff-error");
            failed.Foreground = Kit.Red;
            _body.Children.Add(failed);
            _body.Children.Add(Kit.TextButton(PhoneStrings.Retry, "icom-staff-retry", s.RetryStart));
        }
        _body.Children.Add(Kit.SwitchRow(PhoneStrings.CtrIcBarOn(v.DeviceLabel is { Length: > 0 } d ? d : PhoneStrings.CtrIcPointTitle),
            v.AutoOff ? PhoneStrings.CtrIcAutoOff(15) : PhoneStrings.CtrIcDisclosure, v.Mode, "icom-staff-mode", on => _ = s.SetModeAsync(on)));
        if (v.PeerLang is not null)
            _body.Children.Add(Kit.Caption(IntercomUi.PeerLangText(v), 8).TestId("icom-staff-peer-lang"));
        if (v.Talk == IntercomTalkState.Talking)
            _body.Children.Add(Kit.Caption(PhoneStrings.CtrIcPeerTalking, 4).TestId("icom-staff-talking"));
        _body.Children.Add(IntercomUi.Feed(v.Feed, false, "icom-staff-feed"));
        if (_hub.Overview?.Policy.Guest is { } guest)
            _body.Children.Add(IntercomUi.GuestQrButton(_shell, guest, _hub.Entry.Owner, true, false));
        var end = Kit.Button(PhoneStrings.CtrIcGuestEnd, false, "icom-staff-end", () =>
        {
            _hub.EndSession();
            Stack?.Pop(this);
        });
        end.Margin = new(0, 16, 0, 0);
        end.HorizontalAlignment = HorizontalAlignment.Left;
        _body.Children.Add(end);
    }

    /// <summary>No session yet: connecting to the named stand, or the code of the stand to connect to.</summary>
    private void RenderConnect()
    {
        if (_busy || _deviceId is not null && _error is null)
            _body.Children.Add(Kit.Text(PhoneStrings.CtrIcConnecting, "Garvora.Text.Body").TestId("icom-staff-connecting"));
        else if (_byCode)
        {
            if (_code.Parent is Panel old) old.Children.Remove(_code);
            _body.Children.Add(Kit.Caption(PhoneStrings.IcStaffCodeHint));
            _body.Children.Add(_code);
            var connect = Kit.Button(PhoneStrings.CtrIsConnectByCode, true, "icom-staff-code-connect", () =>
            {
                if ((_code.Text ?? "").Trim() is { Length: > 0 } code) _ = ConnectAsync(() => PairAsync(code));
            });
            connect.Margin = new(0, 8, 0, 0);
            _body.Children.Add(connect);
        }
        else if (_deviceId is { } device)
            _body.Children.Add(Kit.TextButton(PhoneStrings.Retry, "icom-staff-retry", () => _ = ConnectAsync(() => _hub.ConnectStandAsync(device))));
        else
            _body.Children.Add(Kit.Text(PhoneStrings.CtrIcNoSession, "Garvora.Text.Body").TestId("icom-staff-none"));
        if (_error is { } err)
        {
            var t = Kit.Text(err, "Garvora.Text.Body", 8).TestId("icom-staff-error");
            t.Foreground = Kit.Red;
            _body.Children.Add(t);
        }
    }
}
