/*
 * Shows a profile-page line only when signaling goes through a backup path or the last call's
 * audio went through a relay. The static helpers supply the signaling and media rows for the
 * technical list. The control subscribes to the engine's Changed event on Loaded and unsubscribes
 * on Unloaded. Every Update rebuilds the content from scratch.
 */
using Avalonia.Controls;
using Garvora.Phone.Calls;
using Garvora.Phone.Compat;
using Garvora.Phone.Diag;
using Garvora.Phone.Strings;
using Garvora.Phone.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip;

namespace Garvora.Phone.Ui;

/// <summary>Строка в профиле: сигнализация через резервный путь и звук последнего звонка через ретранслятор.</summary>
public sealed class TransportFallbackLine : ContentControl
{
    private readonly PhoneShell _shell;
    public TransportFallbackLine(PhoneShell shell)
    {
        _shell = shell;
        Margin = new(4, 8, 0, 0);
        this.TestId(PhoneUiElements.Id(PhoneUiElement.TransportFallback));
        Loaded += (_, _) =>
        {
            if (_shell.Host.Engine is { } engine) engine.Changed += Update;
            // Runs once on load so the current state appears without waiting for the next engine
            // change.
            Update();
        };
        Unloaded += (_, _) =>
        {
            if (_shell.Host.Engine is { } engine) engine.Changed -= Update;
        };
    }

    private void Update()
    {
        var engine = _shell.Host.Engine;
        // A backup path only counts together with the line's registered flag; with no engine it is
        // false.
        var viaBackup = engine is not null && TransportReport.ViaBackup(engine.SignalingPath, engine.Line.Registered);
        var last = engine?.LastMediaPath;
        // Passes the recorded media path and its timestamp, plus the current Unix milliseconds, to
        // the relay check.
        var audioViaRelay = last is not null && TransportReport.AudioViaRelay(last.Value.Item1, last.Value.Item2, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // When neither condition holds, the content is dropped and the control collapses so it
        // takes no space.
        if (!viaBackup && !audioViaRelay)
        {
            Content = null;
            this.Visibility = Garvora.Phone.Compat.Visibility.Collapsed;
            return;
        }

        var stack = new StackPanel();
        // OfType drops the nulls, so the text is one phrase or both joined by " · ".
        var text = string.Join(" · ", new[]
        {
            viaBackup ? PhoneStrings.TransportViaBackup : null,
            audioViaRelay ? PhoneStrings.TransportAudioViaRelay : null
        }.OfType<string>());
        stack.Children.Add(Kit.Text(text, "Garvora.Text.Body").TestId("transport_fallback_text"));
        // The backup hint caption applies only to the signaling case, not to relayed audio.
        if (viaBackup)
            stack.Children.Add(Kit.Caption(PhoneStrings.TransportBackupHint));
        Content = stack;
        this.Visibility = Garvora.Phone.Compat.Visibility.Visible;
    }

    /// <summary>Техническая строка внизу страницы «Голос»: путь сигнализации. null — регистрации ещё нет.</summary>
    public static string? SignalingTechLine(SignalingPath? path)
    {
        if (path is not { } p) return null;
        // Fallback paths show the backup word and Direct shows the direct word. Any other path
        // shows its wire name.
        var word = SignalingPaths.IsFallback(p) ? PhoneStrings.TransportSignalingBackup : p == SignalingPath.Direct ? PhoneStrings.TransportSignalingDirect : SignalingPaths.Wire(p);
        return PhoneStrings.TransportSignalingRow + ": " + word;
    }

    /// <summary>Техническая строка: медиа-путь последнего звонка.</summary>
    public static string MediaTechLine((MediaPath Media, long At)? last) => last is { Media: var m }
        ? PhoneStrings.MediaLastPath(CallView.MediaPathWord(m))
        : PhoneStrings.MediaLastPathNone;
}
