using System.Collections.Generic;
using System.Linq;

namespace Garvora.UiPersonalization.Avalonia;

/// <summary>
/// Garvora.UiPersonalization для Linux/Avalonia: какие компоненты фасада фактически встроены
/// в хосты, а какие существуют «только как компонент».
///
/// Windows-эквивалент — <see cref="WindowsCapabilities"/>; список компонентов общий.
///
/// view-panel и sync-problem встроены в Phone и видны только под флагом
/// GARVORA_UI_HARNESS_VIEW. server-problem и assistant-input-form на Linux —
/// только компонент: ни один хост их не показывает.
/// </summary>
public static class LinuxCapabilities
{
    public const string ViewPanel = "view-panel";
    public const string SyncProblem = "sync-problem";
    public const string ServerProblem = "server-problem";
    public const string InputForm = "assistant-input-form";

    /// <summary>
    /// This is the same list instance as the Windows one, so order and contents always agree.
    /// </summary>
    public static readonly IReadOnlyList<string> Components = WindowsCapabilities.Components;

    /// <summary>
    /// Host holds one or more ids joined by '|', matched exactly and not trimmed. Status matches by
    /// ordinal prefix, so "integrated-flagged" counts and "component-only" does not. An unknown
    /// component or host gives false.
    /// </summary>
    public static bool Integrated(string component, string host) => Matrix.Any(c =>
        c.Component == component && c.Host.Split('|').Contains(host)
                                 && c.Status.StartsWith("integrated", System.StringComparison.Ordinal));

    /// <remarks>
    /// При изменении контракта меняется эта таблица.
    /// host — один или несколько id хостов через «|»: phone, kds, pos.
    /// Для integrated-flagged в Flag — включающий флаг, для component-only в Gap —
    /// причина, по которой компонент не встроен.
    /// </remarks>
    public static readonly IReadOnlyList<Cell> Matrix =
    [
        new Cell(ViewPanel, "phone", "integrated-flagged",
            Flag: "GARVORA_UI_HARNESS_VIEW / flags.view", Gap: null),
        new Cell(SyncProblem, "phone", "integrated-flagged",
            Flag: "GARVORA_UI_HARNESS_VIEW / flags.view", Gap: "sync:app_not_served"),
        new Cell(ServerProblem, "phone", "component-only", Flag: null,
            Gap: "no-host-route: Phone не показывает тела Problem сервера (UH-04) — ошибки API живут в своих строках экранов"),
        new Cell(InputForm, "phone", "component-only", Flag: null,
            Gap: "no-assistant-host: в Garvora Phone для Ubuntu нет помощника"),
        new Cell(InputForm, "kds|pos", "component-only", Flag: null,
            Gap: "host-not-wired: голосовой помощник Linux (Garvora.Voice.Linux) не заявляет inputForms и не рисует форму"),
        new Cell(ViewPanel, "kds|pos", "component-only", Flag: null,
            Gap: "no-window-viewspec: окна этих приложений не мигрированы"),
    ];

    /// <remarks>
    /// Чем подтверждён каждый компонент.
    /// </remarks>
    public static readonly IReadOnlyDictionary<string, string> Evidence = new Dictionary<string, string>
    {
        [ViewPanel] = "headless-contract (Avalonia.Headless, Skia) + live-render Xvfb/AT-SPI, если снят — см. README",
        [SyncProblem] = "headless-contract",
        [ServerProblem] = "headless-contract (component-only)",
        [InputForm] = "headless-contract (component-only)",
    };

    /// <summary>
    /// Flag and Gap are independent: a row may carry both, as sync-problem on phone does.
    /// </summary>
    public sealed record Cell(string Component, string Host, string Status, string? Flag, string? Gap);
}
