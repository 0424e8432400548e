namespace Garvora.Phone.Api;

/// <summary>A call in a board snapshot: its state, both ends, timings, line and queue, who it rings, and whether coaching and transcript run on it.</summary>
public sealed record BoardCall(string Id, string State, string? From, string? FromName,
    string? To, string? ToName, long? StartedAtMs, long? AnsweredAtMs, string? Line,
    string? QueueExt, string? QueueName, IReadOnlyList<string> RingingAt, string? Quality,
    bool Coach, bool Transcript);
