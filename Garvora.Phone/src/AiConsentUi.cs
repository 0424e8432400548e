/*
 * Builds the AI consent dialog and stores the user's answer in the consent store that ContactsHub
 * gives for the shell. ShowAsync builds the body, registers the dialog in store.Open while it is
 * visible, and turns the result into a grant, a refusal or a snooze. ShowFromCallAsync and
 * PromptIfNeeded check store state (Open, Prompting, ShouldPrompt) before calling ShowAsync.
 * SettingRow gives a switch that records a refusal at once or reopens the same dialog. The call
 * and background paths both check store.Open before opening anything.
 */
using Avalonia;
using Avalonia.Controls;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>
/// Диалог согласия на функции с ИИ: совмещает экран первого запуска и место, откуда
/// добровольное решение можно принять или отозвать заново.
/// </summary>
static class AiConsentUi
{
    /// <summary>Экран первого запуска: понятный текст, разрешить или «не сейчас».</summary>
    public static async Task<bool> ShowAsync(PhoneShell shell)
    {
        var store = ContactsHub.Of(shell).Consent;
        var body = new StackPanel { MaxWidth = 480, Margin = new Thickness(0, 0, 16, 0) }.TestId(PhoneUiElements.Id(PhoneUiElement.AiConsentDialog));
        body.Children.Add(Kit.Text(PhoneStrings.AiConsentLead, "Garvora.Text.Body"));
        Block(body, "🎙", PhoneStrings.AiConsentWhatTitle, PhoneStrings.AiConsentWhat);
        // The text of the "who" block depends on a boolean flag of the store, which picks one of
        // two provider descriptions.
        Block(body, "🏢", PhoneStrings.AiConsentWhoTitle, store.Yandex ? PhoneStrings.AiConsentWhoYc : PhoneStrings.AiConsentWhoAws);
        Block(body, "💡", PhoneStrings.AiConsentWhyTitle, PhoneStrings.AiConsentWhy);
        body.Children.Add(Kit.Text(PhoneStrings.AiConsentBusiness, "Garvora.Text.Body", top: 12));
        body.Children.Add(Kit.Text(PhoneStrings.AiConsentRefuse, "Garvora.Text.Body", top: 8));

        // The URL is read once, when the dialog is built, so the policy button opens that value
        // even if the store changes later.
        var url = store.PrivacyUrl;
        body.Children.Add(Kit.TextButton(PhoneStrings.AiConsentPolicy, "ai-consent-policy", () =>
        {
            // Открыть в браузере (нужен UseShellExecute); при ошибке — молчим.
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }));

        // With CloseOnBackdrop false, a click outside the dialog cannot end it, so the outcome
        // comes from the dialog's own close paths.
        var dialog = new GarvoraDialog
        {
            Title = "✨ " + PhoneStrings.AiConsentTitle,
            Content = new ScrollViewer { MaxHeight = 520, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, Content = body },
            PrimaryText = PhoneStrings.AiConsentAllow,
            SecondaryText = PhoneStrings.AiConsentNotNow,
            PrimaryTestId = "ai-consent-allow",
            SecondaryTestId = "ai-consent-notnow",
            CloseOnBackdrop = false,
        };
        // Явный отказ — настоящий: выбор запоминается, вернуться можно из настроек.
        var declined = false;
        // The dialog result for this button is false, the same as "not now". The captured declined
        // flag is the only thing that lets the branch below record a real refusal instead of a
        // snooze.
        var decline = Kit.TextButton(PhoneStrings.AiConsentDecline, "ai-consent-decline", () =>
        {
            declined = true;
            dialog.RequestClose(false);
        });
        body.Children.Add(decline);
        // Open is set before the await and cleared in finally, so a thrown exception cannot leave
        // a stale entry. A stale entry would block ShowFromCallAsync and PromptIfNeeded.
        store.Open = dialog;
        bool agreed;
        try
        {
            agreed = await GarvoraDialogs.ShowAsync(shell, dialog);
        }
        finally
        {
            store.Open = null;
        }

        // true leads to Set(true); false with declined leads to Set(false). Any other false leads
        // to Snooze, unless ClosedForCall reports that this dialog instance was closed for a call;
        // then nothing is recorded.
        if (agreed)
            store.Set(true);
        else if (declined)
            store.Set(false);
        else if (!store.ClosedForCall(dialog))
            // «Не сейчас» и кнопка «Назад» — не отказ, а отсрочка: спросим позже.
            store.Snooze();
        // Only an explicit allow returns true. A refusal, a snooze and a close for a call all
        // return false.
        return agreed;
    }

    /// <summary>
    /// То же рукопожатие прямо из звонка; не открывается, если диалог уже показан.
    /// </summary>
    public static async Task<bool> ShowFromCallAsync(PhoneShell shell)
    {
        var store = ContactsHub.Of(shell).Consent;
        // Returns false without showing anything while another consent dialog is registered in
        // Open.
        if (store.Open is not null) return false;

        // Пока диалог открыт, помечено, что вопрос задан во время звонка.
        store.AskedInCall = true;
        try
        {
            return await ShowAsync(shell);
        }
        finally
        {
            store.AskedInCall = false;
        }
    }

    /// <summary>Один блок объяснения с иконкой слева.</summary>
    static void Block(StackPanel body, string icon, string title, string text)
    {
        // The top margin of 12 separates consecutive blocks. The icon is docked left and the title
        // and text stack in the remaining space.
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var mark = new TextBlock
        {
            Text = icon,
            FontSize = 18,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
        };
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        var column = new StackPanel();
        column.Children.Add(Kit.Text(title, "Garvora.Text.Section"));
        column.Children.Add(Kit.Text(text, "Garvora.Text.Body"));
        row.Children.Add(column);
        body.Children.Add(row);
    }

    /// <summary>Фоновый вопрос: показывается, если решения ещё нет и пора спросить.</summary>
    public static void PromptIfNeeded(PhoneShell shell)
    {
        var store = ContactsHub.Of(shell).Consent;
        // Prompting is set synchronously, before the callback is queued, so a second call made
        // before the dispatcher runs returns here instead of queuing a second prompt.
        if (store.Prompting || !store.ShouldPrompt) return;
        store.Prompting = true;
        Garvora.Phone.Compat.WpfCompat.BeginInvoke(shell.Dispatcher, async () =>
        {
            try
            {
                // Both conditions are checked again inside the callback, because a dialog may have
                // opened or a decision been stored between queueing and running.
                if (store.Open is null && store.ShouldPrompt)
                    await ShowAsync(shell);
            }
            finally
            {
                store.Prompting = false;
            }
        });
    }

    /// <summary>Строка переключателя там, где живут прочие рычаги подключения.</summary>
    public static Control? SettingRow(PhoneShell shell, Action changed)
    {
        var store = ContactsHub.Of(shell).Consent;
        var state = store.State;
        // Returns null when AiConsent.SettingVisible hides the row for this state and coach
        // permission, so callers must handle a missing row.
        if (!Garvora.Phone.Coach.AiConsent.SettingVisible(state, store.CoachAllowed)) return null;
        var on = state == Garvora.Phone.Coach.AiConsentState.Granted;

        // Shows the dialog, then calls changed so the caller can react to the new state. Callers
        // below discard the task.
        async Task Open()
        {
            await AiConsentUi.ShowAsync(shell);
            changed();
        }

        var column = new StackPanel();
        column.Children.Add(Kit.SwitchRow("✨ " + PhoneStrings.AiConsentTitle,
            on ? PhoneStrings.AiConsentOn : PhoneStrings.AiConsentOff, on, "ai-consent-setting", next =>
            {
                // Switching off records a refusal at once, with no dialog. Switching on grants
                // nothing by itself: it opens the dialog, and only "allow" there stores consent.
                if (!next)
                {
                    // Выключенное — это решение «нет», а не стёртый вопрос.
                    store.Set(false);
                    changed();
                    return;
                }

                _ = Open();
            }));
        // This button opens the same dialog whatever the current state, so a decision can be
        // reviewed or changed.
        var more = Kit.TextButton(PhoneStrings.AiConsentMore, "ai-consent-more", () => _ = Open());
        more.Margin = new Thickness(8, 0, 0, 4);
        column.Children.Add(more);
        return column;
    }
}
