/*
 * Shows the in-call screen for the active calls. Render picks one main call and shows its name,
 * state, controls and hangup button, then lists the other calls with answer, resume and end
 * actions. It rebuilds only when a signature of call fields and the keypad and transfer flags
 * changes; between rebuilds, Tick updates only the timer text. The keypad and transfer toggles
 * flip their flags, clear the signature and render again from the engine's active calls. Each
 * button calls the engine that was read from the host when the layout was built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Automation;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Settings;
using Garvora.Voip;
using Garvora.Phone.Ui.P2p;
using Garvora.UI.Controls;


namespace Garvora.Phone.Ui.SipMode;

public sealed class SipCallPanel : UserControl
{
    private readonly PhoneHost _host;
    private readonly Action _minimize;
    private readonly StackPanel _body = new() { Margin = new Thickness(20, 16, 20, 16) };
    private readonly TextBlock _timer = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// The call chosen by the last Render. Tick reads it, and Active falls back to it when the host
    /// has no engine.
    /// </summary>
    private PhoneCallView? _main;
    /// <summary>
    /// At most one of these is true, because each toggle clears the other.
    /// </summary>
    private bool _pad, _transfer;
    /// <summary>
    /// Signature of the last built layout. An empty value makes the next Render rebuild.
    /// </summary>
    private string _layout = "";

    public Action? OpenAddDevice { get; set; }

    public SipCallPanel(PhoneHost host, Action minimize)
    {
        _host = host;
        _minimize = minimize;
        Content = new ScrollViewer
        {
            Content = _body,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        this.TestId("sip_call");
    }

    /// <summary>
    /// Changes only the timer text, and only while the main call is talking and has a connect time.
    /// </summary>
    public void Tick()
    {
        if (_main?.ConnectedAt is { } t && _main.IsTalking)
            _timer.Text = Kit.Duration(DateTimeOffset.UtcNow - t);
    }

    public void Render(IReadOnlyList<PhoneCallView> active)
    {
        // Picks the first call that is talking and not held by us, then the first ringing call,
        // then the first call in the list. The list must hold at least one call, because the last
        // fallback indexes it.
        var main = active.FirstOrDefault(c => c.IsTalking && !c.HeldLocal)
                   ?? active.FirstOrDefault(c => c.IsRinging)
                   ?? active[0];
        // Covers every call, not just the main one, so a change to any listed call rebuilds the
        // screen.
        var signature = string.Join("|", active.Select(c => $"{c.Id}:{c.State}:{c.Muted}:{c.HeldLocal}:{c.Answering}:{c.PeerPath}:{c.MediaReconnecting}")) + $"#{_pad}{_transfer}";
        // Set before the signature check so that Tick and Active follow the newest main call even
        // when nothing is rebuilt.
        _main = main;
        if (signature == _layout) return;
        _layout = signature;

        _body.Children.Clear();
        _body.Children.Add(new TextBlock
        {
            Text = main.Name ?? main.Number,
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }.TestId("sip_call_name"));
        // The number gets its own caption only when a name took the headline. Otherwise the
        // headline already shows the number, or there is no number to show.
        if (main.Name != null && main.Number.Length > 0)
            _body.Children.Add(Center(Kit.Caption(main.Number)));
        if (main.Place is { } place)
            _body.Children.Add(Center(Kit.Caption(PhoneStrings.SaDialFromLine(place), 4)).TestId("sip_call_line"));
        _body.Children.Add(Center(Kit.Caption(StateText(main), 8)).TestId("sip_call_state"));
        if (P2pUi.PathChip(main) is { } pathChip) _body.Children.Add(pathChip);
        if (P2pUi.StrangerBanner(_host, main, () => OpenAddDevice?.Invoke()) is { } pairBanner) _body.Children.Add(pairBanner);
        // Set here so a rebuilt screen shows the elapsed time at once instead of waiting for the
        // next Tick. It is blank when the call is not talking.
        _timer.Text = main.ConnectedAt is { } since && main.IsTalking ? Kit.Duration(DateTimeOffset.UtcNow - since) : "";
        _body.Children.Add(_timer);

        var engine = _host.Engine;
        // With no engine, only the header is shown and there are no action buttons.
        if (engine is null) return;

        // Only an incoming ringing call gets Answer and Decline. An outgoing ringing call goes to
        // the other branch, where most controls stay disabled until it is talking.
        if (main.IsRinging && !main.Outgoing)
        {
            _body.Children.Add(Buttons(Kit.Button(PhoneStrings.Answer, true, "sip_call_answer", () => engine.Answer(main.Id)),
                Kit.Button(PhoneStrings.Decline, false, "sip_call_decline", () => engine.Reject(main.Id))));
        }
        else
        {
            var talking = main.IsTalking;
            var controls = new UniformGrid { Columns = 3, Margin = new Thickness(0, 20, 0, 0) };
            // Mute and hold send the opposite of the state read at render time. These controls are
            // enabled only while talking, but Minimize is always enabled.
            controls.Children.Add(Toggle(main.Muted ? PhoneStrings.MicTurnOn : PhoneStrings.MicTurnOff, "sip_call_mute", talking, () => engine.Mute(main.Id, !main.Muted)));
            controls.Children.Add(Toggle(main.HeldLocal ? PhoneStrings.Resume : PhoneStrings.Hold, "sip_call_hold", talking, () => engine.Hold(main.Id, !main.HeldLocal)));
            // Keypad and transfer are offered only to calls that PhoneEngine.IsPeer rejects.
            if (!PhoneEngine.IsPeer(main.Id))
            {
                // Flips its own flag, closes the transfer panel and renders again from the
                // engine's current calls.
                controls.Children.Add(Toggle(PhoneStrings.Keypad, "sip_call_keypad", talking, () => { _pad = !_pad; _transfer = false; _layout = ""; Render(Active()); }));
                controls.Children.Add(Toggle(PhoneStrings.SaActTransferBlind, "sip_call_transfer", talking, () => { _transfer = !_transfer; _pad = false; _layout = ""; Render(Active()); }));
            }
            controls.Children.Add(Toggle(PhoneStrings.Minimize, "sip_call_minimize", true, _minimize));
            _body.Children.Add(controls);
            // Both panels also need the call to be talking. A flag left set while the call is on
            // hold shows nothing until talking resumes.
            if (_pad && talking && !PhoneEngine.IsPeer(main.Id)) _body.Children.Add(Keypad(main.Id));
            if (_transfer && talking && !PhoneEngine.IsPeer(main.Id)) _body.Children.Add(Transfer(main.Id));
            var hang = Kit.Button(PhoneStrings.End, true, "sip_call_hangup", () => engine.Hangup(main.Id));
            // A resource reference, so the red background follows changes to the theme resource.
            hang.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.BackgroundProperty, "Garvora.Brand.Danger.Brush");
            hang.HorizontalAlignment = HorizontalAlignment.Center;
            hang.Margin = new Thickness(0, 20, 0, 0);
            _body.Children.Add(hang);
        }

        var others = active.Where(c => c.Id != main.Id).ToList();
        if (others.Count == 0) return;
        _body.Children.Add(Kit.Label(PhoneStrings.TabCalls, 20));
        foreach (var c in others)
        {
            var actions = new List<Avalonia.Controls.Control>();
            if (c.IsRinging && !c.Outgoing)
            {
                // Answering the second call holds the first. It does not end it.
                actions.Add(Kit.TextButton(PhoneStrings.Answer, "sip_call_other_answer", () =>
                {
                    // main.IsTalking and main.HeldLocal are the values read at render time.
                    if (main.IsTalking && !main.HeldLocal) engine.Hold(main.Id, true);
                    engine.Answer(c.Id);
                }));
                actions.Add(Kit.TextButton(PhoneStrings.Decline, "sip_call_other_decline", () => engine.Reject(c.Id)));
            }
            else if (c.HeldLocal)
            {
                // Resuming works like answering a second call: the talking main call is put on
                // hold first, so only one call is left off hold.
                actions.Add(Kit.TextButton(PhoneStrings.Resume, "sip_call_other_resume", () =>
                {
                    if (main.IsTalking && !main.HeldLocal) engine.Hold(main.Id, true);
                    engine.Hold(c.Id, false);
                }));
            }
            // Every other call gets End, whatever its state.
            actions.Add(Kit.TextButton(PhoneStrings.End, "sip_call_other_hangup", () => engine.Hangup(c.Id)));
            _body.Children.Add(Kit.Row(null, c.Name ?? c.Number, StateText(c), actions.ToArray()));
        }
    }

    /// <summary>
    /// Uses the engine's active calls. Without an engine, it uses the last main call, or an empty
    /// list if there is none.
    /// </summary>
    private IReadOnlyList<PhoneCallView> Active()
        => _host.Engine?.Calls.Where(c => c.IsActive).ToList() ?? (IReadOnlyList<PhoneCallView>)(_main is { } m ? [m] : []);

    private static T Center<T>(T e) where T : Avalonia.Controls.Control { e.HorizontalAlignment = HorizontalAlignment.Center; return e; }

    /// <summary>
    /// Checks run in order, so an incoming call being answered shows as connecting, not ringing.
    /// Local hold is matched both by the flag and by the state. Any other case gives empty text.
    /// </summary>
    private static string StateText(PhoneCallView? c) => c switch
    {
        { Answering: true } => PhoneStrings.Connecting,
        { IsRinging: true, Outgoing: false } => PhoneStrings.SaLampRinging,
        { State: VoipCallState.Invite or VoipCallState.Ringing or VoipCallState.Early } => PhoneStrings.CallingName(c.Name ?? c.Number),
        { HeldLocal: true } or { State: VoipCallState.LocalHold } => PhoneStrings.YouPutOnHold,
        { State: VoipCallState.RemoteHold } => PhoneStrings.TheyPutOnHold,
        { State: VoipCallState.Ended } => PhoneStrings.CallEnded,
        _ => ""
    };

    private static StackPanel Buttons(params Avalonia.Controls.Button[] buttons)
    {
        var p = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
        foreach (var b in buttons) { b.Margin = new Thickness(8, 0, 8, 0); b.MinWidth = 120; p.Children.Add(b); }
        return p;
    }

    private static Avalonia.Controls.Button Toggle(string text, string id, bool enabled, Action click)
    {
        var b = Kit.Button(text, false, id, click);
        b.IsEnabled = enabled;
        b.Margin = new Thickness(4);
        b.MinHeight = 44;
        return b;
    }

    private UniformGrid Keypad(string id)
    {
        var pad = new UniformGrid { Columns = 3, Margin = new Thickness(0, 12, 0, 0), MaxWidth = 260 };
        // Twelve keys in rows of three: 1 2 3, 4 5 6, 7 8 9, * 0 #.
        foreach (var digit in "123456789*0#")
        {
            var b = new Avalonia.Controls.Button { Content = digit.ToString(), MinHeight = 44, Margin = new Thickness(4) }
                .TestId("sip_dtmf_" + (digit switch { '*' => "star", '#' => "hash", _ => digit.ToString() }));
            // The engine is read from the host at press time, so a press does nothing when there
            // is no engine. Each press sends one digit.
            b.Click += (_, _) => _host.Engine?.SendDtmf(id, digit.ToString());
            pad.Children.Add(b);
        }
        return pad;
    }

    private StackPanel Transfer(string id)
    {
        var box = new WpfTextBox { MinHeight = 32 }.TestId("sip_transfer_target");
        AutomationProperties.SetName(box, PhoneStrings.SaActTransferBlind);
        var go = Kit.Button(PhoneStrings.SaActTransfer, true, "sip_transfer_go", () =>
        {
            // The typed text goes to TransferBlind as entered. The toast shows when there is no
            // engine or the call does not return true.
            if (_host.Engine?.TransferBlind(id, box.Text) != true)
                GarvoraToastsShow(PhoneStrings.SaTransferOtherPbx);
        }).With(b => b.Margin = new Thickness(0, 8, 0, 0));
        return new StackPanel { Margin = new Thickness(0, 12, 0, 0), Children = { box, go } };
    }

    private void GarvoraToastsShow(string text) => GarvoraToasts.Show(this, text);
}
