using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Ring;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Phone.Ui;

/// <summary>The ringing-call toast: a frameless always-on-top card at the bottom-right of the work area, with a
/// title header, the caller avatar/name/number block, the caller rows, the transfer rows, the ringtone panel and the
/// answer/decline/deflect actions. Enter answers and Escape declines while the call still rings; closing stops the
/// looped ringtone. The caller dossier can open in place, widening the card.
/// </summary>
public sealed class IncomingWindow : Window
{
  // The collapsed card's width and the dossier column's; the dossier mode grows the card leftward so the
  // bottom-right corner holds.
  private const double CardWidth = 360;
  private const double DossierWidth = 420;

  private readonly PhoneCallView _call;
  private readonly IncomingCallerHub? _callers;
  private readonly DossierHandlers? _dossierActions;
  private readonly Action _answer, _decline, _deflect;
  private readonly Action<Control?>? _declineMenu;
  private readonly Grid _root;
  private readonly StackPanel _body;
  private Control? _actions;
  private CallerDossierView? _dossier;
  private Button? _headClose;

  public IncomingWindow(
    PhoneCallView call, PhoneUiPrefs view, Action answer, Action decline, string? ringLabel = null,
    bool colorful = false, string? uiTag = null, Control? claim = null, Action? deflect = null,
    IncomingCallerHub? callers = null, Action? openCard = null, DossierHandlers? dossier = null,
    bool dossierOpen = false, Action<string, long>? declineCallback = null,
    Func<Control?>? dialogAnchor = null, string? tz = null, string? brandLine = null, Action? declineAll = null)
  {
    _root = new Grid();
    _call = call; _callers = callers; _answer = answer; _decline = decline; _deflect = deflect;
    _declineMenu = declineCallback == null ? null : anchor =>
      DeclineCallbackMenu.Open(anchor, (preset, due) => { declineCallback(preset, due); Close(); },
        tz, dialogAnchor);
    // The dossier takes its own actions only for an external caller with a caller hub; `openCard' is the tap
    // path otherwise.
    _dossierActions = callers != null && IncomingCaller.External(call.Number) ? dossier : null;
    Action? tap = _dossierActions == null ? openCard : () => OpenDossier(null);

    Title = CallLineRow.IncomingTitle(call);
    Width = CardWidth;
    SizeToContent = SizeToContent.Height;
    Topmost = true;
    ShowInTaskbar = true;
    WpfCompat.set_ResizeMode(this, ResizeMode.NoResize);
    ShowActivated = false;
    WpfCompat.SetResourceReference(this, BackgroundProperty, "Garvora.Brand.Surface.Brush");
    WindowDecorations = WindowDecorations.None;
    BorderThickness = new Thickness(1);
    WpfCompat.SetResourceReference(this, BorderBrushProperty, "Garvora.Brand.Border.Brush");
    var area = SystemParameters.WorkArea;
    WindowStartupLocation = WindowStartupLocation.Manual;
    Loaded += (_, _) =>
    {
      WpfCompat.set_Left(this, area.Right - WpfCompat.get_ActualWidth(this) - 16);
      WpfCompat.set_Top(this, area.Bottom - WpfCompat.get_ActualHeight(this) - 16);
    };

    // The card: a title header, then the body.
    var body = new StackPanel { Margin = new Thickness(16, 0, 16, 14) };
    _body = body;

    // The title header: the close button and the surface drag.
    var head = new DockPanel { Height = 36 };
    _headClose = new Button { Content = new GarvoraIcon { Glyph = "\uF36A", FontSize = 10 },
      Width = 36, Height = 32, MinHeight = 0, MinWidth = 0, Margin = new Thickness(0, 2, -10, 0), Focusable = false }
      .TestId("incoming_close").A11yName(UiStrings.Close);
    WpfCompat.SetResourceReference(_headClose, WpfCompat.StyleProperty, "Garvora.Style.IconButton");
    WpfCompat.set_ToolTip(_headClose, UiStrings.Close);
    _headClose.Click += (_, _) => Close();
    DockPanel.SetDock(_headClose, Dock.Right);
    head.Children.Add(_headClose);
    var glyph = new GarvoraIcon { Concept = "phone", FontSize = 14, Margin = new Thickness(0, 0, 8, 0) };
    WpfCompat.SetResourceReference(glyph, TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
    DockPanel.SetDock(glyph, Dock.Left);
    head.Children.Add(glyph);
    var caption = Kit.Caption($"{PhoneWindow.AppTitle} · {CallLineRow.IncomingTitle(call)}", 0);
    caption.TextWrapping = TextWrapping.NoWrap;
    caption.TextTrimming = TextTrimming.CharacterEllipsis;
    caption.VerticalAlignment = VerticalAlignment.Center;
    head.Children.Add(caption);
    head.Background = Brushes.Transparent;
    head.PointerPressed += (_, e) =>
    {
      // Only a left-button press on bare chrome starts the window drag; a click on a header button keeps that
      // button's own handler.
      if (!e.GetCurrentPoint(head).Properties.IsLeftButtonPressed || e.Source is Button) return;
      BeginMoveDrag(e);
      e.Handled = true;
    };
    body.Children.Add(head);

    if (ringLabel != null) body.Children.Add(Kit.Text(ringLabel, "Garvora.Text.Section").TestId("call-ring-kind"));

    // The avatar + name/number block.
    var identity = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
    if (view.Visible(PhoneUiElement.IncomingCallerAvatar))
    {
      var avatar = Kit.Avatar(call.Name, call.Number, 48);
      avatar.Margin = new Thickness(0, 0, 12, 0);
      avatar.VerticalAlignment = VerticalAlignment.Center;
      DockPanel.SetDock(avatar, Dock.Left);
      identity.Children.Add(avatar.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerAvatar)));
    }

    var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    var nameText = Kit.Text(call.Name ?? call.Number, "Garvora.Text.Title");
    lines.Children.Add(nameText);
    if (call.Name != null && view.Visible(PhoneUiElement.IncomingCallerNumber))
      lines.Children.Add(Kit.Caption(call.Number, 0).TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerNumber)));
    // The resolved-identity line and the kind line.
    var caller = new IncomingCallerRows(call, callers, nameText, tap,
      _dossierActions == null ? null : (Action<string>)OpenDossier);
    lines.Children.Add(caller.NameSource.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerCompanyLine)));
    lines.Children.Add(caller.Kind.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerType)));
    // The origin line.
    lines.Children.Add(caller.Origin.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerLocation)));
    // The caller note.
    lines.Children.Add(caller.Note.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerNote)));
    identity.Children.Add(lines);
    body.Children.Add(identity);

    // The call reason, then the chip row.
    body.Children.Add(caller.Reason.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerReason)));
    body.Children.Add(caller.Chips.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerChips)));
    // The branded line under the identity.
    if (brandLine != null) body.Children.Add(BrandRows.Line(brandLine, PhoneUiElement.IncomingCallerBranded));
    // The call line row under the identity.
    if (CallLineRow.For(call) is { } speaker)
    {
      speaker.HorizontalAlignment = HorizontalAlignment.Left;
      body.Children.Add(speaker.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerSpeaker)));
    }
    // The greeting hint for this caller.
    if (GreetingHintRow.For(callers?.GreetingHint(call)) is { } hint)
      body.Children.Add(hint.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerGreetingHint)));
    var transfer = new IncomingTransferRows(call, callers);
    body.Children.Add(transfer.By.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerTransferBy)));
    body.Children.Add(transfer.Note.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerTransferNote)));
    transfer.Attach(this);
    // The caller's origin rows; absent without a fix.
    if (CloudLineUi.OriginRows(call) is { } origin)
    {
      origin.HorizontalAlignment = HorizontalAlignment.Left;
      body.Children.Add(origin);
    }
    // The automatic translation offer.
    if (TranslateAutoRow.For(call, uiTag ?? CultureInfo.CurrentUICulture.Name) is { } offer)
    {
      offer.HorizontalAlignment = HorizontalAlignment.Left;
      body.Children.Add(offer.TestId("call.translateAuto"));
    }
    body.Children.Add(IncomingRingPanel.Attach(this, call)); // the looped ringtone
    body.Children.Add(caller.Familiar.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerFamiliarity)));
    body.Children.Add(caller.Wait.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerQueueWait)));
    var cardLink = caller.CardLink; // the "Open in Garvora" caller-card link
    if (cardLink != null) body.Children.Add(cardLink.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerOpenInGarvora)));

    // The entry that opens the dossier in place.
    if (_dossierActions != null && CallerDossier.LargeFont(view))
    {
      var open = Kit.Button(PhoneStrings.IncDosTitle, false, null, () => OpenDossier(null));
      open.HorizontalAlignment = HorizontalAlignment.Stretch;
      open.Margin = new Thickness(0, 8, 0, 0);
      body.Children.Add(open.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingCallerDossier)));
    }

    caller.Attach(this);

    // The actions: Decline, Answer, the deflect and the decline-with-callback menu.
    _actions = IncomingActions.Row(() => { decline(); Close(); }, () => { answer(); Close(); },
      deflect == null ? null : () => { deflect(); Close(); }, _declineMenu);
    _actions.Margin = new Thickness(0, 12, 0, 0);
    body.Children.Add(_actions);

    if (declineAll != null && DeclineAllRow.For(call, () => { declineAll(); Close(); }) is { } all)
      body.Children.Add(all.TestId(PhoneUiElements.Id(PhoneUiElement.IncomingDeclineAll)));

    if (claim != null) body.Children.Add(claim);

    // The looped ringtone stops with the window.
    Closed += (_, _) => IncomingRingTone.Stop(call.Id);

    _root.Children.Add(body);
    if (colorful)
    {
      // The colorful card: a faint tinted border behind the content.
      var border = new Border { Child = _root, Background = Kit.Brush(0x3010B981) };
      Content = border;
    }
    else Content = _root;

    KeyDown += (_, e) =>
    {
      var dossierSettled = _dossier == null || _dossier.State.State == "ringing";
      if (e.Key == Key.Enter && dossierSettled) { DossierAnswer(); return; }
      if (e.Key == Key.Escape && dossierSettled) { _decline(); Close(); return; }
      if (e.Key == Key.Escape) Close();
    };

    // The dossier may open at presentation.
    if (dossierOpen && _dossierActions != null) OpenDossier(null);
  }

  /// Whether the dossier is open in this window.
  public bool DossierShown => _dossier != null;

  /// Passes a call update on to the open dossier.
  public void CallChanged(DossierBarInput input, PhoneCallView live) => _dossier?.Update(input, live);

  // Answer: with the dossier open the window stays, otherwise it closes.
  private void DossierAnswer()
  {
    _answer();
    if (_dossier == null) Close();
  }

  /// The dossier mode: on a wide work area the card grows leftward with the dossier in a right column, otherwise
  /// the dossier sits below a scrolling card. Re-opening keeps the mode and scrolls to `chip'.
  public void OpenDossier(string? chip)
  {
    var actions = _dossierActions;
    if (actions == null || _callers == null) return;
    if (_dossier == null)
    {
      var dossier = actions with
      {
        Answer = DossierAnswer,
        Decline = () => { _decline(); Close(); },
        Deflect = _deflect == null ? null : () => { _deflect(); Close(); },
        DeclineMenu = _declineMenu,
        Close = Close
      };
      var input = new DossierBarInput("ringing", false, _deflect != null,
        actions.TaskCallBack != null, IncomingCaller.External(_call.Number), null);
      _dossier = new CallerDossierView(_callers, _call.Number, _call.NameResolved ? null : _call.Name,
        _call, dossier, input, true, false);
      // The incoming actions and the header close leave; the dossier carries its own.
      WpfCompat.set_Visibility(_actions!, Visibility.Collapsed);
      if (_headClose != null) WpfCompat.set_Visibility(_headClose, Visibility.Collapsed);
      var workArea = SystemParameters.WorkArea;
      // Wide work areas take the two-column card; narrow ones put the dossier below the card.
      bool wide = workArea.Width >= CardWidth + DossierWidth + 48;
      SizeToContent = SizeToContent.Manual;
      Height = Math.Min(workArea.Height - 32, 680);
      Width = wide ? CardWidth + DossierWidth : CardWidth;
      if (wide)
      {
        // The card keeps its width; the dossier takes the rest.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CardWidth) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _dossier.Margin = new Thickness(0, 12, 16, 14);
        Grid.SetColumn(_dossier, 1);
      }
      else
      {
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Auto) });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _dossier.Margin = new Thickness(16, 0, 16, 14);
        Grid.SetRow(_dossier, 1);
        // The card gets a height cap and scrolls, so the dossier below stays inside the window.
        _body.MaxHeight = Height * 0.45;
        _root.Children.Remove(_body);
        var cardScroll = new ScrollViewer { Content = _body,
          VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        _root.Children.Add(cardScroll);
      }
      _root.Children.Add(_dossier);
      WpfCompat.set_Left(this, workArea.Right - Width - 16);
      WpfCompat.set_Top(this, workArea.Bottom - Height - 16);
    }
    if (chip != null) _dossier.ScrollTo(CallerDossier.ChipSection(chip));
  }
}
