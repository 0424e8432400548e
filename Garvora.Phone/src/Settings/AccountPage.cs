using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Peer.Events;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Discovery;
using Garvora.Phone.Strings;
using Garvora.UI.Controls;
using Garvora.Phone.Ui;
using Garvora.Phone.UiModel;

namespace Garvora.Phone.Ui.Settings;

/// <summary>
/// «Вход»: кто вошёл и куда, остальные отделения и выйти.
/// </summary>
public sealed class AccountPage : PhonePage
{
    readonly Func<Task>? _switchLocation;
    readonly Func<Task>? _signOut;
    string? _notice;

    public AccountPage(PhoneShell shell, Func<Task>? switchLocation, Func<Task>? signOut = null)
        : base(shell, PhoneScreen.Account, "account_screen")
    {
        _switchLocation = switchLocation;
        _signOut = signOut;
        // Subscribing only while loaded keeps the hub from holding a page that is off screen and
        // from re-rendering it after it has left.
        Loaded += (_, _) => Host.BrandHub.Changed += OnBrands;
        Unloaded += (_, _) => Host.BrandHub.Changed -= OnBrands;
    }

    /// <summary>
    /// Changed may fire off the UI thread, so Render is queued on the page dispatcher.
    /// </summary>
    void OnBrands() => WpfCompat.BeginInvoke(Dispatcher, Render);

    protected override void Render()
    {
        Body.Children.Clear();
        var data = Host.Connector.Account;

        Body.Children.Add(Kit.Group("account_who", [
            Kit.InfoRow(PhoneStrings.AppAccountTitle,
                data is null ? PhoneStrings.AppNotSignedIn : PhoneStrings.AppSignedInAs(data.DisplayName ?? data.LocationName)),
            // Админ отправил устройство в другой филиал — новый вход тоже здесь виден, а не только внутри развёрнутого Телефона.
            data is null ? null : Kit.InfoRow(PhoneStrings.ThisPhone, string.Join(" · ",
                new[] { data.LocationName, PhoneStrings.InternalNumber(data.Extension) }.Where(s => !string.IsNullOrEmpty(s))))], 0));
        // When nobody is signed in, only the "who" group is shown; every other block needs an
        // account.
        if (data is null) return;
        foreach (var block in PhoneScreens.Blocks(Screen))
        {
            var control = Block(block);
            if (control is not null) Body.Children.Add(control);
        }
    }

    Control? Block(PhoneScreenItem block) => block.TestId switch
    {
        "account.brands" => BrandsBlock(),
        "account.brandDisconnect" => DisconnectBlock(),
        "account_device_disconnect" => Kit.Group(null, [
            Kit.NavRow(PhoneStrings.AppConnectAnother, null, "settings-switch-location", () => SettingsPage.SwitchLocationAsync(Shell, _switchLocation)),
            Host.Connector.Account is { } account ? Kit.NavRow(PhoneStrings.DisconnectFromPlace(account.LocationName), null, "account_device_disconnect", () => Shell.DisconnectThisAsync()) : null], 12),
        "account.signOutAll" => SignOutAllBlock(),
        _ => null,
    };

    /// <summary>Несколько брендов или спорный — показать, иначе «Компаний нет».</summary>
    IReadOnlyList<BrandOutcome> BrandList(out (Garvora.Core.Config.BrandCircuit Circuit, IReadOnlyList<string> Names)? question)
    {
        question = Host.BrandHub.ConsentQuestion(brandChanged: true);
        var shown = Host.BrandHub.Visible();
        // An empty list means a single brand or none, with no pending consent and no multi-brand
        // mode; BrandsBlock then hides itself.
        if (shown.Count <= 1 && question is null && !Host.MultiBrand) return Array.Empty<BrandOutcome>();
        return shown;
    }

    /// <summary>Мест владельца этого бренда — строка показывает их число, как в двойнике.</summary>
    int PlacesOf(string brand) => Host.Connector.Lines
        .Count(l => Host.BrandOfPlace(l.OwnerId, l.LocationId) == brand);

    Control? BrandsBlock()
    {
        var shown = BrandList(out var question);
        // The block stays only if it has brands to list or a consent question to ask.
        if (shown.Count == 0 && question is null) return null;

        var children = new List<Avalonia.Controls.Control>
        {
            // Якорь: авторизованная ходьба открывает или возвращает Аккаунт, строка по якорю
            // находит нужный вход и статус вместе с диагностикой.
            Kit.Label(PhoneStrings.MbAccountBrands, 8).TestId(BrandRows.Anchor(PhoneUiElement.AccountBrands)),
        };
        foreach (var outcome in shown)
        {
            var status = outcome.Status == BrandStatus.Present
                ? PhoneStrings.MbAccountBrandPlaces(PlacesOf(outcome.Brand))
                : BrandRows.StatusText(outcome, Host.BrandHub.State.Running);
            // Диагностика адресует этот вход по якорю бренда: «бренд admin.example (войти)».
            var info = Kit.InfoRow(outcome.Brand, status);
            // This assumes the first child of the info row is the title text. If it is not, the
            // row keeps no anchor and no automation name.
            if (info.Children.Count > 0 && info.Children[0] is TextBlock label)
            {
                label.TestId(BrandRows.Anchor(PhoneUiElement.AccountBrand, outcome.Brand));
                AutomationProperties.SetName(label, status is null ? outcome.Brand : $"{outcome.Brand} · {status}");
            }
            children.Add(info);
            // Только предложенные, то есть уже проверенные бренды. Пользователь сам адресует
            // чужие домены, чтобы не приглашать случайный сайт слева.
            if (Garvora.Phone.Discovery.BrandHub.SignInOffered(outcome) && !Host.BrandHub.State.Running)
            {
                var brand = outcome.Brand;
                var signIn = BrandRows.SignIn(brand, pw => Host.BrandHub.SignInBrandAsync(brand, pw), "account-brand-signin");
                signIn.Margin = new Avalonia.Thickness(16, 0, 16, 8);
                children.Add(signIn);
            }
            // Вошёл, но выгорание закрыло отделения: нет задания, таймера и освежения, до
            // перезапуска сотрудник встаёт спиной к диагностике. Дать повтор с родовым знаком
            // выгорания сотруднику и устойчивым якорем диагностике.
            if (outcome.Status == BrandStatus.Burnt && !Host.BrandHub.State.Running)
            {
                var reconnect = BrandRows.Reconnect(outcome.Brand, ReconnectAsync,
                    BrandRows.Anchor(PhoneUiElement.AccountBrandReconnect, outcome.Brand));
                reconnect.Margin = new Avalonia.Thickness(16, 0, 16, 8);
                children.Add(reconnect);
            }
        }
        // The consent button sets consent for that circuit and then starts the brands. The start
        // is not awaited, so the click returns at once.
        if (question is { } asked)
        {
            var consent = Kit.TextButton(PhoneStrings.MbConsentQuestion(string.Join(", ", asked.Names)),
                "account-brand-consent", () =>
                {
                    Host.BrandHub.SetConsent(asked.Circuit, true);
                    _ = Host.StartBrandsAsync(null);
                });
            consent.Margin = new Avalonia.Thickness(16, 0, 16, 8);
            children.Add(consent);
        }
        // The notice survives re-renders until a reconnect clears it.
        if (_notice is { } notice) children.Add(Kit.Caption(notice, 4).TestId("account-brand-notice"));
        return Kit.Group(PhoneUiElements.Id(PhoneUiElement.AccountBrands), children, 12);
    }

    /// <summary>Один бренд можно отвязать без выхода из остальных ладоней.</summary>
    Control? DisconnectBlock()
    {
        var shown = BrandList(out _);
        // A brand counts if it is present or still owns at least one line. With fewer than two
        // such brands no unlink rows are shown, so a lone brand cannot be unlinked here.
        var rows = shown.Where(o => o.Status == BrandStatus.Present || PlacesOf(o.Brand) > 0).ToList();
        if (rows.Count < 2) return null;
        var buttons = rows.Select(o => Kit.NavRow(PhoneStrings.MbBrandDisconnect(o.Brand), null,
            BrandRows.Anchor(PhoneUiElement.AccountBrandDisconnect, o.Brand),
            () => _ = DisconnectAsync(o.Brand))).ToList();
        return Kit.Group(PhoneUiElements.Id(PhoneUiElement.AccountBrandDisconnect), buttons, 12);
    }

    async Task ReconnectAsync(string brand)
    {
        // The old notice is cleared first so that the re-render after the reconnect does not show
        // a stale disconnect message.
        _notice = null;
        await Host.BrandHub.ReconnectAsync(brand);
        Render();
    }

    async Task DisconnectAsync(string brand)
    {
        await Host.DisconnectBrandAsync(brand);
        // The notice is set only after the disconnect has returned. If it throws, neither the
        // notice nor the re-render happens.
        _notice = PhoneStrings.MbBrandDisconnected(brand);
        Render();
    }

    /// <summary>Выход из всех бренд до входа, а не повтор десктопного сброса; занятые звонки не
    /// обрываются, сначала кнопка доступна, выход проверяет, не появился ли разговор в гонке.</summary>
    Control? SignOutAllBlock()
    {
        if (_signOut is null || !Host.MultiBrand) return null;
        // This is read once per Render. A call that starts later does not disable the button until
        // the next render.
        var inCall = Host.Engine?.Calls.Any(c => c.IsActive) == true;
        var button = Kit.TextButton(PhoneStrings.MbSignOutAll, BrandRows.Anchor(PhoneUiElement.AccountSignOutAll), async () =>
        {
            if (!await GarvoraDialogs.ConfirmIrreversibleAsync(Shell, PhoneStrings.SignOutConfirm,
                    PhoneStrings.MbSignOutAllConfirm, PhoneStrings.SignOut, "account-sign-out-all-confirm")) return;
            // The page stack is emptied before signing out so that no page stays open over a
            // session that is ending.
            Shell.Pages.PopAll();
            await _signOut();
        });
        // Деактивацию проверяет вывод строки, уже стоящая кнопка остаётся доступной.
        button.IsEnabled = !inCall;
        button.Margin = new Avalonia.Thickness(16, 8, 16, 8);
        button.SetResourceReference(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty,
            "Garvora.Brand.Danger.Brush");
        return Kit.Group(PhoneUiElements.Id(PhoneUiElement.AccountSignOutAll), [button], 12);
    }
}
