/*
 * Navigation helpers working on the shell's page stack and its Calls tab.
 */
using Avalonia.Threading;
using Garvora.Phone.Calllog;
using Garvora.Phone.Compat;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui;

// 从通话记录、摘要、详情页互相深入用的入口
public static class CallsPages {
    public static void Detail(PhoneShell shell, LogItem item, bool focusRecording = false, bool stacked = false) {
        // Unless stacked, the page stack is cleared first, so the new page becomes the only one
        // pushed.
        if (!stacked) shell.Pages.PopAll();
        shell.Pages.Push(new CallDetailView(shell, item, focusRecording));
    }

    public static void NumberCard(PhoneShell shell, string number, string? name, string? line,
        bool stacked = false) {
        if (!stacked) shell.Pages.PopAll();
        shell.Pages.Push(new NumberCardView(shell, number, name, line));
    }

    public static void Callbacks(PhoneShell shell) =>
        WithCalls(shell, v => v.ShowCallbacks());

    public static void AllCalls(PhoneShell shell, string number) =>
        WithCalls(shell, v => v.ShowNumber(number));

    private static void WithCalls(PhoneShell shell, System.Action<CallsView> act) {
        shell.OpenTab(PhoneTab.Calls);
        // Posted at Loaded priority so the opened tab is in place before the view is looked up; if
        // CallsView.Of finds none, the action is dropped.
        shell.Dispatcher.BeginInvoke(() => {
            if (CallsView.Of(shell) is { } v) act(v);
        }, DispatcherPriority.Loaded);
    }
}
