/*
 * Renders an intercom talk session as a page and turns push-to-talk input into calls on the
 * session. Pointer press and release on the button, or a held Space key, go through Hold, which
 * forwards only real down/up changes to TalkSession.Ptt. Window deactivation, focus loss, hiding,
 * unloading and closing all force a release, so the session is not left transmitting. Each session
 * Changed event queues a single dispatcher render. That render rebuilds the top and bottom panels
 * from the session's view while keeping the focused control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.CallTranslate;
using Garvora.Phone.Compat;
using Garvora.Phone.Intercom;
using Garvora.UI.Controls;
using Garvora.Voip.Intercom;
using S = Garvora.Phone.Strings.PhoneStrings;

namespace Garvora.Phone.Ui
{
    /// <summary>Intercom talk+translate screen. This page only RENDERS the <see cref="TalkSession"/> (which
    /// owns ALL logic). PTT must use Avalonia PointerPressed/PointerReleased only — never a Click event
    /// (Click never fires for a button you press-and-hold across releases).</summary>
    public sealed class TalkScreenPage : StackPage
    {
        /// <summary>
        /// _held is the last state sent to the session, _keyHeld marks a Space press in progress,
        /// _picking shows the language sub-view and _queued is set while a render is pending.
        /// </summary>
        readonly PhoneShell _shell;
        readonly TalkSession _s;
        readonly StackPanel _body = new(), _top = new(), _pttBox = new() { IsVisible = false }, _bottom = new();
        readonly Button _ptt;
        readonly TextBlock _pttText = Kit.Text("", "Garvora.Text.Title");
        bool _held, _keyHeld; Window? _win; bool _picking; bool _queued;

        public static void Open(PhoneShell shell, TalkSession s)
        {
            // A session gets at most one screen from here: if its page is already on the stack,
            // every page above it is popped instead of pushing a second one.
            var existing = shell.Pages.Pages.OfType<TalkScreenPage>().FirstOrDefault(p => p._s == s);
            if (existing != null) { while (shell.Pages.Top is StackPage top && top != existing) shell.Pages.Pop(top); return; }
            var page = new TalkScreenPage(shell, s);
            shell.Pages.Push(page);
        }

        TalkScreenPage(PhoneShell shell, TalkSession s)
        {
            _shell = shell; _s = s;
            Title = S.CtrTkTitle;
            this.TestId("talk-screen");

            Content = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new Border { MaxWidth = 720, Padding = new Thickness(16, 12, 20, 24), Child = _body } };
            _body.Children.Add(_top); _body.Children.Add(_pttBox); _body.Children.Add(_bottom);

            _ptt = new Button { Content = _pttText, MinHeight = 96, Margin = new Thickness(0, 16, 0, 0) };
            _ptt.SetResourceReference(Button.StyleProperty, "Garvora.Style.PrimaryButton");
            // Tunnel routing handles the press before the button's own handling, and capturing the
            // pointer makes the release come back here even if the pointer has moved off the
            // button.
            _ptt.AddHandler(InputElement.PointerPressedEvent, (_, e) => { Hold(true); e.Pointer.Capture(_ptt); e.Handled = true; }, RoutingStrategies.Tunnel);
            _ptt.AddHandler(InputElement.PointerReleasedEvent, (_, e) => { Hold(false); e.Pointer.Capture(null); e.Handled = true; }, RoutingStrategies.Tunnel);
            // Losing capture, for example to another control, ends the transmission just like a
            // release.
            _ptt.PointerCaptureLost += (_, _) => Hold(false);
            AutomationProperties.SetHelpText(_ptt, S.CtrIcTalkHint);
            _pttBox.Children.Add(_ptt.TestId("talk-ptt"));

            // Space key as a hardware PTT (held triggers key auto-repeat, so track that we're already
            // holding and release on key-up or focus loss).
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Space does nothing in hands-free mode, after the session has ended or while the PTT
                // button is hidden (the language picker), so it still reaches the focused button.
                if (e.Key != Key.Space || _s.View.Handsfree || _s.View.Ended != null || !_pttBox.IsVisible) return;
                // Key auto-repeat sends repeated KeyDown events, so only the first one starts
                // talking.
                if (!_keyHeld) Hold(true);
                _keyHeld = true; e.Handled = true;
            }, RoutingStrategies.Tunnel);
            AddHandler(InputElement.KeyUpEvent, (_, e) =>
            {
                if (e.Key != Key.Space || !_keyHeld) return;
                _keyHeld = false; Hold(false); e.Handled = true;
            }, RoutingStrategies.Tunnel);
            // The window is kept so the Deactivated handler can be removed on unload. Switching to
            // another window stops a Space or pointer hold that would otherwise never get its up
            // event.
            Loaded += (_, _) => { _win = TopLevel.GetTopLevel(this) as Window; if (_win != null) _win.Deactivated += OnDeactivated; };
            Unloaded += (_, _) => { if (_win != null) _win.Deactivated -= OnDeactivated; _win = null; Release(); };

            // Several changes in a row lead to a single Render, because Queue skips scheduling
            // while one is already pending.
            _s.Changed += _ => Queue();
            Render();
        }

        void Queue()
        {
            if (_queued) return;
            _queued = true;
            // The flag is cleared before rendering, so a change raised during Render schedules a
            // new pass.
            Dispatcher.BeginInvoke(() => { _queued = false; Render(); });
        }

        void OnDeactivated(object? sender, EventArgs e) => Release();

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // If keyboard focus leaves the page while Space is down, the KeyUp may never arrive
            // here, so the hold ends now.
            if (change.Property == InputElement.IsKeyboardFocusWithinProperty && change.NewValue is bool focused && !focused && _keyHeld)
            {
                _keyHeld = false;
                Hold(false);
            }
            // The _ptt check skips visibility changes that arrive before the constructor has
            // created the button.
            if (change.Property == IsVisibleProperty && change.NewValue is bool visible && !visible && _ptt != null) Release();
        }

        void Release() { _keyHeld = false; Hold(false); }

        void Hold(bool down)
        {
            // This makes repeated calls harmless: Release after a pointer release, or a second
            // press from Space, sends nothing new to the session.
            if (_held == down) return;
            _held = down;
            _s.Ptt(down);
        }

        protected override void OnClosed()
        {
            // Ptt(false) is sent even if Release sent nothing, and the host's talk is closed only
            // when it still belongs to this page's session.
            Release(); _s.Ptt(false);
            if (_shell.Host.Talk?.Session == _s) _shell.Host.Talk.Close();
        }

        void Render()
        {
            // Every control is rebuilt on each render, so focus is captured first and restored
            // afterwards, or keyboard users would lose their place.
            var focus = IntercomFocus.Capture(this);
            _top.Children.Clear(); _bottom.Children.Clear(); Fill(); IntercomFocus.Restore(this, focus);
        }

        /// <summary>
        /// The order matters: an ended session and the language picker each show their own content,
        /// hide PTT and return before the normal layout. The PTT box is never cleared; only its
        /// visibility changes.
        /// </summary>
        void Fill()
        {
            var v = _s.View;
            if (v.Group)
            {
                var gname = v.GroupName;
                if (gname is { Length: > 0 }) _top.Children.Add(Kit.Text(gname, "Garvora.Text.Title"));
            }
            // ─── session over ───
            if (v.Ended is string end)
            {
                // The "left" reason gets its own message; any other reason is mapped to an error
                // key and shown as that error text.
                _top.Children.Add(Kit.Text(end == "left" ? S.CtrTkErrGone : TalkUi.Error(TalkKeys.ErrorKey(end)), "Garvora.Text.Body", 12).TestId("talk-ended"));
                _top.Children.Add(TalkFeedView(v));
                HidePtt(); return;
            }
            // ─── language picker (sub-view) ───
            if (_picking)
            {
                _top.Children.Add(Kit.TextButton("‹ " + S.CtrTkTitle, "talk-lang-back", () => { _picking = false; Render(); }));
                var list = new StackPanel();
                foreach (var l in CallTranslateLanguages.All)
                {
                    // Only languages that IcomLink accepts as wire languages are offered.
                    if (!IcomLink.IsWireLang(l.Code)) continue;
                    // The current language is marked with a check. Choosing one closes the picker,
                    // sets the language on the session and renders again.
                    var b = Kit.TextButton((l.Code == v.MyLang ? "✓ " : "") + l.SelfName, "talk-lang-" + l.Code, () => { _picking = false; _s.SetLang(l.Code); Render(); });
                    b.HorizontalContentAlignment = HorizontalAlignment.Left;
                    AutomationProperties.SetName(b, CallTranslateLogic.Label(l, TalkUi.UiTag));
                    list.Children.Add(b);
                }
                _top.Children.Add(list.TestId("talk-lang-list"));
                HidePtt(); return;
            }
            // ─── members ───
            var members = new List<Control>();
            foreach (var m in v.Members)
            {
                // Any presence other than Online or Declined is shown as offline.
                var state = m.State switch { TalkPresence.Online => S.CtrTkOnLine, TalkPresence.Declined => S.CtrTkDeclined, _ => S.CtrTkOffLine };
                var nm = (m.Me ? S.CtrIcMe : m.Name) + (m.OnAir ? " 🎙" : "");
                var row = new StackPanel { Margin = new Thickness(0, 4, 0, 4) };
                row.Children.Add(Kit.Text(nm, "Garvora.Text.Body"));
                row.Children.Add(Kit.Caption(state + (m.Lang is { Length: > 0 } ml ? " · " + TalkUi.LangName(ml) : "")));
                members.Add(row.TestId("talk-member-" + m.Id));
            }
            _top.Children.Add(Kit.Section(null, "talk-members", members));
            // ─── pending status ───
            if (v.Waiting) { _top.Children.Add(Kit.Text(S.CtrTkWaiting, "Garvora.Text.Body", 12).TestId("talk-waiting")); var ringBtn = Kit.TextButton(S.CtrTkRing, "talk-ring", () => _s.RingAsync()); ringBtn.HorizontalAlignment = HorizontalAlignment.Left; _top.Children.Add(ringBtn); }
            if (v.Connecting) _top.Children.Add(Kit.Caption(S.CtrIcConnecting, 6));
            if (v.ErrorKey is string ek) _top.Children.Add(Kit.Colored(Kit.Caption(TalkUi.Error(ek), 6), "Garvora.Brand.Danger.Brush").TestId("talk-error"));
            if (v.NoRight) _top.Children.Add(Kit.Caption(S.CtrTkNoRight, 6).TestId("talk-no-right"));
            else if (v.SameLang) _top.Children.Add(Kit.Caption(S.CtrTkSameLang, 6).TestId("talk-same-lang"));
            // ─── PTT button ───
            if (v.Handsfree) HidePtt();
            else
            {
                // The floor is busy only when someone other than me holds it. For example, with
                // FloorId "b" and Me "a", the button shows the busy text with b's name. A null
                // FloorId shows the normal talk label.
                var busyFree = v.FloorId is { } fl && fl != v.Me;
                _pttText.Text = busyFree ? S.CtrTkFloorBusy(v.FloorName ?? "") : S.CtrIcTalk;
                _pttBox.IsVisible = true;
            }
            var mic = Kit.Text("● " + TalkUi.MicText(v), "Garvora.Text.Body", 6);
            // The mic line is green only while broadcasting or listening, and grey otherwise.
            mic.SetResourceReference(TextBlock.ForegroundProperty, v.Mic is TalkMicState.Broadcasting or TalkMicState.Listening ? "Garvora.Brand.Success.Brush" : "Garvora.Text.Secondary.Brush");
            _bottom.Children.Add(mic.TestId("talk-mic"));
            var modeRows = new List<Control>();
            // Groups are push-to-talk only and show a caption; one-to-one sessions get a switch
            // that sets hands-free mode.
            if (v.Group) modeRows.Add(Kit.Caption(S.CtrTkPttOnly).TestId("talk-mode"));
            else modeRows.Add(Kit.SwitchRow(S.CtrTkModeHands, S.CtrTkModePtt, v.Handsfree, "talk-mode", on => _s.SetModeAsync(on)));
            modeRows.Add(Kit.NavRow(S.CtrMyLang, TalkUi.LangName(v.MyLang), "talk-lang", () => { _picking = true; Render(); }));
            _bottom.Children.Add(Kit.Section(null, null, modeRows));

            _bottom.Children.Add(TalkFeedView(v));
            // A group member who did not create the group gets Leave, everyone else gets End. The
            // page pops itself only after EndAsync has finished.
            var endButton = Kit.Button(v.Group && !v.Creator ? S.CtrTkLeave : S.CtrTkEnd, false, "talk-end", async () => { await _s.EndAsync(); _shell.Pages.Pop(this); });
            endButton.Margin = new Thickness(0, 16, 0, 0); endButton.HorizontalAlignment = HorizontalAlignment.Left;
            _bottom.Children.Add(endButton);
        }

        void HidePtt()
        {
            // If the button disappears while it is held, no release event will reach it, so the
            // hold is ended before it is hidden.
            if (_pttBox.IsVisible) Release();
            _pttBox.IsVisible = false;
        }

        static StackPanel TalkFeedView(TalkView v)
        {
            var names = v.Members.ToDictionary(m => m.Id, m => m.Name);
            var sp = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            // Only the last 30 feed entries are shown.
            foreach (var l in v.Feed.TakeLast(30))
            {
                var row = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
                // An entry from someone who is not in the member list is labelled with its raw Who
                // value.
                row.Children.Add(Kit.Caption(l.Mine ? S.CtrIcMe : names.GetValueOrDefault(l.Who, l.Who)));
                var t = Kit.Text(l.Translated.Length > 0 ? l.Translated : l.Source, "Garvora.Text.Body");
                t.TextWrapping = TextWrapping.Wrap; row.Children.Add(t);
                // The translation is shown as the main text when there is one. The source is then
                // added as a caption below it, but only if it is not empty.
                if (l.Translated.Length > 0 && l.Source.Length > 0)
                {
                    var src = Kit.Caption(l.Source); src.TextWrapping = TextWrapping.Wrap; row.Children.Add(src);
                }
                sp.Children.Add(row);
            }
            return sp.TestId("talk-feed");
        }
    }
}
