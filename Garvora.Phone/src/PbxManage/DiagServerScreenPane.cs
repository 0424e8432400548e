/*
 * Builds the server diagnostics pane of the PBX management screen from a PmDiagState snapshot. The
 * constructor creates the root stack once, and Render clears and rebuilds its children on each
 * call. Render stops early when the "diag.server" section is disabled, showing only its reason if
 * there is one. It also stops early during a first "server" load that has no status or stats yet,
 * showing a progress bar. Otherwise it merges status, stats and overview through PbxDiag.Server
 * into one view and appends rows for state, tier, heartbeat, health, resources, hangs and
 * last-hour logs. A button row wired to the PmDiagActions callbacks comes last.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using System.Text.Json;
using PhoneSs = Garvora.Phone.Ui.SelfServe;

namespace Garvora.Phone.Ui.PbxManage;

/// <summary>
/// L'état du PBX intégré (optionnel, pas tous les plans) via /server/*
/// + marqueurs de hangs du heartbeat. Absent ⇒ neutre dans le hub, jamais rouge spurieux
/// (désignalement — la désactivation gatée d'abord, comme le pass PM).
/// </summary>
internal sealed class DiagServerScreenPane
{
    public const string HeaderBack = "\uF15C";

    /// <summary>
    /// Supplies the callbacks for the reason link and the reload and web-logs buttons, and is kept
    /// for the pane's lifetime.
    /// </summary>
    private readonly PmDiagActions _actions;

    public DiagServerScreenPane(PmDiagActions a)
    {
        _actions = a;
        // Only the children of this stack are replaced later, so a host can attach Root once and
        // keep that reference.
        Root = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId("pm_diag_server_pane");
    }

    public StackPanel Root { get; }

    /// <summary>Repeint depuis l'état (pur côté modèle : hang=1h, code→wording, chargement).</summary>
    public void Render(PmDiagState s)
    {
        // Clearing first means repeated Render calls with the same state give the same tree rather
        // than duplicated rows.
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(PhoneSs.SsText.T("pmDiagServerTitle")));

        // Content wrapper: hang/disabled sections are rendered into it below.
        var content = new IdStack { Margin = new Thickness(0, 8, 0, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.DiagServerContent));
        Root.Children.Add(content);

        var server = s.S("diag.server");
        // If the section is disabled and Why is null, the pane shows only the title and an empty
        // content wrapper.
        if (!server.IsEnabled)
        {
            if (server.Why is { } sw)
            {
                content.Children.Add(Kit.Text(PhoneSs.SsText.T(sw), "Garvora.Text.Body", 0).TestId("pm_diag_server_off"));
                content.Children.Add(PmKit.WhyLine(sw, _actions.Why, "pm_diag_server_off_why"));
            }
            return;
        }

        // The spinner replaces the content only while nothing has arrived yet. Once a status or
        // stats exists, a reload still marked busy keeps showing the derived values.
        if (s.Busy.Contains("server") && s.ServerStatus is null && s.ServerStats is null)
        {
            content.Children.Add(new ProgressBar
                {IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 8, 0, 0)}
                .TestId("pm_diag_server_loading"));
            return;
        }

        var v = PbxDiag.Server(s.ServerStatus, s.ServerStats, s.Overview);

        // L'état — couleur du pass PM (vert/orange/rouge, daltonisme-sûr).
        content.Children.Add(Kit.Label(PhoneSs.SsText.T("pmSrvState"), 0));
        // The state light is taken from the hub model's "pbx" entry so this pane matches the hub's
        // colour. With no overview, or no such entry, an Unknown dot is shown instead.
        var pbx = s.Overview is null ? null
            : PbxHubModel.Lights(s.Overview, PmKit.T, s.Now).FirstOrDefault(l => l.Id == "pbx");
        if (pbx is not null)
        {
            content.Children.Add(PmKit.DotLine(pbx.Level, pbx.Text).TestId("pm_diag_server_state"));
            if (pbx.Detail is { } det) content.Children.Add(Kit.Caption(det, 0));
        }
        else
        {
            content.Children.Add(
                PmKit.DotLine(PbxLevel.Unknown, PhoneSs.SsText.T("pmWhyUnknown")).TestId("pm_diag_server_state"));
        }

        // Only these two tier strings produce a caption; any other value, including null, adds
        // nothing.
        if (v.Tier is "dedicated" or "shared")
            content.Children.Add(Kit.Caption(
                PhoneSs.SsText.T(v.Tier == "dedicated" ? "pmPbxDedicated" : "pmPbxShared"),
                top: 2));

        // Timestamps go through Stamp with the overview and s.Now, the same inputs used for hang
        // times and log entries below.
        if (v.LastSeenAt is { } ts)
            content.Children.Add(Kit.Text(
                PhoneSs.SsText.F("pmSrvHeartbeat", ("time", PbxDiag.Stamp(ts, s.Overview, s.Now))),
                "Garvora.Text.Body", 6).TestId("pm_diag_server_heartbeat"));
        if (v.Version is { } ver)
            content.Children.Add(Kit.Text(
                PhoneSs.SsText.F("pmSrvVersion", ("version", ver)),
                "Garvora.Text.Body", 2).TestId("pm_diag_server_version"));
        if (v.LastError is { } le)
            content.Children.Add(PmKit.Error(
                PhoneSs.SsText.F("pmSrvLastError", ("error", le)), "pm_diag_server_last_error"));

        // Santé ground-truth — vert « En ligne » / orange unknown / rouge figé.
        if (PbxDiag.HealthKey(v.HealthVerdict) is { } hk)
            content.Children.Add(PmKit.DotLine(
                PbxDiag.HealthLevel(v.HealthVerdict), PhoneSs.SsText.T(hk))
                .TestId("pm_diag_server_health"));
        // Staleness is its own Unknown line, independent of the health verdict line, so both can
        // appear together.
        if (v.HealthStale)
            content.Children.Add(PmKit.DotLine(PbxLevel.Unknown,
                    PhoneSs.SsText.T("pmCountersStale"))
                .TestId("pm_diag_server_stale"));

        // Charge / mémoire / disque.
        if (v.LoadPct is { } lp)
            content.Children.Add(Kit.Text(
                PhoneSs.SsText.F("pmSrvLoad", ("pct", lp)), "Garvora.Text.Body", 2));
        if (v.MemFreePct is { } mp)
            content.Children.Add(Kit.Text(
                PhoneSs.SsText.F("pmSrvMemFree", ("pct", mp)), "Garvora.Text.Body", 2));
        if (v.DiskFreePct is { } dp)
            content.Children.Add(Kit.Text(
                PhoneSs.SsText.F("pmSrvDiskFree", ("pct", dp)), "Garvora.Text.Body", 2));
        if (v.HangsDay is { } hd)
            content.Children.Add(Kit.Text(
                PhoneSs.SsText.F("pmSrvHangs", ("n", hd)), "Garvora.Text.Body", 6)
                .TestId("pm_diag_server_hangs"));
        if (v.LastHangAt is { } lh)
            content.Children.Add(Kit.Caption(
                PhoneSs.SsText.F("pmSrvLastHang", ("time", PbxDiag.Stamp(lh, s.Overview, s.Now))),
                top: 2));

        // The failure caption is appended after whatever values the view still yields instead of
        // replacing them.
        if (s.ServerFailed)
            content.Children.Add(Kit.Caption(PhoneSs.SsText.T("pmWhyUnknown"), 6)
                .TestId("pm_diag_server_unknown"));

        // Erreurs du serveur de l'heure écoulée.
        content.Children.Add(Kit.Label(PhoneSs.SsText.T("pmSrvErrorsHour"), 12));
        var logList = new IdStack().TestId("pm_diag_server_errors");
        // A null Logs means the logs are unknown, which differs from an empty list. An empty list
        // explicitly reports no errors.
        if (s.Logs is null)
            logList.Children.Add(Kit.Caption(PhoneSs.SsText.T("pmWhyUnknown"), 4));
        else if (s.Logs.Count == 0)
            logList.Children.Add(
                Kit.Caption(PhoneSs.SsText.T("pmSrvNoErrors"), 4).TestId("pm_diag_server_no_errors"));
        // The ?? [] fallback makes the loop run zero times when Logs is null. Three entries give
        // three lines shaped "stamp · service · message".
        foreach (var e in s.Logs ?? [])
        {
            var line = Kit.Caption($"{PbxDiag.Stamp(e.Ts, s.Overview, s.Now)} · {e.Service} · {e.Msg}",
                    2);
            // Wrapping keeps long server messages from widening the pane.
            line.TextWrapping = TextWrapping.Wrap;
            logList.Children.Add(line);
        }
        content.Children.Add(logList);

        // The button row lives inside content, so neither retry nor web logs appears in the
        // disabled or first-loading cases.
        var row = new WrapPanel {Margin = new Thickness(0, 8, 0, 0)};
        row.Children.Add(Kit.TextButton(PhoneSs.SsText.T("pmRetry"), "pm_diag_server_reload", _actions.ReloadServer));
        row.Children.Add(Kit.TextButton(
            PhoneSs.SsText.T("pmSrvWebLogs"), "pm_diag_server_web_logs", _actions.WebLogs));
        content.Children.Add(row);
    }
}
