namespace Garvora.Platform.Linux.Notifications;

/// <summary>Активация приложения из уведомления: launch-аргумент и токен активации,
/// если сервер его прислал.</summary>
public sealed record LinuxNotificationActivation(string Launch, string? ActivationToken);
