/*
 * Turns a captured bitmap into speech in one of two ways: it runs OCR on the image and reads the
 * recognized text aloud, or it asks the vision service for a description and reads that. Both
 * paths pass their text to SpeakAsync, which plays it on a new SpeechSynthesizer set up from the
 * current settings. One shared static field, guarded by a lock, tracks the synthesizer in use, so
 * starting new speech or calling Stop cancels whatever is playing. Failures and cancellation come
 * back as ReadAloudResult values instead of exceptions.
 */
using System.Speech.Synthesis;
using System.Windows.Media.Imaging;

namespace ScreenShotPro.Services;

/// <summary>
/// Success tells whether speech ran, Text holds what was spoken (empty on failure), and Message is
/// the status for the user.
/// </summary>
public sealed record ReadAloudResult(bool Success, string Text, string Message);

public static class AccessibilitySpeechService
{
    /// <summary>
    /// Guards every access to _current, which callers, the SpeakCompleted handler and Stop all
    /// touch.
    /// </summary>
    private static readonly object Sync = new();
    /// <summary>
    /// The synthesizer now speaking, or null; SpeakAsync clears it on completion only if it still
    /// refers to that same instance.
    /// </summary>
    private static SpeechSynthesizer? _current;

    /// <summary>
    /// Returns enabled voices, with duplicates removed and the list sorted, both ignoring case; any
    /// failure while creating the synthesizer or listing voices gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetInstalledVoiceNames()
    {
        try
        {
            using var synth = new SpeechSynthesizer();
            return synth.GetInstalledVoices()
                .Where(v => v.Enabled)
                .Select(v => v.VoiceInfo.Name)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    public static async Task<ReadAloudResult> ReadCaptureAsync(
        BitmapSource bitmap,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = App.Settings.Current;
            // The Pro flag is true only when OcrMode equals "Pro", ignoring case.
            var ocr = await OcrService.RecognizeProAsync(
                bitmap,
                settings.OcrMode.Equals("Pro", StringComparison.OrdinalIgnoreCase),
                settings.OcrLanguageTag,
                cancellationToken,
                settings.OcrAutoRotate);

            var text = (ocr.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return new ReadAloudResult(false, string.Empty, LocalizationService.T("No se ha detectado texto legible en la captura."));

            // The setting is held to 500–50000; a setting of 100 still allows 500 characters, and
            // with 50000 a 60000-character text is cut to 50000 plus an ellipsis.
            var max = Math.Clamp(settings.ReadAloudMaxCharacters, 500, 50000);
            if (text.Length > max)
                text = text[..max] + "…";

            // Awaiting means the method returns only after speech ends, so a token cancellation or
            // a later Stop during speech lands in the OperationCanceledException branch.
            await SpeakAsync(text, cancellationToken);
            return new ReadAloudResult(true, text, LocalizationService.T("Lectura de la captura iniciada."));
        }
        catch (OperationCanceledException)
        {
            return new ReadAloudResult(false, string.Empty, LocalizationService.T("Lectura cancelada."));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Error leyendo captura en voz alta.", ex);
            return new ReadAloudResult(false, string.Empty, LocalizationService.T("No se pudo leer la captura en voz alta.") + " " + ex.Message);
        }
    }

    public static async Task<ReadAloudResult> DescribeCaptureAsync(
        BitmapSource bitmap,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = App.Settings.Current;
            // Both the accessibility toggle and the vision configuration must be on; each missing
            // one returns its own message without calling the service.
            if (!settings.AccessibilityAiDescriptionEnabled)
                return new ReadAloudResult(false, string.Empty, LocalizationService.T("La descripción visual por IA está desactivada en Accesibilidad."));
            if (!settings.AiVisualEnabled || !AiVisionService.IsConfigured(settings))
                return new ReadAloudResult(false, string.Empty, LocalizationService.T("Configura primero IA Visual PRO para poder describir visualmente una captura."));

            const string prompt = "Describe esta captura para una persona ciega o con baja visión. Explica primero qué tipo de pantalla o contenido es, después los elementos importantes, avisos, botones, datos y relaciones espaciales relevantes. Lee también el texto esencial, pero evita repetir literalmente bloques largos. Sé claro, ordenado y práctico.";
            var result = await AiVisionService.AnalyzeAsync(bitmap, prompt, cancellationToken);
            var text = (result.ResponseText ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(text))
                return new ReadAloudResult(false, string.Empty, LocalizationService.T("La IA no devolvió una descripción de la captura."));

            // Unlike OCR text, the description is spoken in full with no character cap.
            await SpeakAsync(text, cancellationToken);
            return new ReadAloudResult(true, text, LocalizationService.T("Descripción visual iniciada."));
        }
        catch (OperationCanceledException)
        {
            return new ReadAloudResult(false, string.Empty, LocalizationService.T("Descripción cancelada."));
        }
        catch (Exception ex)
        {
            DiagnosticLog.Write("Error describiendo captura para accesibilidad.", ex);
            return new ReadAloudResult(false, string.Empty, LocalizationService.T("No se pudo describir la captura.") + " " + ex.Message);
        }
    }

    public static string GetVoiceHelpText()
        => LocalizationService.T("Comandos disponibles: captura; captura monitor; captura todas las pantallas; captura ventana; captura y lee; lee la captura; describe la captura; estado; para lectura; y ayuda de voz.");

    public static Task SpeakSampleAsync(CancellationToken cancellationToken = default)
        => SpeakAsync(LocalizationService.T("ScreenShot PRO. Esta es una prueba de lectura en voz alta."), cancellationToken);

    /// <summary>
    /// Blank text returns at once and leaves current speech alone. Otherwise the task completes
    /// when speech ends: canceled if interrupted, faulted if the synthesizer reports an error,
    /// successful otherwise.
    /// </summary>
    public static Task SpeakAsync(string text, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(text))
            return Task.CompletedTask;

        // Cancels speech in progress first, so only one utterance plays at a time.
        Stop();

        // Continuations run asynchronously, so awaiting code does not run inside the synthesizer's
        // completion event.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var synth = new SpeechSynthesizer();
        var settings = App.Settings.Current;
        synth.Rate = Math.Clamp(settings.ReadAloudRate, -10, 10);
        synth.Volume = Math.Clamp(settings.ReadAloudVolume, 0, 100);
        if (!string.IsNullOrWhiteSpace(settings.ReadAloudVoiceName))
        {
            // A voice that cannot be selected is ignored and the default voice stays.
            try { synth.SelectVoice(settings.ReadAloudVoiceName); } catch { }
        }

        lock (Sync) _current = synth;
        // Declared before assignment so the handler can unsubscribe itself.
        EventHandler<SpeakCompletedEventArgs>? completed = null;
        // The handler captures this variable, so it sees the registration assigned below; if the
        // token cannot be canceled, disposing the default value does nothing.
        var registration = default(CancellationTokenRegistration);

        completed = (_, e) =>
        {
            synth.SpeakCompleted -= completed;
            registration.Dispose();
            lock (Sync)
            {
                // Prevents clearing a newer synthesizer that a later call has already stored.
                if (ReferenceEquals(_current, synth)) _current = null;
            }
            synth.Dispose();

            // Cancellation is checked before error, so an interrupted utterance always ends as
            // canceled.
            if (e.Cancelled) completion.TrySetCanceled();
            else if (e.Error != null) completion.TrySetException(e.Error);
            else completion.TrySetResult(true);
        };

        synth.SpeakCompleted += completed;
        if (cancellationToken.CanBeCanceled)
        {
            // Cancelling the token aborts speech, which raises SpeakCompleted with Cancelled set
            // and so cancels the task.
            registration = cancellationToken.Register(() =>
            {
                try { synth.SpeakAsyncCancelAll(); } catch {}
            });
        }

        // Speaking starts only after the handler and registration are attached, so completion
        // cannot be missed.
        synth.SpeakAsync(text);
        return completion.Task;
    }

    /// <summary>
    /// Takes the current synthesizer out under the lock and cancels it outside the lock; its
    /// SpeakCompleted handler disposes it and completes its task. Does nothing when nothing is
    /// playing.
    /// </summary>
    public static void Stop()
    {
        SpeechSynthesizer? synth;
        lock (Sync)
        {
            synth = _current;
            _current = null;
        }

        if (synth == null) return;
        try { synth.SpeakAsyncCancelAll(); } catch { }
    }
}
