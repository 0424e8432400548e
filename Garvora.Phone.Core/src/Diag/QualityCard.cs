using System.Globalization;
using Garvora.Phone.Calls;
using Garvora.Phone.Check;
using Garvora.Voip;
using Level = Garvora.Phone.Calls.VoiceQuality.Level;

namespace Garvora.Phone.Diag;

/// <summary>Откуда оценка качества на карточке.</summary>
public enum QualitySource
{
    None,
    /// <summary>Эхо-петля звонка.</summary>
    Call,
    /// <summary>Последняя проверка связи.</summary>
    Check,
}

/// <summary>Оценка карточки: уровень и MOS, откуда они, оценка по фигурам петли и «эха не было».</summary>
public sealed record QualityModel(Level? Level, double? Mos, QualitySource Source, double? Estimate, bool? NoEcho);

/// <summary>Строка фигуры: ключ подписи в таблице строк, значение, плохое ли оно.</summary>
public sealed record QualityFigure(string LabelKey, string Value, bool Bad);

/// <summary>Строка проверки на карточке: шаг, его текст, плохой ли итог.</summary>
public sealed record QualityCheckRow(PhoneCheckStep Step, string Value, bool Bad);

/// <summary>
/// Карточка качества связи: одна оценка MOS по шкале 1–4.5 (полукруг с полосами уровней
/// <see cref="VoiceQuality.Of"/>) из последнего по времени измерения — звонка или проверки — и фигуры за ней.
/// </summary>
public static class QualityCard
{
    /// <summary>Границы полос по MOS: полоса i — от Bounds[i] до Bounds[i + 1].</summary>
    public static readonly double[] Bounds = [1.0, 3.1, 3.6, 4.0, 4.3, 4.5];

    public static readonly Level[] Zones = [Level.Bad, Level.Poor, Level.Fair, Level.Good, Level.Excellent];

    /// <summary>Шаги проверки, чьи итоги — измерения качества.</summary>
    private static readonly PhoneCheckStep[] Measured =
        [PhoneCheckStep.MicLevel, PhoneCheckStep.Relay, PhoneCheckStep.RelayMedia, PhoneCheckStep.CallQuality, PhoneCheckStep.CallTest];

    /// <summary>Угол стрелки в градусах экрана: 180 — левый край шкалы (MOS 1), 360 — правый (4.5).</summary>
    public static double Angle(double mos) =>
        180 + 180 * (Math.Clamp(mos, Bounds[0], Bounds[^1]) - Bounds[0]) / (Bounds[^1] - Bounds[0]);

    public static string LevelKey(Level level) => "CqLevel" + level;

    public static string MosText(double mos) => mos.ToString("0.0", CultureInfo.CurrentCulture);

    /// <summary>Берётся более свежее из двух измерений, у которого есть MOS; петля без MOS оценивается по её фигурам.</summary>
    public static QualityModel Pick(EchoLoopReport? loop, PhoneCheckRun? last)
    {
        var estimate = loop is null ? null : loop.Quality ?? Estimate(loop);
        var checkMos = last is null ? null : (last.Of(PhoneCheckStep.CallTest)?.Mos ?? last.Of(PhoneCheckStep.CallQuality)?.Mos);
        var noEcho = loop is null ? (bool?)null : !loop.Echo;
        if (estimate is { } m && (checkMos is null || loop!.AtMs >= last!.FinishedAtMs))
            return new QualityModel(VoiceQuality.Of(m), m, QualitySource.Call, estimate, noEcho);
        if (checkMos is { } c)
            return new QualityModel(VoiceQuality.Of(c), c, QualitySource.Check, estimate, noEcho);
        return new QualityModel(null, null, loop is null ? QualitySource.None : QualitySource.Call, estimate, noEcho);
    }

    /// <summary>Фигуры петли: задержка, потери, джиттер и MOS (<paramref name="estimate"/>).</summary>
    public static IEnumerable<QualityFigure> LoopFigures(
        EchoLoopReport loop, double? estimate, Func<string, (string Name, object Value)[], string> fmt)
    {
        if (loop.DelayMs is { } d) yield return new("CqFigDelay", fmt("CqMs", [("n", d.ToString("0", CultureInfo.CurrentCulture))]), d > 300);
        if (loop.LossPct is { } l) yield return new("CqFigLoss", fmt("CqPct", [("n", l.ToString("0.#", CultureInfo.CurrentCulture))]), l >= 3);
        if (loop.JitterMs is { } j) yield return new("CqFigJitter", fmt("CqMs", [("n", j.ToString("0", CultureInfo.CurrentCulture))]), j >= 40);
        if (estimate is { } m) yield return new("CqFigMos", MosText(m), VoiceQuality.Of(m) <= Level.Bad);
    }

    /// <summary>Итоги измеряющих шагов последней проверки (пропущенные — нет), текстом страницы проверки.</summary>
    public static IReadOnlyList<QualityCheckRow>? CheckFigures(
        PhoneCheckRun last, Func<string, (string Name, object Value)[], string> fmt) =>
        [.. last.Results.Where(r => Measured.Contains(r.Step) && r.Status != CheckStatus.Skipped).Select(r => new QualityCheckRow(r.Step,
            r.Texts.Count == 0 ? r.Detail : string.Join(r.Separator, r.Texts.Select(t => fmt(t.Key, [.. t.Args.Select(a => (a.Name, (object)a.Value))]))),
            r.Status is CheckStatus.Warning or CheckStatus.Error))];

    /// <summary>Оценка проверки снята на проверочном звонке, а не на настоящем.</summary>
    public static bool ControlNote(PhoneCheckRun last) => last.Of(PhoneCheckStep.CallTest) is { Status: not CheckStatus.Skipped };

    /// <summary>MOS по фигурам петли (E-модель <see cref="VoiceQuality.Mos"/>; задержка петли — круговая).</summary>
    private static double? Estimate(EchoLoopReport loop)
    {
        if (loop.DelayMs is null && loop.LossPct is null && loop.JitterMs is null) return null;
        var lost = (long)Math.Round((loop.LossPct ?? 0) * 100);
        return VoiceQuality.Mos(new MediaStats(null, null, loop.DelayMs, loop.JitterMs, lost, 10_000 - lost, null));
    }
}
