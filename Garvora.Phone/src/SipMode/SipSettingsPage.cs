/*
 * Builds the SIP settings screen: navigation rows that push the lines, peer, gestures and language
 * pages onto the page stack, an error-report switch, a diagnostics card and a sign-in row. Two
 * constructor callbacks link it to its owner: changed runs after a lines or language subpage
 * reports a change, and signIn starts signing in. Render clears Body and rebuilds everything, so
 * it can run again whenever the labels must be refreshed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Ui.P2p;
using Garvora.Phone.Ui.Settings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using static Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui.SipMode;

public sealed class SipSettingsPage : PhonePage
{
    /// <summary>
    /// Called from the sign-in row, and after a lines change leaves no local lines. The returned
    /// task is not awaited.
    /// </summary>
    private Func<Task> _signIn;
    private Action _changed;

    public SipSettingsPage(PhoneHost host, Func<Task> signIn, Action changed)
        : base(host, PhoneScreen.Settings, "sip_settings")
    {
        _signIn = signIn;
        _changed = changed;
    }

    protected override void Render()
    {
        Body.Children.Clear();
        Body.Children.Add(Kit.Group(null, new Control[]
        {
            Kit.NavRow(SaLinesTitle, null, PhoneUiElements.Id(PhoneUiElement.LinesNav), () => Stack?.Push(new SipLinesPage(Host, () =>
            {
                // If the last line was removed and nothing else remains, there is nothing
                // to show a call on. Offer to sign in again.
                _changed();
                // Sign-in is offered only when there are no stored local lines and peer mode is
                // off.
                if (!Host.Local.Store.Any() && !Host.Peer.Enabled) _signIn();
            }))),

            P2pUi.SettingsRow(Host, p => Stack?.Push(p)),
            Kit.NavRow(SaGestures, null, PhoneUiElements.Id(PhoneUiElement.PairGesturesNav), () => Stack?.Push(new GesturesPage(Host))),
            Kit.NavRow(LangTitle, LanguagePage.CurrentLabel(Host), "settings-language", () => Stack?.Push(new LanguagePage(Host, () =>
            {
                // Rebuild rather than relabel: strings set in code are captured at render time.
                _changed();
                // Posted to the dispatcher, so the rebuild runs after the language page's callback
                // has returned.
                WpfCompat.BeginInvoke(Dispatcher, Render);
            }))),
        }, 0));

        // Each toggle writes straight to Host.Prefs. The switch starts from the stored value read
        // at render time.
        Body.Children.Add(Kit.Group(null, [Kit.SwitchRow(SaErrorReports, SaErrorReportsHint, Host.Prefs.AnonymousErrorReports,
            PhoneUiElements.Id(PhoneUiElement.AnonymousHints), on => Host.Prefs.AnonymousErrorReports = on)], 12));
        Body.Children.Add(Kit.Card(Kit.InfoRow(SaDiagTitle, SaTraceHint).TestId(PhoneUiElements.Id(PhoneUiElement.DiagState)), 12));

        Body.Children.Add(Kit.Group(null, [Kit.NavRow(SaSignInGarvora, SaOnbGarvoraHint, "sip_settings_sign_in", () => _signIn())], 12));
        Body.Children.Add(Kit.Caption(SaSignOutKeepsLocal, 12));
    }
}
