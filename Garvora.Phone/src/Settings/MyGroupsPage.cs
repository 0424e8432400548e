/*
 * Shows every group the user belongs to, built from the shared HomeData queue data and rebuilt
 * whenever that data changes. Attach and Detach add and remove the Changed handler, and Render
 * rebuilds the body from the screen's declared blocks. On a first render with no queue data, it
 * shows a loading caption, starts one refresh and renders again afterwards.
 */
using Avalonia.Controls;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui.Settings;

/// <summary>Your groups: every group you belong to, on its own. Reads the same
/// shared queue data the Home queues card does; the header's refresh reloads it.</summary> 
public sealed class MyGroupsPage : PhonePage
{
    // Ask for the data on first show if nobody has yet.
    private bool _asked;

    public MyGroupsPage(PhoneShell shell) : base(shell, PhoneScreen.MyGroups, "my_groups_screen") { }

    public override Action? HeaderAction(PhoneScreenAction a) =>
        a.Action == "refresh" ? () => HomeData.For(Shell).RefreshAsync() : null;

    protected override void Attach() => HomeData.For(Shell).Changed += OnChanged;

    protected override void Detach() => HomeData.For(Shell).Changed -= OnChanged;

    /// <summary>
    /// Posts Render to the dispatcher instead of calling it directly, so the rebuild runs on the UI
    /// thread.
    /// </summary>
    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    protected override void Render()
    {
        Body.Children.Clear();
        var q = HomeData.For(Shell).Queues;
        // _asked allows only one automatic refresh. If Queues is still null afterwards, rendering
        // falls through to the blocks with null.
        if (q is null && !_asked)
        {
            _asked = true;
            Body.Children.Add(Kit.Caption(UiStrings.Loading));
            // The continuation also runs when the refresh faults, so the loading caption is always
            // replaced.
            _ = HomeData.For(Shell).RefreshAsync().ContinueWith(_ => Dispatcher.BeginInvoke(Render),
                                                                 TaskScheduler.Default);
            return;
        }
        foreach (var block in PhoneScreens.Blocks(Screen))
        {
            switch (block.TestId)
            {
                case "no_groups":
                    // This test and the one under home.groups use the same q, so exactly one of
                    // the two blocks appears.
                    if (!HomeRules.ShowQueues(q))
                        Body.Children.Add(Kit.Text(PhoneStrings.NoGroups, "Garvora.Text.Body")
                            .TestId("no_groups"));
                    break;
                case "home.groups":
                    if (HomeRules.ShowQueues(q))
                        Body.Children.Add(new QueuesCard(Shell, always: true));
                    break;
            }
        }
    }
}
