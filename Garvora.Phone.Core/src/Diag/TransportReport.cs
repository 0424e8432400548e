using Garvora.Voip;

namespace Garvora.Phone.Diag;

/// <summary>Пути сигнализации SIP: прямой и запасные через порт 443.</summary>
public static class SignalingPaths
{
    /// <summary>Запасной путь: прямой заблокирован сетью, сигнализация идёт через 443.</summary>
    public static bool IsFallback(SignalingPath p) => p is SignalingPath.Tls443 or SignalingPath.Wss443;

    /// <summary>Имя пути на проводе для технической строки.</summary>
    public static string Wire(SignalingPath p) => p switch
    {
        SignalingPath.Tls443 => "tls:443",
        SignalingPath.Wss443 => "wss:443",
        _ => "sip",
    };
}

/// <summary>Когда показывать заметку «звонки идут обходным путём».</summary>
public static class TransportReport
{
    /// <summary>Сколько после звонка его путь звука ещё говорит о нынешней сети.</summary>
    public const long RecentMs = 60 * 60 * 1000;

    /// <summary>Линия зарегистрирована, и сигнализация идёт запасным путём.</summary>
    public static bool ViaBackup(SignalingPath? path, bool registered) =>
        registered && path is { } p && SignalingPaths.IsFallback(p);

    /// <summary>Звук последнего звонка шёл через ретранслятор, и звонок был недавно.</summary>
    public static bool AudioViaRelay(MediaPath media, long atMs, long nowMs) =>
        media != MediaPath.Host && nowMs - atMs <= RecentMs;
}
