using Avalonia.Controls;
using Garvora.Phone.Compat;
using Garvora.Phone.Home;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;

namespace Garvora.Phone.Ui
{
    /// <summary>
    /// Блок главного экрана: подключается при Loaded, перестраивается на
    /// HomeData.Changed. Подписка снимается при Unloaded, чтобы страница,
    /// закрытая навигацией, не оставалась в списке наблюдателей.
    /// </summary>
    internal abstract class HomeBlock : ContentControl
    {
        protected abstract void Render();

        /// <summary>
        /// Отступ блока сверху.
        /// </summary>
        public double Top { get; init; } = 12;

        protected HomeBlock(PhoneShell shell)
        {
            Shell = shell;
            // Each Loaded is paired with the Unloaded below, so reloading the page does not stack
            // up handlers.
            Loaded += (_, _) => { HomeData.For(shell).Changed += OnChanged; shell.Data.Changed += OnChanged; Render(); };
            Unloaded += (_, _) => { HomeData.For(shell).Changed -= OnChanged; shell.Data.Changed -= OnChanged; };
        }

        protected PhoneShell Shell { get; }

        protected HomeData Home => HomeData.For(Shell);

        /// <summary>
        /// A named method gives the same delegate to += and -=. A lambda in each place would never
        /// unsubscribe.
        /// </summary>
        private void OnChanged() => Render();
    }

    /// <summary>
    /// Баннер проблемы: SIP отказал, устройство отозвано, сертификат не тот.
    /// Прячется, когда регистрируется; перерисовывается по движковому Changed.
    /// </summary>
    internal sealed class ProblemBanner : HomeBlock
    {
        public ProblemBanner(PhoneShell shell) : base(shell)
        {
            // Engine events come in addition to the base subscriptions. The engine is read
            // separately at Loaded and Unloaded.
            Loaded += (_, _) => { if (Shell.Host.Engine is { } e) e.Changed += OnLine; };
            Unloaded += (_, _) => { if (Shell.Host.Engine is { } e) e.Changed -= OnLine; };
        }

        /// <summary>
        /// Engine events may arrive off the UI thread, so Render is posted to this control's
        /// Dispatcher.
        /// </summary>
        private void OnLine() => WpfCompat.BeginInvoke(Dispatcher, Render);

        protected override void Render()
        {
            var line = Shell.Host.Engine?.Line;
            // В пути повтора — баннер покажется только если все попытки впустую.
            if (line is null || line.Registered || line.Reconnecting
                || (line.State != Voip.SipUaRegistrationState.Failed && !line.Revoked && !line.PinMismatch)) { Content = null; return; }

            var message = line.Revoked ? PhoneStrings.AppDeviceRevoked
                : line.PinMismatch ? PhoneStrings.AppCertMismatchHint
                : PhoneStrings.AppStateFailed(line.Code is { } code ? "SIP " + code : line.Reason ?? "");

            // При отзыве устройства и несовпадении сертификата переподключение
            // не поможет — ведём в проверку связи.
            var again = line.Revoked || line.PinMismatch
                ? Kit.TextButton(PhoneStrings.CheckConnection, "problem_check", () => CallHelpPage.Open(Shell))
                : Kit.TextButton(PhoneStrings.AppReconnect, "problem_reconnect", () =>
                    _ = Shell.Host.Engine?.ReregisterAsync(System.TimeSpan.FromSeconds(10)));
            Content = HomeKit.Alert("\uF3F2", "Garvora.Brand.Danger.Brush",
                Kit.Text(message, "Garvora.Text.Title"), again)
                .TestId(PhoneUiElements.Id(PhoneUiElement.ProblemStatus));
        }
    }

    /// <summary>
    /// Плашка о плане вызовов: линия не входит в план, или группа
    /// дозванивается до неё только напрямую.
    /// </summary>
    internal sealed class RingPlanBanner : HomeBlock
    {
        public RingPlanBanner(PhoneShell shell) : base(shell) { }

        protected override void Render()
        {
            // With no account the notice is None, whatever the last status held.
            var notice = Shell.Host.Connector.Account is null
                ? RingPlanNotice.None
                : HomeRules.RingPlan(Shell.Host.Connector.LastStatus?.RingPlan);
            // Any other notice sets Content to null, which removes an earlier banner.
            Content = notice switch
            {
                RingPlanNotice.Blocker => Blocker(),
                RingPlanNotice.GroupOnlyDirect => Kit.Caption(PhoneStrings.RpGroupOnlyDirect)
                    .TestId(PhoneUiElements.Id(PhoneUiElement.RingPlanBlocker)),
                _ => null,
            };
        }

        private Control Blocker()
        {
            var panel = new StackPanel();
            panel.Children.Add(Kit.Text(PhoneStrings.ChkProbNotInRingPlan,
                "Garvora.Text.Title"));
            Control? button = null;
            // The open button appears only when the plan is editable and the flow allows it.
            // Otherwise a fix hint text is shown instead.
            if (Home.Connections is { CanEditPlan: true } plan && MyPlanFlow.Show(plan))
            {
                // План можно поправить сразу из плашки главной.
                button = Kit.TextButton(PhoneStrings.PlanOpen,
                    "myplan-open", () => _ = MyPlanFlow.OpenAsync(Shell));
            }
            else panel.Children.Add(Kit.Text(PhoneStrings.ChkProbNotInRingPlanFix,
                "Garvora.Text.Body", top: 4));
            return HomeKit.Alert("\uF3F2",
                    "Garvora.Brand.Danger.Brush", panel, button)
                .TestId(PhoneUiElements.Id(PhoneUiElement.RingPlanBlocker));
        }
    }
}
