/*
 * Shows business hours and voicemail as two forms built over one shared setup store, which loads
 * on demand. The store's Changed event redraws the pane, and its Message keys are shown as
 * localized toasts. Draw shows a status message instead of the forms until the store reports a
 * state other than loading, unavailable or revoked.
 */
using Avalonia.Controls;
using Garvora.Phone.Manage.Pbx;
using Garvora.Phone.Ui.SelfServe;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
namespace Garvora.Phone.Ui.PbxManage;
/// <summary>
/// Часы работы и голосовая почта: две формы (<see cref="PmHoursForm"/>, <see cref="PmVoicemailForm"/>)
/// над общим хранилищем настройки. Загрузка запрашивается при показе, пока данные не готовы.
/// </summary>
internal sealed class RuleHoursScreenPane
{
    public RuleHoursScreenPane(PmRuleActions a, PmSetupStore store, System.Action<string> toast)
    {
        Root = new StackPanel { Margin = new(16, 8, 16, 16) };
        _a = a;
        _store = store;
        _hours = new PmHoursForm(store, false, a.Why, a.OpenWeb, Draw);
        _voicemail = new PmVoicemailForm(store, false, a.Why, Draw);
        store.Changed += Draw;
        store.Message += key => toast(SsText.T(key));
    }

    public StackPanel Root { get; }
    public const string HeaderBack = "\xF15C";
    readonly PmRuleActions _a;
    readonly PmSetupStore _store;
    readonly PmHoursForm _hours;
    readonly PmVoicemailForm _voicemail;
    /// <summary>
    /// Set by the first Render and cleared by Wipe, so the next Render after a wipe reloads even if
    /// the store was loaded.
    /// </summary>
    bool _requested;

    public void Render(PmRuleView v)
    {
        // Besides the first showing, every Render while the store is not Loaded starts another
        // reload. The call is not awaited; the result arrives later through the Changed redraw.
        if (!_requested || _store.Load != PbxHubLoad.Loaded)
        {
            _requested = true;
            _store.ReloadAsync();
        }
        Draw();
    }

    public void Wipe()
    {
        _requested = false;
        _store.Wipe();
    }

    void Draw()
    {
        Root.Children.Clear();
        Root.Children.Add(PmKit.Title(SsText.T("pmRuleHoursTitle")));
        // Each of the three handled states shows its message and returns early. Any other state
        // falls through to both forms.
        switch (_store.Load)
        {
            case PbxHubLoad.Loading:
                Root.Children.Add(Kit.Caption(SsText.T("pmLoading"), 8));
                return;
            case PbxHubLoad.Unavailable:
                Root.Children.Add(Kit.Text(SsText.T("pmErrOffline"), "Garvora.Text.Body", 8));
                Root.Children.Add(Kit.TextButton(SsText.T("pmRetry"), "pm_rule_hours_retry", () => _store.ReloadAsync()));
                return;
            case PbxHubLoad.AccessRevoked:
                Root.Children.Add(Kit.Text(SsText.T("pmErrAccessRevoked"), "Garvora.Text.Body", 8));
                return;
        }
        Root.Children.Add(_hours.Build().TestId(PhoneUiElements.Id(PhoneUiElement.PmRuleHours)));
        Root.Children.Add(_voicemail.Build().TestId(PhoneUiElements.Id(PhoneUiElement.PmRuleVoicemail)));
    }
}
