namespace Garvora.Core.Telemetry;

/// <summary>Событие входящего ящика (push или опрос): id задаёт порядок и отсев повторов.</summary>
public sealed record InboxEvent(string EventId, string Type);
