using Garvora.Auth.Social;
using Garvora.Platform.Linux.Desktop;
using Garvora.Platform.Notifications;

namespace Garvora.Client.Config;

/// <summary>Кто есть клиентские приложения Garvora на рабочем столе.</summary>
public static class AppIdentity
{
    /// <summary>
    /// Телефон: <c>garvora-phone</c>, ссылки звонков <c>tel:</c>/<c>callto:</c>/<c>phone:</c> и своя схема
    /// (ответы входа и оплаты, действия уведомлений).
    /// </summary>
    public static readonly LinuxAppIdentity Phone = new(
        "phone", PushContract.Protocol("phone"), "Garvora Phone", ["tel", "callto", "phone", PushContract.Protocol("phone")]);
}

/// <summary>Настройки клиентов для входа через соцсети.</summary>
public static class Clients
{
    /// <summary>Ответ провайдера входа возвращается телефону по его собственной схеме.</summary>
    public static SocialAppConfig SocialConfig() => new(AppIdentity.Phone.Binary);
}
