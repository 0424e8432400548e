using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Settings;
using Garvora.Phone.Strings;
using Garvora.Phone.Transfer;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// «Мой язык автопереводчика»: main sheet row → this page. Type to search (code + native
/// name, the same matching the peer's list uses), tap to save, back to return. The last
/// picks are pinned to the top — the languages people share with the same people, so the
/// common ones are one tap away.
/// </summary>
/// <remarks>
/// Reading is free and writing needs the policy, so the under-age state is shown, not
/// hidden: everything renders, the rows refuse (and say so) until the parents relax it —
/// a control that seems to work but silently doesn't is the failure mode.
/// </remarks>
public sealed class TranslateLangPage : PhonePage
{
    private readonly WpfTextBox _search = new() { FontSize = 16d, MinHeight = 36d };
    private readonly StackPanel _list = new();
    private Dictionary<string, string> _names = new();
    private bool _saving;

    public TranslateLangPage(PhoneShell shell) : base(shell, PhoneScreen.TranslateLang, "translate-picker")
    {
        _search.TestId("translate-search").A11yName(PhoneStrings.CtrSearch);
        _search.TextChanged += (_, _) => RenderList();
    }

    protected override string PageTitle => PhoneStrings.CtrSetLangTitle;

    private XferHub Hub => XferHub.Of(Shell);

    protected override void Render()
    {
        Body.Children.Clear();
        var ui = CallTranslateHub.UiTagOf(Host);
        // Labels depend on the UI language, so they are rebuilt on every render. RenderList looks
        // up every listed code here, so a code missing from All would throw.
        _names = CallTranslateLanguages.All.ToDictionary(l => l.Code, l => CallTranslateLogic.Label(l, ui));

        Body.Children.Add(Kit.Caption(PhoneStrings.CtrSearch, 0d));
        Body.Children.Add(_search);
        Body.Children.Add(_list);
        Body.Children.Add(Kit.Caption(PhoneStrings.CtrSetLangHint));
        RenderList();
        // 没了这一焦点，选语种得先摸一下搜索框 —— 而视障用户感知不到它需不需要。
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => _search.Focus());
    }

    private void RenderList()
    {
        _list.Children.Clear();
        var my = Hub.Lang;
        // With no language state from the hub yet, the list stays empty.
        if (my is null) return;
        // Render replaces _names, so the lambda captures the dictionary in use for this pass.
        var labels = _names;
        var pick = CallTranslateLogic.Pick(
            new PrefsTranslateMemory(Host.Prefs, () => Host.Sub).Recent,
            _search.Text, l => labels[l.Code]);

        // 跟随位置只在不搜索时出现 — 搜索态里它不提供任何信息。
        if (_search.Text.Trim().Length == 0)
            _list.Children.Add(Row(
                PhoneStrings.CtrSetLangAsLocation(CallTranslateHub.Of(Shell).LangName(my.Default)),
                selected: my.Lang is null, "translate-lang-default",
                my.Default));
        // The section headings appear only when there are recent picks.
        if (pick.Recent.Count > 0)
        {
            _list.Children.Add(Kit.Label(PhoneStrings.CtrRecent));
            foreach (var l in pick.Recent)
                _list.Children.Add(Row(labels[l.Code], l.Code == my.Lang,
                    PhoneTranslateModel.AnchorLang(l.Code) + "-recent", l.Code, l.Code));
            _list.Children.Add(Kit.Label(PhoneStrings.CtrAllLangs));
        }
        foreach (var l in pick.All)
            _list.Children.Add(Row(labels[l.Code], l.Code == my.Lang,
                PhoneTranslateModel.AnchorLang(l.Code), l.Code, l.Code));
        if (pick.All.Count == 0)
            _list.Children.Add(Kit.Caption(PhoneStrings.CtrNoMatch));
    }

    /// <summary>
    /// Code defaults to null, which is what the location row saves: a null Lang means "follow
    /// location", which is also how that row is marked selected.
    /// </summary>
    private Button Row(string title, bool selected, string testId, string flag, string? code = null) =>
        CallTranslateSheet.LangRow(title, selected, testId, flag, () => _ = PickAsync(code));

    private async Task PickAsync(string? code)
    {
        // Taps that arrive while a save is in flight are dropped, so only one SetLangAsync runs at
        // a time.
        if (_saving) return;
        _saving = true;
        var failure = await Hub.SetLangAsync(code);
        _saving = false;
        // Only success leaves the page; on failure it stays open so the user can retry.
        if (failure is null) { Stack?.Pop(this); return; }
        // 403 — 还没到改这一项的年龄很可能: 那是用户该看到的事实, 不是接口坏了。
        GarvoraToasts.Show(Shell, failure.Status is 403
            ? PhoneStrings.CtrSetLangReadOnly : PhoneStrings.CtrSetLangFailed);
    }
}
