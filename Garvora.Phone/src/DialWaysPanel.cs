using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garvora.Phone.Api;
using Garvora.Phone.Calls;
using Garvora.Phone.Cache;
using Garvora.Phone.Compat;
using Garvora.Phone.Device;
using Garvora.Phone.Handoff;
using Garvora.Phone.Offline;
using Garvora.Phone.Strings;
using Garvora.Phone.Ui.Tasks;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using System;
using System.Linq;

namespace Garvora.Phone.Ui
{
    /// <summary>
    /// Панель под строкой набора: состояние линии, подключение через своё
    /// устройство и «другой способ» позвонить набранным номером.
    /// </summary>
    internal sealed class DialWaysPanel
    {
        private readonly PhoneShell _shell;
        /// <summary>Owner, в чьём Dispatcher работают обработчики: панель живёт по его времени жизни.</summary>
        private readonly Control _owner;
        private string _typed = "";

        /// <summary>
        /// Блок «Через моё устройство»: состояние линии. Прячется, когда линия есть
        /// и строка проверки не включена в виде.
        /// </summary>
        public ContentControl Readiness { get; } = new();

        /// <summary>
        /// Кнопка подключения через своё устройство и подписи к ней.
        /// </summary>
        public StackPanel ConnectVia { get; } = new();
        public StackPanel Others { get; } = new();

        private CallFeaturesHub Hub => PhoneShellFeatures.Features(_shell);

        /// <summary>The panel of <paramref name="shell"/>'s dial screen; it follows the changes while <paramref name="owner"/> is loaded.</summary>
        public DialWaysPanel(PhoneShell shell, Control owner)
        {
            _shell = shell;
            _owner = owner;
            owner.Loaded += OnOwnerLoaded;
            owner.Unloaded += OnOwnerUnloaded;
        }

        /// <summary>Новая строка набора — панель перестраивается.</summary>
        public void Update(string typed)
        {
            _typed = typed;
            Render();
        }

        /// <summary>Перевод строк меню — у страницы.</summary>
        public Func<string, string>? TranslateLang { get; set; }

        /// <summary>
        /// Состояние линии сменилось — страница решает, сворачиваться ли группе
        /// «Другие способы».
        /// </summary>
        public event Action? LineChanged;

        /// <summary>Есть ли у пользователя линия — после смены надо пересчитать группу.</summary>
        public bool HasLine { get; private set; }

        private void Render()
        {
            // События приходят не только из UI-потока: перерисовка — в Dispatcher владельца.
            if (!_owner.Dispatcher.CheckAccess()) { WpfCompat.BeginInvoke(_owner.Dispatcher, Render); return; }

            var account = _shell.Host.Connector.Account;
            var ext = _shell.Data.Extension;
            var report = account is null || ext is null ? null
                : ext.DeviceList.FirstOrDefault(d => d.ConnectionId == account.ConnectionId);
            var readiness = LineReadiness.Of(
                _shell.Host.Engine?.Line, account is not null,
                ext?.Enabled ?? true, _shell.Data.Offline, report?.Registered);
            // Строка видна по настройке вида и всегда, когда линии нет.
            if (_shell.View.Visible(PhoneUiElement.LineCheck) || readiness.NoLine)
            {
                Readiness.Content = new StateBanner
                {
                    Kind = readiness.Problem ? StateBannerKind.Error
                         : readiness.Ready ? StateBannerKind.Success : StateBannerKind.Info,
                    Text = CallFeaturesHub.T(readiness.Text),
                };
                Readiness.Visibility = Visibility.Visible;
            }
            else Readiness.Visibility = Visibility.Collapsed;
            // HasLine equal to NoLine means the stored flag is out of date. The event fires only
            // on a real change. With the initial false, a first render that finds no line stays
            // silent.
            if (HasLine == readiness.NoLine) { HasLine = !readiness.NoLine; LineChanged?.Invoke(); }

            // Both groups are cleared before the early returns, so erasing the number also removes
            // stale buttons.
            ConnectVia.Children.Clear();
            Others.Children.Clear();
            // Without a digit the parser is not called. A null target leaves both groups empty.
            var number = _typed.Any(char.IsDigit) ? CallRequestParser.DialTarget(_typed) : null;
            if (number is null) return;

            var connect = Hub.ConnectLine;
            if (readiness.NoLine)
            {
                // Линии нет: предлагаем подключиться через своё устройство.
                if (ConnectFlow.Offered(connect, number))
                {
                    var act = Kit.Button(CallFeaturesHub.T(ConnectFlow.OfferLabel(connect)).TrimEnd(),
                        primary: true, testId: PhoneUiElements.Id(PhoneUiElement.ConnectToDevice),
                        () => Hub.StartConnectAsync(number));
                    act.HorizontalAlignment = HorizontalAlignment.Stretch;
                    act.MinHeight = 44; act.Margin = new Thickness(0, 4, 0, 4);
                    // A connect flow with a step that is not terminal is still running. Keeping
                    // the button disabled then stops a second order.
                    var ordering = Hub.Connect.Active is { Step: { Terminal: false } };
                    act.IsEnabled = connect is { CanOrder: true } && !ordering;
                    ConnectVia.Children.Add(act);
                    if (ConnectFlow.OfferPending(connect))
                        ConnectVia.Children.Add(Kit.Caption(PhoneStrings.LineAfterPbxUpdate, top: 4));
                }
                // The candidate hint does not depend on the offer above. It appears for any
                // external number while there is no line.
                if (connect?.CandidateLast4 is { } candidate && CallVia.IsExternal(number))
                    ConnectVia.Children.Add(
                        Kit.Caption(PhoneStrings.CbCandidate(candidate), top: 4)
                           .TestId("connect_candidate"));
                // Without a line, only connecting is offered and the other ways stay hidden.
                return;
            }
            if (Hub.Ways(number).Count > 0)
            {
                var other = Kit.TextButton(PhoneStrings.WaysOther, "dial_other_ways",
                    () => _ = Hub.ShowWaysAsync(number, _shell.Data.NameOf(number), TranslateLang?.Invoke(number)));
                other.HorizontalAlignment = HorizontalAlignment.Center;
                other.MinHeight = 40; other.Margin = new Thickness(0, 4, 0, 0);
                Others.Children.Add(other);
            }
        }

        private void OnOwnerLoaded(object? sender, RoutedEventArgs e)
        {
            // Subscribe before the first Render so no change is lost between them. The refresh is
            // not awaited, so Loaded returns at once.
            Hub.Changed += Render;
            _shell.Data.Changed += Render;
            var engine = _shell.Host.Engine;
            if (engine is not null) engine.Changed += Render;
            Render();
            _ = Hub.RefreshAsync();
        }

        /// <summary>
        /// This removes exactly the three handlers added on Loaded. The engine is read again here.
        /// </summary>
        private void OnOwnerUnloaded(object? sender, RoutedEventArgs e)
        {
            Hub.Changed -= Render;
            _shell.Data.Changed -= Render;
            var engine = _shell.Host.Engine;
            if (engine is not null) engine.Changed -= Render;
        }
    }
}
