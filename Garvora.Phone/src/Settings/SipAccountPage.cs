/*
 * Edits a single local SIP line. The constructor copies the stored line, or a fresh one, into
 * long-lived text boxes through Fill, and into draft fields that back the advanced switches and
 * segments. Render rebuilds the whole body from those controls each time the transport or preset
 * changes. Choosing a preset runs OnPreset, which merges the current form into the preset,
 * refreshes the drafts and boxes, and re-renders later on the dispatcher. Every action button goes
 * through Save, which collects, validates against the schema, stores the line with any typed
 * password, and then either stays to show the status or pops the page; while attached, line
 * changes refresh that status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Garvora.Phone.Compat;
using Garvora.Phone.LocalSip;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Local;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// Detail for ONE local line: preset → essentials → check-then-(save|save offline) → advanced
/// (closed by default) → optional delete. The current status of the line is shown below the actions.
/// </summary>
public sealed class SipAccountPage : PhonePage
{
    /// <summary>
    /// Edited line: the stored line or a new one; choosing another preset applies it to the form.
    /// </summary>
    private LocalLine _line;
    /// <summary>True when there is no stored line: no Delete action.</summary>
    private readonly bool _isNew;
    /// <summary>Invoked with the stored line right after a successful save.</summary>
    private readonly Action<LocalLine>? _saved;

    // ── Essentials ───────────────────────────────────────────────────────────────────────────
    private readonly ComboBox _preset;
    /// <summary>
    /// These boxes are created once and reused by every Render, so typed text survives re-renders;
    /// Field moves each box out of its old panel into the new one.
    /// </summary>
    private readonly WpfTextBox _label, _domain, _user, _authId, _display, _registrar, _port,
        _proxy, _expires, _stun, _voicemail, _echo, _pickupPrefix, _pickupGroup, _ua;
    /// <summary>
    /// The password lives in two controls, a masked box and a plain box, and only one is visible at
    /// a time; Save reads whichever is visible.
    /// </summary>
    private readonly PasswordBox _password;
    private readonly WpfTextBox _passwordShown;
    private readonly TextBlock _error;
    private readonly TextBlock _status;

    // ── Advanced (draft mirror; collected on save) ───────────────────────────────────────────
    private string _transport;
    /// <summary>
    /// Draft values are copied from _line at construction and again after a preset is applied;
    /// Collect writes them back into the candidate line.
    /// </summary>
    private bool _register, _keepAlive, _blfPresence;
    private string _srtp, _dtmf;
    private readonly List<string> _codecs;
    private bool _advancedOpen;

    /// <summary>
    /// Edits <paramref name="line"/>, or a new line when it is null. With <paramref name="saved"/>
    /// the page stays open after a save and hands it the stored line.
    /// </summary>
    public SipAccountPage(PhoneHost host, LocalLine? line = null, Action<LocalLine>? saved = null)
        : base(host, PhoneScreen.SaLines, "sa_screen")
    {
        _isNew = line is null;
        _line = line ?? new LocalLine();
        _saved = saved;
        _preset = new ComboBox { MinWidth = 240 };
        _label = new(); _domain = new(); _user = new(); _authId = new(); _display = new(); _registrar = new(); _port = new();
        _proxy = new(); _expires = new(); _stun = new(); _voicemail = new(); _echo = new(); _pickupPrefix = new();
        _pickupGroup = new(); _ua = new();
        _password = new PasswordBox();
        _passwordShown = new WpfTextBox { Visibility = Visibility.Collapsed };
        _error = Kit.Colored(Kit.Caption(""), "Garvora.Brand.Danger.Brush");
        _status = Kit.Caption("", 8);
        _transport = _line.Transport;
        _register = _line.RegisterEnabled;
        // The keep-alive switch is on for any mode other than "off"; Collect keeps the stored mode
        // while the switch is on, or uses "auto" when the stored mode was "off".
        _keepAlive = _line.KeepAliveMode != "off";
        // Only "dialogPresence" turns the switch on; when the switch is off, Collect writes
        // "dialog" whatever the stored value was.
        _blfPresence = _line.BlfEvents == "dialogPresence";
        _srtp = _line.Srtp;
        _dtmf = _line.DtmfMode;
        // The mutable copy lets the codec checkboxes add and remove entries without touching _line
        // until Collect runs.
        _codecs = [.. _line.Codecs];
        // Fill runs before the first Render, so the boxes already hold the line's values when they
        // are placed.
        Fill();
    }

    protected override string PageTitle => _isNew ? PhoneStrings.SaEditTitleNew : PhoneStrings.SaEditTitle;

    protected override void Attach() => Host.Local.LinesChanged += OnLines;

    protected override void Detach() => Host.Local.LinesChanged -= OnLines;

    /// <summary>
    /// Refreshes the shown line state whenever the local lines change; events from other threads
    /// are marshalled through <see cref="WpfCompat.BeginInvoke"/>.
    /// </summary>
    private void OnLines() => WpfCompat.BeginInvoke(Dispatcher, ShowState);

    private void Fill()
    {
        _label.Text = _line.Label;
        _domain.Text = _line.Domain;
        _user.Text = _line.Username;
        _authId.Text = _line.AuthUserId;
        _display.Text = _line.DisplayName;
        _registrar.Text = _line.Registrar;
        // A port of 0 or less shows as an empty box, and Collect turns an empty box back into 0;
        // 5061 shows as "5061".
        _port.Text = _line.Port > 0 ? _line.Port.ToString(CultureInfo.InvariantCulture) : "";
        // The proxy is shown as "host:port" when its port is positive, or as the bare host
        // otherwise; Collect splits this text back with LocalLines.SplitHostPort.
        _proxy.Text = _line.OutboundProxy is { } proxy
            ? proxy.Port > 0 ? $"{proxy.Host}:{proxy.Port}" : proxy.Host
            : "";
        _expires.Text = _line.ExpiresSec.ToString(CultureInfo.InvariantCulture);
        _stun.Text = _line.StunServer;
        _voicemail.Text = _line.VoicemailNumber;
        _echo.Text = _line.EchoTestNumber;
        _pickupPrefix.Text = _line.PickupPrefix;
        _pickupGroup.Text = _line.PickupGroupCode;
        _ua.Text = _line.UserAgentOverride;
    }

    // ── Rendering ────────────────────────────────────────────────────────────────────────────

    protected override void Render()
    {
        // The body is rebuilt from scratch, so every long-lived control must be detached from the
        // previous render's panels before it is added again.
        Body.Children.Clear();
        _preset.SelectionChanged -= OnPreset;
        _preset.Items.Clear();
        foreach (var p in ProviderPresets.All)
        {
            _preset.Items.Add(new ComboBoxItem
            {
                Content = p.Id == "custom" ? PhoneStrings.SaPresetCustom : p.Title,
                Tag = p.Id,
            });
        }
        // An empty PresetId is looked up as "custom"; when the id is not in the list, FindIndex
        // gives -1 and Math.Max selects index 0.
        _preset.SelectedIndex = Math.Max(0, ProviderPresets.All.ToList()
            .FindIndex(p => p.Id == (_line.PresetId.Length > 0 ? _line.PresetId : "custom")));
        // Render runs again on every transport change and preset switch, so the handler is
        // detached before the items are refilled and attached after the selection is set;
        // otherwise each render would add one more subscription and OnPreset would fire several
        // times, or re-apply a preset for an unknown stored id.
        _preset.SelectionChanged += OnPreset;
        Body.Children.Add(Kit.Label(PhoneStrings.SaPreset, 0));
        Body.Children.Add(_preset.TestId("sa_preset"));
        Body.Children.Add(Kit.Caption(PhoneStrings.SaPresetHint));

        var form = new StackPanel().TestId("sa_short_form");
        Field(form, PhoneStrings.SaFieldLabel, _label, "sa_label", PhoneStrings.SaFieldLabelHint);
        // A preset's non-empty DomainHint replaces the generic domain hint.
        Field(form, PhoneStrings.SaFieldDomain, _domain, "sa_domain",
            ProviderPresets.Find(_line.PresetId)?.DomainHint is { Length: > 0 } hint
                ? hint
                : PhoneStrings.SaFieldDomainHint);
        Field(form, PhoneStrings.SaFieldUsername, _user, "sa_username");
        form.Children.Add(Kit.Label(PhoneStrings.SaFieldPassword));
        var pwRow = new Grid();
        // The long-lived boxes leave the panels of the last render before they join the new ones.
        (_password.Parent as Panel)?.Children.Remove(_password);
        (_passwordShown.Parent as Panel)?.Children.Remove(_passwordShown);
        pwRow.Children.Add(_password.TestId("sa_password"));
        pwRow.Children.Add(_passwordShown);
        form.Children.Add(pwRow);
        // The warning appears only for a stored line that has a secret reference which
        // Secrets.Read currently returns null for.
        if (!_isNew && _line.SecretRef is not null && Host.Local.Store.Secrets.Read(_line) is null)
        {
            form.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.SaNeedPasswordHint(_line.Title)), "Garvora.Brand.Warning.Brush"));
        }
        // Toggling the switch copies the text into the box that becomes visible, so the typed
        // value carries over in both directions.
        form.Children.Add(Kit.Switch(PhoneStrings.SaFieldShowPassword, null,
            _passwordShown.Visibility == Visibility.Visible, "sa_show_password", on =>
            {
                if (on) _passwordShown.Text = _password.Password;
                else _password.Password = _passwordShown.Text;
                _passwordShown.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                _password.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            }));
        form.Children.Add(Kit.Label(PhoneStrings.SaFieldTransport));
        // Picking a transport re-renders the whole page so the UDP warning and the TLS trust block
        // appear or vanish; any value other than udp or tls is labelled as TCP.
        form.Children.Add(Kit.Segmented(new[] { "udp", "tcp", "tls" }, _transport,
            t => t switch { "udp" => PhoneStrings.SaTransportUdp, "tls" => PhoneStrings.SaTransportTls, _ => PhoneStrings.SaTransportTcp },
            t => { _transport = t; Render(); }, "sa-transport", t => "sa_transport_" + t));
        if (_transport == "udp")
        {
            form.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.SaTransportUdpWarn), "Garvora.Brand.Warning.Brush"));
        }
        Body.Children.Add(form);

        if (_transport == "tls")
        {
            var trust = new StackPanel().TestId("sa_tls_trust");
            trust.Children.Add(Kit.Caption(PhoneStrings.SaFieldTlsVerify, 8));
            // Only the first 16 characters of the pin are shown, so the pin must be at least that
            // long. Removing it changes only the in-memory _line; it is stored by a later Save,
            // because Collect starts from _line.
            if (_line.TlsPinSha256 is { } pin)
            {
                trust.Children.Add(Kit.Caption(PhoneStrings.SaTlsTrustFingerprint(pin[..16] + "…")));
                trust.Children.Add(Kit.TextButton(PhoneStrings.SaActRemove, "sa_tls_pin_remove", () =>
                {
                    _line = _line with { TlsPinSha256 = null, TlsPinConfirmedAt = null };
                    Render();
                }));
            }
            Body.Children.Add(trust);
        }

        // The advanced panel is passed as a builder, and its open state is kept in _advancedOpen
        // so it survives re-renders.
        Body.Children.Add(Kit.Disclosure(PhoneStrings.SaAdvanced, "sa_advanced", Advanced, _advancedOpen, open => _advancedOpen = open));
        Body.Children.Add(_error);

        var actions = new WrapPanel { Margin = new global::Avalonia.Thickness(0, 12, 0, 0) };
        // Check and Save-and-connect both store the line with Enabled true, but Check also passes
        // stay, so the page remains and shows the status; the offline button stores it with
        // Enabled false.
        actions.Children.Add(Kit.Button(PhoneStrings.SaCheckRegister, false, "sa_check", () => Save(enable: true, stay: true))
            .With(b => b.Margin = new global::Avalonia.Thickness(0, 0, 8, 8)));
        actions.Children.Add(Kit.Button(PhoneStrings.SaSaveConnect, true, "sa_save", () => Save(enable: true))
            .With(b => b.Margin = new global::Avalonia.Thickness(0, 0, 8, 8)));
        actions.Children.Add(Kit.Button(PhoneStrings.SaSaveOffline, false, "sa_save_offline", () => Save(enable: false))
            .With(b => b.Margin = new global::Avalonia.Thickness(0, 0, 8, 8)));
        Body.Children.Add(actions);
        Body.Children.Add(_status.TestId("sa_status"));
        // The status is filled right after its caption is re-added, so a re-render shows the
        // current state without waiting for a line change.
        ShowState();

        if (!_isNew)
        {
            var del = Kit.TextButton(PhoneStrings.SaDeleteLine, "sa_delete", async () =>
            {
                // Deletion happens only after confirmation; it removes the line by Id and pops the
                // page without invoking the saved callback.
                if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, PhoneStrings.SaDeleteLine, PhoneStrings.SaDeleteLineConfirm(_line.Title),
                        PhoneStrings.SaDeleteLine))
                    return;
                Host.Local.DeleteLine(_line.Id);
                Stack?.Pop(this);
            });
            WpfCompat.SetResourceReference(del, global::Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            Body.Children.Add(del.With(b => b.Margin = new global::Avalonia.Thickness(0, 16, 0, 0)));
        }
        Body.Children.Add(Kit.Caption(PhoneStrings.SaLinesLocalNote, 12));
    }

    private Control Advanced()
    {
        var panel = new StackPanel();
        Field(panel, PhoneStrings.SaFieldAuthId, _authId, "sa_auth_id", PhoneStrings.SaFieldAuthIdHint);
        Field(panel, PhoneStrings.SaFieldDisplayName, _display, "sa_display_name");
        Field(panel, PhoneStrings.SaFieldRegistrar, _registrar, "sa_registrar", PhoneStrings.SaFieldRegistrarHint);
        Field(panel, PhoneStrings.SaFieldPort, _port, "sa_port", PhoneStrings.SaFieldPortHint);
        Field(panel, PhoneStrings.SaFieldOutboundProxy, _proxy, "sa_proxy");
        panel.Children.Add(Kit.Switch(PhoneStrings.SaFieldRegister,
            _register ? null : PhoneStrings.SaFieldRegisterOffHint, _register, "sa_register", on => _register = on));
        Field(panel, PhoneStrings.SaFieldExpires, _expires, "sa_expires");
        panel.Children.Add(Kit.Switch(PhoneStrings.SaFieldKeepAlive, null, _keepAlive, "sa_keepalive", on => _keepAlive = on));
        Field(panel, PhoneStrings.SaFieldStun, _stun, "sa_stun", PhoneStrings.SaFieldStunHint);
        panel.Children.Add(Kit.Label(PhoneStrings.SaFieldCodecs));
        var codecs = new WrapPanel().TestId("sa_codecs");
        foreach (var codec in new[] { "opus", "PCMU", "PCMA", "G722" })
        {
            // Each checkbox starts from _codecs; the Contains check keeps out duplicates, and new
            // codecs are appended, so the stored order is the order in which they were checked.
            var check = new WpfCheckBox { Content = codec, IsChecked = _codecs.Contains(codec), Margin = new global::Avalonia.Thickness(0, 0, 12, 4) }.TestId("sa_codec_" + codec);
            check.Checked += (_, _) => { if (!_codecs.Contains(codec)) _codecs.Add(codec); };
            check.Unchecked += (_, _) => _codecs.Remove(codec);
            codecs.Children.Add(check);
        }
        panel.Children.Add(codecs);
        panel.Children.Add(Kit.Label(PhoneStrings.SaFieldSrtp));
        panel.Children.Add(Kit.Segmented(new[] { "off", "sdes", "sdesMandatory" }, _srtp, s => s switch
        {
            "sdes" => PhoneStrings.SaSrtpSdes, "sdesMandatory" => PhoneStrings.SaSrtpMandatory, _ => PhoneStrings.SaSrtpOff
        }, s => _srtp = s, "sa-srtp", s => "sa_srtp_" + s));
        panel.Children.Add(Kit.Label(PhoneStrings.SaFieldDtmf));
        panel.Children.Add(Kit.Segmented(new[] { "rfc4733", "sipInfo", "inband" }, _dtmf, d => d switch
        {
            "sipInfo" => PhoneStrings.SaDtmfInfo, "inband" => PhoneStrings.SaDtmfInband, _ => PhoneStrings.SaDtmfRfc
        }, d => _dtmf = d, "sa-dtmf", d => "sa_dtmf_" + d));
        Field(panel, PhoneStrings.SaFieldVoicemail, _voicemail, "sa_voicemail");
        Field(panel, PhoneStrings.SaFieldEchoTest, _echo, "sa_echo");
        Field(panel, PhoneStrings.SaFieldPickupPrefix, _pickupPrefix, "sa_pickup_prefix", PhoneStrings.SaFieldPickupPrefixHint);
        Field(panel, PhoneStrings.SaFieldGroupPickup, _pickupGroup, "sa_pickup_group");
        panel.Children.Add(Kit.Switch(PhoneStrings.SaFieldBlfPresence, null, _blfPresence, "sa_blf_presence", on => _blfPresence = on));
        Field(panel, PhoneStrings.SaFieldUserAgent, _ua, "sa_user_agent");
        return panel;
    }

    /// <summary>
    /// A control can sit in only one panel, so the box is removed from its previous parent before
    /// it is added here.
    /// </summary>
    private static void Field(Panel into, string label, WpfTextBox box, string testId, string? hint = null)
    {
        into.Children.Add(Kit.Label(label));
        (box.Parent as Panel)?.Children.Remove(box);
        box.TestId(testId);
        // The label is not bound to the box; screen readers need the name set explicitly.
        AutomationProperties.SetName(box, label);
        into.Children.Add(box);
        if (hint is not null)
        {
            into.Children.Add(Kit.Caption(hint));
        }
    }

    // ── Behavior ─────────────────────────────────────────────────────────────────────────────

    private void OnPreset(object? sender, SelectionChangedEventArgs e)
    {
        // Because of the id comparison, the selection that Render sets for the stored preset, or
        // picking the current preset again, applies nothing.
        if (_preset.SelectedItem is ComboBoxItem { Tag: string id } && ProviderPresets.Find(id) is { } preset && preset.Id != _line.PresetId)
        {
            // The form is collected first, so the typed values go into ProviderPresets.Apply
            // together with the preset; the drafts and boxes are then refreshed from the result.
            _line = ProviderPresets.Apply(Collect(), preset);
            _transport = _line.Transport;
            _register = _line.RegisterEnabled;
            _keepAlive = _line.KeepAliveMode != "off";
            _blfPresence = _line.BlfEvents == "dialogPresence";
            _srtp = _line.Srtp;
            _dtmf = _line.DtmfMode;
            // The list is cleared and refilled instead of replaced because it is readonly and the
            // checkbox handlers capture it.
            _codecs.Clear(); _codecs.AddRange(_line.Codecs);
            Fill();
            // The re-render is queued on the dispatcher rather than run here, so the combo's items
            // are not cleared inside its own SelectionChanged handler.
            WpfCompat.BeginInvoke(Dispatcher, Render);
        }
    }

    /// <summary>The candidate <see cref="LocalLine"/> from the form (validated separately).</summary>
    private LocalLine Collect()
    {
        // An empty proxy box, or a split that yields an empty host, stores no proxy at all.
        var hostPort = _proxy.Text.Trim();
        // The split gives back a host and a port; a port of 0 is treated like a missing port when
        // the proxy is shown again.
        var (proxyHost, proxyPort) = hostPort.Length > 0 ? LocalLines.SplitHostPort(hostPort) : ("", 0);
        return _line with
        {
            Label = _label.Text.Trim(),
            Domain = _domain.Text.Trim(),
            Username = _user.Text.Trim(),
            AuthUserId = _authId.Text.Trim(),
            DisplayName = _display.Text.Trim(),
            Registrar = _registrar.Text.Trim(),
            // Unparseable ⇒ -1, which the schema rejects; an empty box stays 0 (port omitted).
            Port = int.TryParse(_port.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                ? port
                : _port.Text.Trim().Length == 0 ? 0 : -1,
            OutboundProxy = proxyHost.Length > 0 ? new LocalOutboundProxy(proxyHost, proxyPort, "") : null,
            Transport = _transport,
            RegisterEnabled = _register,
            ExpiresSec = int.TryParse(_expires.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var exp) ? exp : 600,
            KeepAliveMode = _keepAlive ? _line.KeepAliveMode == "off" ? "auto" : _line.KeepAliveMode : "off",
            StunServer = _stun.Text.Trim(),
            Codecs = _codecs.Count > 0 ? _codecs.ToArray() : new[] { "PCMU", "PCMA" },
            Srtp = _srtp,
            DtmfMode = _dtmf,
            VoicemailNumber = _voicemail.Text.Trim(),
            EchoTestNumber = _echo.Text.Trim(),
            PickupPrefix = _pickupPrefix.Text.Trim(),
            PickupGroupCode = _pickupGroup.Text.Trim(),
            // Filling a pickup field turns an "off" pickup into prefix mode.
            PickupMode = _line.PickupMode == "off" && (_pickupPrefix.Text.Trim().Length > 0 || _pickupGroup.Text.Trim().Length > 0) ? "prefix" : _line.PickupMode,
            BlfEvents = _blfPresence ? "dialogPresence" : "dialog",
            UserAgentOverride = _ua.Text.Trim(),
        };
    }

    private void Save(bool enable, bool stay = false)
    {
        // Enabled comes from the button that was pressed, not from the form.
        var draft = Collect() with { Enabled = enable };
        // The candidate is validated as JSON, and only the first error is shown; a failure leaves
        // the stored line and the password boxes untouched.
        var check = LocalLineSchema.Check(draft.ToJson());
        if (!check.Valid)
        {
            _error.Text = ErrorText(check.Errors[0]);
            return;
        }
        // An empty password is passed as null, so the store receives no new secret for that save.
        var typedPassword = _passwordShown.Visibility == Visibility.Visible ? _passwordShown.Text : _password.Password;
        try
        {
            _line = Host.Local.Store.Save(draft, typedPassword.Length > 0 ? typedPassword : null);
        }
        catch (LocalLineFormatException exception)
        {
            // Format errors raised by the store carry a code that goes through the same mapping as
            // schema errors.
            _error.Text = ErrorText(exception.Code);
            return;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Secret store (or any other platform-store) failure: never the raw message.
            _error.Text = PhoneStrings.SaErrSecretStore;
            return;
        }
        // On success the error is cleared and both password boxes are emptied, so the typed secret
        // does not stay in any control.
        _error.Text = "";
        _password.Password = "";
        _passwordShown.Text = "";
        var wasNew = _isNew;
        // The callback gets the stored line before the page decides to stay; when a callback is
        // given, the page always stays open.
        _saved?.Invoke(_line);
        if (stay || _saved is not null)
        {
            ShowState();
        }
        else
        {
            Stack?.Pop(this);
        }
        // The title is refreshed only when a new line was saved and the page stays open.
        if (wasNew && stay)
        {
            RefreshTitle();
        }
    }

    /// <summary>Shows the line's current state.</summary>
    private void ShowState()
    {
        // When there is no engine, or no state for this line id, the previous status text is left
        // as it was.
        if (Host.Engine?.LocalLineState(_line.Id) is not { } view) return;
        // Ready shows the success text; a TLS rejection or certificate change is wrapped in the
        // failure message; any other status shows the plain state text.
        _status.Text = view.Status switch
        {
            LocalLineStatus.Ready => PhoneStrings.SaCheckOk,
            LocalLineStatus.TlsRejected or LocalLineStatus.CertificateChanged => PhoneStrings.SaCheckFail(SipLineText.State(view)),
            _ => SipLineText.State(view),
        };
    }

    /// <summary>
    /// Error codes end with a JSON path, so a code ending in "$.port" maps to SaErrPort; codes for
    /// any other path are shown as they are.
    /// </summary>
    private static string ErrorText(string code) => code switch
    {
        _ when code.EndsWith("$.domain", StringComparison.Ordinal) => PhoneStrings.SaErrDomain,
        _ when code.EndsWith("$.username", StringComparison.Ordinal) => PhoneStrings.SaErrUsername,
        _ when code.EndsWith("$.port", StringComparison.Ordinal) => PhoneStrings.SaErrPort,
        _ => code,
    };
}
