/*
 * Builds a read-only card listing each queue group, with its name, extension, work mode, the
 * user's own membership state and live queue figures. Two view switches, one for availability and
 * one for queue stats, decide which caption lines appear, and the always flag forces both on.
 * MemberText turns a membership state and pause reason into display text. Every group gets its own
 * test id, and the card's id follows whichever switch is on.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Phone.Api;
using Garvora.Phone.Compat;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

/// <summary>Read-only queue groups and own membership.</summary>
internal sealed class QueuesCard(PhoneShell shell, bool always = false) : HomeBlock(shell)
{
    protected override void Render()
    {
        var ui = Shell.View;
        var showRow = always || ui.Visible(PhoneUiElement.QueueAvailability, mineDefault: true, queuesDefault: true);
        var showStats = always || ui.Visible(PhoneUiElement.MyQueues, mineDefault: true, queuesDefault: true);
        var data = Home.Queues;
        // Because && binds tighter than ||, the card is hidden when both switches are off, or when
        // HomeRules.ShowQueues rejects the data.
        if (!showRow && !showStats || !HomeRules.ShowQueues(data)) { Content = null; return; }
        var body = new StackPanel();
        body.Children.Add(Kit.Text(PhoneStrings.MyGroups, "Garvora.Text.Title"));
        if (Freshness.Line(Home.QueuesNote, top: 2) is { } note) body.Children.Add(note);
        foreach (var queue in data.Items)
        {
            var block = new StackPanel { Margin = new Avalonia.Thickness(0, 6, 0, 0) };
            block.Children.Add(Kit.Text($"{queue.Name} · {queue.Extension}", "Garvora.Text.Body"));
            // Any Mode other than the exact string "queue" is shown as ring mode.
            var states = new List<string> { queue.Mode == "queue"
                ? PhoneStrings.WorkModeQueue : PhoneStrings.WorkModeRing };
            // The membership line appears only when availability is shown and HomeRules.Member
            // yields a state for this queue's member record.
            if (showRow && HomeRules.Member(queue.Member) is { } member)
                states.Add(MemberText(member, queue.Member));
            if (showStats && queue.Queue is { } stats)
            {
                // Waiting callers, the longest wait, and ready/staffed members.
                var parts = new List<string> { PhoneStrings.WorkQueueWaiting(stats.Waiting) };
                // The longest wait is added only when someone is waiting and the wait is positive.
                // For example, Waiting 0 with LongestWaitSec 40 shows just the waiting and ready
                // parts.
                if (stats.Waiting > 0 && stats.LongestWaitSec > 0)
                    parts.Add(PhoneStrings.WorkQueueLongest(Kit.Duration(TimeSpan.FromSeconds(stats.LongestWaitSec))));
                parts.Add(PhoneStrings.WorkQueueReady(stats.Ready, stats.Staffed));
                states.Add(string.Join(" · ", parts));
            }
            foreach (var state in states) block.Children.Add(Kit.Caption(state));
            body.Children.Add(block.TestId($"queue_{queue.Extension}"));
        }
        // When availability is shown, the card takes the QueueAvailability id even if stats are
        // also shown. It takes the MyQueues id only when the row switch is off.
        Content = Kit.Card(body, top: Top)
            .TestId(showRow
                ? PhoneUiElements.Id(PhoneUiElement.QueueAvailability) : PhoneUiElements.Id(PhoneUiElement.MyQueues));
    }

    /// <summary>
    /// Any state not listed falls to the active text. A pause reason outside the four known values
    /// falls back to the generic paused wording.
    /// </summary>
    private static string MemberText(QueueMemberState state, PhoneQueueMember member) => state switch
    {
        QueueMemberState.Offline => PhoneStrings.WorkMemberOff,
        QueueMemberState.Paused => PhoneStrings.WorkMemberPaused(member.PauseReason switch
        {
            "self" => PhoneStrings.WorkPauseSelf,
            "owner" => PhoneStrings.WorkPauseOwner,
            "hours" => PhoneStrings.WorkPauseHours,
            "dnd" => PhoneStrings.WorkPauseDnd,
            _ => PhoneStrings.WorkPresencePaused,
        }),
        QueueMemberState.OutsideHours => PhoneStrings.WorkMemberOffHours,
        _ => PhoneStrings.WorkMemberActive,
    };
}
