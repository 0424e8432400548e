using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Garvora.Phone.UiModel;

namespace Garvora.Tests.Phone.Log;

/// <summary>I1-I3: the number card, its CRM link and a new client card, against the cloud stand-in.</summary>
public class NumberCardTests
{
    static string NewNumber() => "+4930" + Random.Shared.Next(1_000_000, 9_999_999);

    /// <summary>I1 from the call-log row menu; the seed's book entry, the CRM card, or no card at all.</summary>
    [AvaloniaTheory]
    [InlineData("pbx_pbx-seed-3", "Vegetables, orders before 10:00", false)]
    [InlineData("pbx_pbx-seed-1", "Müller GmbH", false)]
    [InlineData("pbx_pbx-seed-2", "+491761234567", true)]
    public async Task The_row_menu_opens_the_number_card(string row, string shown, bool noCrmCard)
    {
        using var phone = new Phone();
        await LogUi.ShellAsync(phone, PhoneTab.Calls);
        await LogUi.RowAsync(phone, row);
        LogUi.MenuClick(phone, row, "row_action_number_card");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "number_card_crm") is not null);
        Assert.True(LogUi.Shows(phone, shown) || LogUi.Find<TextBox>(phone, "number_card_description")?.Text == shown);
        Assert.Equal(noCrmCard, LogUi.Find<Control>(phone, "number_card_crm_none") is not null);
    }

    /// <summary>I2: a number without a card is linked to a CRM entity found by name.</summary>
    [AvaloniaFact]
    public async Task A_number_is_linked_to_the_crm_entity_the_user_picks()
    {
        using var phone = new Phone();
        var shell = await LogUi.ShellAsync(phone);
        shell.OpenNumberCard(NewNumber(), "", "");
        await LogUi.ClickWhenShown(phone, "number_card_crm_link");
        await LogUi.Until(phone, () => LogUi.Find<TextBox>(phone, "number_card_crm_q") is not null);
        LogUi.Find<TextBox>(phone, "number_card_crm_q")!.Text = "Eva";
        await LogUi.ClickWhenShown(phone, "number_card_crm_hit");
        await LogUi.ClickWhenShown(phone, "number_card_crm_confirm_yes");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "number_card_crm_none") is null && LogUi.Find<Control>(phone, "number_card_crm_search") is null);
        Assert.True(LogUi.Shows(phone, "Eva Schmidt"));
    }

    /// <summary>I2 error path: the number already belongs to another card, the cloud refuses the link.</summary>
    [AvaloniaFact]
    public async Task A_link_the_cloud_refuses_shows_a_failure_and_keeps_the_old_card()
    {
        using var phone = new Phone();
        var shell = await LogUi.ShellAsync(phone);
        shell.OpenNumberCard("+4930555111", "", "");
        await LogUi.ClickWhenShown(phone, "number_card_crm_link");
        await LogUi.Until(phone, () => LogUi.Find<TextBox>(phone, "number_card_crm_q") is not null);
        LogUi.Find<TextBox>(phone, "number_card_crm_q")!.Text = "Eva";
        await LogUi.ClickWhenShown(phone, "number_card_crm_hit");
        await LogUi.ClickWhenShown(phone, "number_card_crm_confirm_yes");
        await LogUi.Until(phone, () => LogUi.Find<TextBlock>(phone, "number_card_crm_note") is not null);
        Assert.True(LogUi.Shows(phone, "Müller GmbH"));
        Assert.False(LogUi.Shows(phone, "Eva Schmidt"));
    }

    /// <summary>I3: a new client card is created for a number and shows on the card.</summary>
    [AvaloniaFact]
    public async Task A_client_card_is_created_for_the_number()
    {
        using var phone = new Phone();
        var shell = await LogUi.ShellAsync(phone);
        var name = "Client " + Guid.NewGuid().ToString("N")[..6];
        shell.OpenNumberCard(NewNumber(), "", "");
        await LogUi.ClickWhenShown(phone, "number_card_crm_create");
        await LogUi.Until(phone, () => LogUi.Find<TextBox>(phone, "number_card_crm_name") is not null);
        LogUi.Find<TextBox>(phone, "number_card_crm_name")!.Text = name;
        await LogUi.ClickWhenShown(phone, "number_card_crm_create_do");
        await LogUi.Until(phone, () => LogUi.Find<Control>(phone, "number_card_crm_form") is null && LogUi.Shows(phone, name));
        Assert.Null(LogUi.Find<Control>(phone, "number_card_crm_none"));
    }
}
