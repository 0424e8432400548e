using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Compat;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using System;
using System.Collections.Generic;
using System.Linq;
using static Garvora.Phone.Compat.WpfCompat;
using static Garvora.UI.Controls.TestIdExtensions;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// The trunk form: the basics a person fills in, with everything else
/// (transport, proxy, caller-ID overrides, limits) behind "Advanced settings".
/// </summary>
internal sealed class PmTrunkFields
{
    private readonly WpfTextBox _name, _host, _login, _port, _proxy,
        _fromDomain, _fromUser, _authUser, _maxCalls;
    private readonly ComboBox _transport, _srtp;
    private readonly WpfCheckBox _register;
    private readonly StackPanel _advanced = new() { Visibility = Visibility.Collapsed }, _loginBox = new(), _hostBox = new();
    private readonly Button _advToggle;
    private readonly bool _hostKnown;
    private readonly List<Control> _all = [];

    public PmTrunkFields(PbxTrunkForm form, bool hostKnown, Action changed)
    {
        _hostKnown = hostKnown;
        Root = new StackPanel();

        _name = Text(form.Name, "pm_trunk_f_name", SsText.T("pmFieldName"), 120);
        _host = Text(form.Host, "pm_trunk_f_host", SsText.T("pmFieldServer"), 253);
        _login = Text(form.Username, "pm_trunk_f_login", SsText.T("pmFieldLogin"), 128);
        _port = Text(form.Port, "pm_trunk_f_port", SsText.T("pmTrkFPort"), 5);
        _proxy = Text(form.OutboundProxy, "pm_trunk_f_proxy", SsText.T("pmTrkFProxy"), 253);
        _fromDomain = Text(form.FromDomain, "pm_trunk_f_from_domain", SsText.T("pmTrkFFromDomain"), 253);
        _fromUser = Text(form.FromUser, "pm_trunk_f_from_user", SsText.T("pmTrkFFromUser"), 128);
        _authUser = Text(form.AuthUsername, "pm_trunk_f_auth_user", SsText.T("pmTrkFAuthUser"), 128);
        _maxCalls = Text(form.MaxCalls, "pm_trunk_f_max_calls", SsText.T("pmTrkFMaxCalls"), 4);

        _transport = Choice(PbxTrunkForm.Transports, form.Transport, "pm_trunk_f_transport", SsText.T("pmTrkFTransport"));
        _srtp = Choice(PbxTrunkForm.SrtpModes, form.Srtp, "pm_trunk_f_srtp", SsText.T("pmTrkFMedia"));

        _register = Kit.Switch(SsText.T("pmTrkFRegister"), null, form.Register, "pm_trunk_f_register",
            _ => { Layout(); changed(); });
        _all.Add(_register);
        foreach (var c in _all.Where(c => c is not WpfCheckBox))
        {
            if (c is WpfTextBox t) t.TextChanged += (_, _) => changed();
            if (c is ComboBox box) box.SelectionChanged += (_, _) => changed();
        }

        // A label above each field; the advanced section starts closed.
        Labelled(Root, SsText.T("pmFieldName"), _name);
        Labelled(_hostBox, SsText.T("pmFieldServer"), _host);
        Root.Children.Add(_hostBox);
        Labelled(_loginBox, SsText.T("pmFieldLogin"), _login);
        Root.Children.Add(_loginBox);
        _register.Margin = new Thickness(0, 10, 0, 0);
        Root.Children.Add(_register);

        _advToggle = Kit.TextButton(SsText.T("pmAdvanced"), "pm_trunk_f_advanced",
            () => Expand(_advanced.Visibility != Visibility.Visible));
        _advToggle.HorizontalAlignment = HorizontalAlignment.Left;
        Root.Children.Add(_advToggle);

        Labelled(_advanced, SsText.T("pmTrkFPort"), _port);
        Labelled(_advanced, SsText.T("pmTrkFTransport"), _transport);
        Labelled(_advanced, SsText.T("pmTrkFProxy"), _proxy);
        Labelled(_advanced, SsText.T("pmTrkFFromDomain"), _fromDomain);
        Labelled(_advanced, SsText.T("pmTrkFFromUser"), _fromUser);
        Labelled(_advanced, SsText.T("pmTrkFAuthUser"), _authUser);
        Labelled(_advanced, SsText.T("pmTrkFMedia"), _srtp);
        Labelled(_advanced, SsText.T("pmTrkFMaxCalls"), _maxCalls);
        Root.Children.Add(_advanced);

        // A host that is already known is not asked for again.
        if (hostKnown) _hostBox.Visibility = Visibility.Collapsed;
        Layout();
    }

    public StackPanel Root { get; }

    public PbxTrunkForm Form => new(
        _name.Text ?? "", _host.Text ?? "", _port.Text ?? "",
        Sel(_transport) ?? "udp", _login.Text ?? "",
        _register.IsChecked == true, _authUser.Text ?? "",
        _proxy.Text ?? "", _fromDomain.Text ?? "", _fromUser.Text ?? "",
        Sel(_srtp) ?? "off", _maxCalls.Text ?? "");

    public bool Register => _register.IsChecked == true;

    /// <summary>Enables or locks the trunk rows, greying them with the reason
    /// when one is given; the advanced toggle stays usable.</summary>
    public void SetEnabled(bool on, PbxElementState? why = null)
    {
        foreach (var c in _all)
        {
            c.IsEnabled = on;
            if (!on && why.HasValue)
            {
                PmKit.Grey(c, why.GetValueOrDefault());
            }
        }

        _advToggle.IsEnabled = true;
    }

    public void SetError(string? field)
    {
        foreach (var (name, control) in Map()) PmKit.Mark(control, name == field);

        // Never highlight something the person cannot see: a problem inside the
        // closed "Advanced settings" section has to open it, or the red border
        // appears with no explanation.
        if (field is not null && PbxTrunkForm.AdvancedFields.Contains(field))
            Expand(true);
        // and the address, when it was that which was refused, can no longer be
        // hidden either -- otherwise the message points at a row that is shut.
        if (field == "host" && _hostKnown)
            _hostBox.Visibility = Visibility.Visible;
    }

    private IEnumerable<(string, Control)> Map() =>
    [
        ("name", _name),
        ("host", _host),
        ("username", _login),
        ("port", _port),
        ("transport", _transport),
        ("maxCalls", _maxCalls),
    ];

    private void Layout() => _loginBox.Visibility = Register ? Visibility.Visible : Visibility.Collapsed;

    private void Expand(bool open)
    {
        _advanced.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // A host that came over already filled in opens and closes with the
        // section, so the person can still look at and change it.
        if (_hostKnown) _hostBox.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetItemStatus(_advToggle, open ? "expanded" : "collapsed");
    }

    private static void Labelled(Panel p, string label, Control c)
    {
        p.Children.Add(PmKit.FieldLabel(label));
        p.Children.Add(c);
    }

    private WpfTextBox Text(string value, string testId, string name, int max)
    {
        var t = PmKit.Field(value, testId, max);
        AutomationProperties.SetName(t, name);
        _all.Add(t);
        return t;
    }

    private ComboBox Choice(IReadOnlyList<string> options, string value, string testId, string name)
    {
        var box = new ComboBox { MinHeight = 32, Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Stretch }.TestId(testId);
        AutomationProperties.SetName(box, name);
        foreach (var o in options)
        {
            box.Items.Add(new ComboBoxItem { Content = o.ToUpperInvariant(), Tag = o }.TestId(testId + "_" + o));
        }

        // Select by the stored value (Tag), not by index; a value that is not
        // among the options falls back to the first one.
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag as string == value)
                           ?? box.Items[0];
        _all.Add(box);
        return box;
    }

    private static string? Sel(ComboBox cb) =>
        (cb.SelectedItem as ComboBoxItem)?.Tag as string;
}
