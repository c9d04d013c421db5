/*
 * Sends a screenshot, and optionally its OCR text, to a configured vision-capable chat model and
 * returns the model's answer. AnalyzeAsync reads the app settings, builds one Spanish prompt with
 * BuildPrompt, and sends it to one of four request builders: an OpenAI-style chat-completions
 * call, or the Gemini, Anthropic or Ollama request shapes. TestProviderAsync sends a generated
 * 64×64 image to the same builders, using values typed into a test form instead of the saved
 * settings. All requests share one static HttpClient. Every HTTP failure becomes an
 * InvalidOperationException whose message ExtractError takes from the error body when it can.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Media.Imaging;
using ScreenShotPro.Models;

namespace ScreenShotPro.Services;

/// <summary>
/// Stateless apart from the shared HttpClient, so every method can be called concurrently.
/// </summary>
public static class AiVisionService
{
    /// <summary>
    /// Reports whether the provider sends data off the machine. Custom counts as cloud unless its
    /// base URL parses as an absolute loopback address, so a null settings object, a blank URL or
    /// an unparsable URL all count as cloud. Matching here is case-insensitive but untrimmed, while
    /// the switch-based methods below trim but match case exactly.
    /// </summary>
    public static bool IsCloudProvider(string provider, AppSettings? settings = null)
    {
        if (string.Equals(provider, OpenAiProviderId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(provider, OpenRouterProviderId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(provider, GeminiProviderId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(provider, AnthropicProviderId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The Ollama and LM Studio ids fall through to false whatever URL they use.
        if (string.Equals(provider, CustomProviderId, StringComparison.OrdinalIgnoreCase))
        {
            return !Uri.TryCreate(settings?.AiCustomBaseUrl, UriKind.Absolute, out var uri) || !uri.IsLoopback;
        }

        return false;
    }

    /// <summary>
    /// A null provider gives null from provider?.Trim(), which reaches the discard arm and yields
    /// the generic label.
    /// </summary>
    public static string GetProviderDisplayName(string provider, AppSettings? settings = null)
    {
        return provider?.Trim() switch
        {
            OpenAiProviderId => "OpenAI / ChatGPT",
            OpenRouterProviderId => "OpenRouter",
            GeminiProviderId => "Google Gemini",
            AnthropicProviderId => "Anthropic Claude",
            OllamaProviderId => "Ollama local",
            LmStudioProviderId => "LM Studio local",
            CustomProviderId => string.IsNullOrWhiteSpace(settings?.AiCustomName) ? "Proveedor personalizado" : settings!.AiCustomName.Trim(),
            _ => "IA Visual"
        };
    }

    /// <summary>
    /// Cloud providers need a key that still decrypts to non-blank text plus a model. Local and
    /// custom providers need a model and a URL. URL syntax is not checked here; NormalizeBaseUrl
    /// throws on it later. Unknown ids give false.
    /// </summary>
    public static bool IsConfigured(AppSettings settings)
    {
        // Null becomes empty here, so a missing provider is reported as not configured.
        var provider = settings.AiVisualProvider?.Trim() ?? string.Empty;
        return provider switch
        {
            OpenAiProviderId => HasSecret(settings.AiOpenAIApiKeyProtected) && HasText(settings.AiOpenAIModel),
            OpenRouterProviderId => HasSecret(settings.AiOpenRouterApiKeyProtected) && HasText(settings.AiOpenRouterModel),
            GeminiProviderId => HasSecret(settings.AiGeminiApiKeyProtected) && HasText(settings.AiGeminiModel),
            AnthropicProviderId => HasSecret(settings.AiAnthropicApiKeyProtected) && HasText(settings.AiAnthropicModel),
            OllamaProviderId => HasText(settings.AiOllamaModel) && HasText(settings.AiOllamaUrl),
            LmStudioProviderId => HasText(settings.AiLmStudioModel) && HasText(settings.AiLmStudioUrl),
            CustomProviderId => HasText(settings.AiCustomModel) && HasText(settings.AiCustomBaseUrl),
            _ => false
        };
    }

    /// <summary>
    /// Checks run in this order: feature enabled, provider configured, optional OCR, prompt,
    /// dispatch. Each check throws InvalidOperationException with a user-facing message.
    /// </summary>
    public static async Task<AiVisualResponse> AnalyzeAsync(BitmapSource bitmap, string userPrompt, CancellationToken cancellationToken = default)
    {
        // Settings are read once, so every value below comes from the same snapshot.
        var settings = App.Settings.Current;
        if (!settings.AiVisualEnabled)
        {
            throw new InvalidOperationException("La función IA Visual PRO está desactivada en Preferencias.");
        }

        // The Ollama fallback only supplies the display name: a null provider already fails
        // IsConfigured, so the error below names Ollama.
        var provider = settings.AiVisualProvider?.Trim() ?? OllamaProviderId;
        if (!IsConfigured(settings))
        {
            throw new InvalidOperationException($"La configuración de {GetProviderDisplayName(provider, settings)} no está completa.");
        }

        var ocrText = string.Empty;
        // usedOcr records whether OCR was requested, not whether it succeeded; it stays true even
        // when recognition throws.
        var usedOcr = settings.AiVisualIncludeOcrContext;
        if (usedOcr)
        {
            // Any OCR failure, including cancellation, is swallowed and leaves ocrText empty, so
            // the analysis still runs from the image alone.
            try
            {
                var ocr = await OcrService.RecognizeProAsync(bitmap, true, settings.OcrLanguageTag, cancellationToken, settings.OcrAutoRotate).ConfigureAwait(false);
                ocrText = (ocr.Text ?? string.Empty).Trim();
            }
            catch
            {
                ocrText = string.Empty;
            }
        }

        var usedImage = settings.AiVisualIncludeImage;
        // BuildPrompt leaves out the OCR section when ocrText is blank, so a failed OCR pass
        // produces the same prompt as OCR switched off.
        var prompt = BuildPrompt(userPrompt, ocrText, usedOcr);

        // LM Studio passes an empty key, so AddApiKeyHeader sends no auth header. Custom takes its
        // model without a fallback because IsConfigured already required it non-blank. Only
        // OpenRouter turns on the extra headers.
        return provider switch
        {
            OpenAiProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                prompt,
                usedImage,
                ocrText,
                usedOcr,
                "OpenAI / ChatGPT",
                string.IsNullOrWhiteSpace(settings.AiOpenAIModel) ? "gpt-4.1-mini" : settings.AiOpenAIModel.Trim(),
                "https://api.openai.com/v1/chat/completions",
                AiSecretProtector.Unprotect(settings.AiOpenAIApiKeyProtected),
                "Authorization",
                "Bearer",
                false,
                cancellationToken).ConfigureAwait(false),

            OpenRouterProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                prompt,
                usedImage,
                ocrText,
                usedOcr,
                "OpenRouter",
                string.IsNullOrWhiteSpace(settings.AiOpenRouterModel) ? "openrouter/auto" : settings.AiOpenRouterModel.Trim(),
                "https://openrouter.ai/api/v1/chat/completions",
                AiSecretProtector.Unprotect(settings.AiOpenRouterApiKeyProtected),
                "Authorization",
                "Bearer",
                true,
                cancellationToken).ConfigureAwait(false),

            GeminiProviderId => await CallGeminiAsync(
                bitmap,
                prompt,
                usedImage,
                ocrText,
                usedOcr,
                string.IsNullOrWhiteSpace(settings.AiGeminiModel) ? "gemini-2.5-flash" : settings.AiGeminiModel.Trim(),
                AiSecretProtector.Unprotect(settings.AiGeminiApiKeyProtected),
                cancellationToken).ConfigureAwait(false),

            AnthropicProviderId => await CallAnthropicAsync(
                bitmap,
                prompt,
                usedImage,
                ocrText,
                usedOcr,
                string.IsNullOrWhiteSpace(settings.AiAnthropicModel) ? "claude-sonnet-4-6" : settings.AiAnthropicModel.Trim(),
                AiSecretProtector.Unprotect(settings.AiAnthropicApiKeyProtected),
                cancellationToken).ConfigureAwait(false),

            OllamaProviderId => await CallOllamaAsync(
                bitmap,
                prompt,
                usedImage,
                ocrText,
                usedOcr,
                NormalizeBaseUrl(settings.AiOllamaUrl, "http://localhost:11434"),
                string.IsNullOrWhiteSpace(settings.AiOllamaModel) ? "llava" : settings.AiOllamaModel.Trim(),
                cancellationToken).ConfigureAwait(false),

            LmStudioProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                prompt,
                usedImage,
                ocrText,
                usedOcr,
                "LM Studio local",
                string.IsNullOrWhiteSpace(settings.AiLmStudioModel) ? "local-model" : settings.AiLmStudioModel.Trim(),
                BuildChatCompletionsUrl(settings.AiLmStudioUrl, "http://localhost:1234/v1"),
                string.Empty,
                "Authorization",
                "Bearer",
                false,
                cancellationToken).ConfigureAwait(false),

            CustomProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                prompt,
                usedImage,
                ocrText,
                usedOcr,
                string.IsNullOrWhiteSpace(settings.AiCustomName) ? "Proveedor personalizado" : settings.AiCustomName.Trim(),
                settings.AiCustomModel.Trim(),
                BuildChatCompletionsUrl(settings.AiCustomBaseUrl, "http://localhost:8000/v1"),
                AiSecretProtector.Unprotect(settings.AiCustomApiKeyProtected),
                string.IsNullOrWhiteSpace(settings.AiCustomAuthHeader) ? "Authorization" : settings.AiCustomAuthHeader.Trim(),
                settings.AiCustomAuthPrefix?.Trim() ?? string.Empty,
                false,
                cancellationToken).ConfigureAwait(false),

            _ => throw new InvalidOperationException("Proveedor de IA no soportado.")
        };
    }

    /// <summary>
    /// Uses only the passed options, never the saved settings. This lets a key or model be tried
    /// before it is stored. The elapsed time covers PNG encoding, the HTTP round trip and response
    /// parsing.
    /// </summary>
    public static async Task<AiProviderTestResult> TestProviderAsync(AiProviderTestOptions options, CancellationToken cancellationToken = default)
    {
        // Nulls become empty and whitespace is trimmed before validation, so "  gpt  " is sent as
        // "gpt".
        var provider = (options.Provider ?? string.Empty).Trim();
        var model = (options.Model ?? string.Empty).Trim();
        var apiKey = (options.ApiKey ?? string.Empty).Trim();
        var baseUrl = (options.BaseUrl ?? string.Empty).Trim();

        // An unknown but non-blank provider passes validation and is rejected by the switch's
        // discard arm.
        ValidateTestOptions(provider, model, apiKey, baseUrl);
        // Built fresh on every call and frozen, so it can be encoded after any await without
        // thread affinity.
        var bitmap = BuildTestBitmap();
        var sw = Stopwatch.StartNew();

        // OCR is always off for tests, and the image part is only attached when TestVision is set.
        var response = provider switch
        {
            OpenAiProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                "Prueba de conexión de ScreenShot PRO. Responde únicamente con OK.",
                options.TestVision,
                string.Empty,
                false,
                "OpenAI / ChatGPT",
                model,
                "https://api.openai.com/v1/chat/completions",
                apiKey,
                "Authorization",
                "Bearer",
                false,
                cancellationToken).ConfigureAwait(false),

            OpenRouterProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                "Prueba de conexión de ScreenShot PRO. Responde únicamente con OK.",
                options.TestVision,
                string.Empty,
                false,
                "OpenRouter",
                model,
                "https://openrouter.ai/api/v1/chat/completions",
                apiKey,
                "Authorization",
                "Bearer",
                true,
                cancellationToken).ConfigureAwait(false),

            GeminiProviderId => await CallGeminiAsync(
                bitmap,
                "Prueba de conexión de ScreenShot PRO. Responde únicamente con OK.",
                options.TestVision,
                string.Empty,
                false,
                model,
                apiKey,
                cancellationToken).ConfigureAwait(false),

            AnthropicProviderId => await CallAnthropicAsync(
                bitmap,
                "Prueba de conexión de ScreenShot PRO. Responde únicamente con OK.",
                options.TestVision,
                string.Empty,
                false,
                model,
                apiKey,
                cancellationToken).ConfigureAwait(false),

            OllamaProviderId => await CallOllamaAsync(
                bitmap,
                "Prueba de conexión de ScreenShot PRO. Responde únicamente con OK.",
                options.TestVision,
                string.Empty,
                false,
                NormalizeBaseUrl(baseUrl, "http://localhost:11434"),
                model,
                cancellationToken).ConfigureAwait(false),

            LmStudioProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                "Prueba de conexión de ScreenShot PRO. Responde únicamente con OK.",
                options.TestVision,
                string.Empty,
                false,
                "LM Studio local",
                model,
                BuildChatCompletionsUrl(baseUrl, "http://localhost:1234/v1"),
                string.Empty,
                "Authorization",
                "Bearer",
                false,
                cancellationToken).ConfigureAwait(false),

            CustomProviderId => await CallOpenAiCompatibleAsync(
                bitmap,
                "Prueba de conexión de ScreenShot PRO. Responde únicamente con OK.",
                options.TestVision,
                string.Empty,
                false,
                string.IsNullOrWhiteSpace(options.CustomName) ? "Proveedor personalizado" : options.CustomName.Trim(),
                model,
                BuildChatCompletionsUrl(baseUrl, "http://localhost:8000/v1"),
                apiKey,
                string.IsNullOrWhiteSpace(options.AuthHeader) ? "Authorization" : options.AuthHeader.Trim(),
                options.AuthPrefix?.Trim() ?? string.Empty,
                false,
                cancellationToken).ConfigureAwait(false),

            _ => throw new InvalidOperationException("Proveedor de IA no soportado por el probador.")
        };

        sw.Stop();
        // The reply is flattened to one line for display: each CR and each LF becomes a space.
        var summary = string.IsNullOrWhiteSpace(response.ResponseText)
            ? "Respuesta recibida correctamente."
            : response.ResponseText.Trim().Replace("\r", " ").Replace("\n", " ");

        // Example: a 250-character reply keeps its first 180 characters plus an ellipsis, 181 in
        // all.
        if (summary.Length > 180)
        {
            summary = summary[..180] + "…";
        }

        // Provider and model come from the response, so the custom display name is shown for the
        // Custom id.
        return new AiProviderTestResult(response.Provider, response.Model, sw.Elapsed, summary, options.TestVision);
    }

    /// <summary>
    /// The fixed Spanish instructions come first, then the user's instruction or a default one,
    /// then the OCR text only when requested and non-blank. The result is trimmed, which drops the
    /// trailing newline.
    /// </summary>
    private static string BuildPrompt(string userPrompt, string ocrText, bool includeOcr)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Analiza la captura de pantalla y responde en español con claridad y utilidad.");
        sb.AppendLine("Si hay un error técnico, explícalo y sugiere acciones concretas.");
        sb.AppendLine("Si ves tablas o datos, resume los puntos más relevantes.");
        sb.AppendLine();
        sb.AppendLine("Instrucción del usuario:");
        sb.AppendLine(string.IsNullOrWhiteSpace(userPrompt)
            ? "Explica qué muestra esta captura y destaca la información más útil."
            : userPrompt.Trim());

        if (includeOcr && !string.IsNullOrWhiteSpace(ocrText))
        {
            sb.AppendLine();
            sb.AppendLine("Texto OCR detectado como contexto adicional:");
            sb.AppendLine(ocrText.Trim());
        }

        return sb.ToString().Trim();
    }

    /// <summary>
    /// Shared by the OpenAI, OpenRouter, LM Studio and Custom paths. The text part always comes
    /// first and the image part is added as a PNG data URL. Unlike the other call methods, an empty
    /// reply here throws instead of returning blank text.
    /// </summary>
    private static async Task<AiVisualResponse> CallOpenAiCompatibleAsync(
        BitmapSource bitmap,
        string prompt,
        bool usedImage,
        string ocrText,
        bool usedOcr,
        string providerDisplayName,
        string model,
        string endpoint,
        string apiKey,
        string authHeader,
        string authPrefix,
        bool addOpenRouterHeaders,
        CancellationToken cancellationToken)
    {
        var content = new List<object>
        {
            new { type = "text", text = prompt }
        };

        if (usedImage)
        {
            content.Add(new
            {
                type = "image_url",
                image_url = new { url = BuildDataUrl(bitmap) }
            });
        }

        // JsonSerializer keeps anonymous property names as written, so snake_case names such as
        // image_url go onto the wire exactly as spelled.
        var payload = new
        {
            model,
            messages = new object[]
            {
                new
                {
                    role = "user",
                    content = content.ToArray()
                }
            },
            temperature = 0.2
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
        // The key header is added before any OpenRouter headers and only when the key is
        // non-blank.
        AddApiKeyHeader(request, authHeader, authPrefix, apiKey);

        // Attribution headers that only OpenRouter reads; the other OpenAI-style calls never send
        // them.
        if (addOpenRouterHeaders)
        {
            request.Headers.TryAddWithoutValidation("HTTP-Referer", "https://www.vendor.example/");
            request.Headers.TryAddWithoutValidation("X-OpenRouter-Title", "ScreenShot PRO");
        }

        request.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");
        // The body is read before checking the status so a failure can surface the provider's own
        // error text. A timeout from the shared client surfaces as a cancellation exception, not
        // as InvalidOperationException.
        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            // Example: a 401 with body {"error":{"message":"bad key"}} throws "bad key"; a 401
            // with an HTML body throws "HTTP 401 · Unauthorized".
            throw new InvalidOperationException(ExtractError(json, $"HTTP {(int)response.StatusCode} · {response.ReasonPhrase}"));
        }

        // A success body that is not JSON makes JsonDocument.Parse throw JsonException from inside
        // ExtractOpenAiText.
        var responseText = ExtractOpenAiText(json);
        if (string.IsNullOrWhiteSpace(responseText))
        {
            throw new InvalidOperationException("El proveedor respondió, pero no devolvió texto en choices[0].message.content.");
        }

        return new AiVisualResponse(
            providerDisplayName,
            model,
            prompt,
            responseText.Trim(),
            ocrText,
            usedImage,
            usedOcr);
    }

    /// <summary>
    /// Gemini sends the key in the query string instead of a header. Both model and key are
    /// percent-escaped so reserved characters cannot break the URL path or query.
    /// </summary>
    private static async Task<AiVisualResponse> CallGeminiAsync(
        BitmapSource bitmap,
        string prompt,
        bool usedImage,
        string ocrText,
        bool usedOcr,
        string model,
        string apiKey,
        CancellationToken cancellationToken)
    {
        var endpoint = $"https://generativelanguage.googleapis.com/v1beta/models/{Uri.EscapeDataString(model)}:generateContent?key={Uri.EscapeDataString(apiKey)}";
        var parts = new List<object>
        {
            new { text = prompt }
        };

        // The image goes after the prompt as raw base64 with an explicit MIME type, not as a data
        // URL.
        if (usedImage)
        {
            parts.Add(new
            {
                inline_data = new
                {
                    mime_type = "image/png",
                    data = BuildBase64(bitmap)
                }
            });
        }

        var payload = new
        {
            contents = new object[]
            {
                new
                {
                    parts = parts.ToArray()
                }
            },
            generationConfig = new
            {
                temperature = 0.2
            }
        };

        using var response = await Http.PostAsync(endpoint, new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ExtractError(json, $"HTTP {(int)response.StatusCode} · {response.ReasonPhrase}"));
        }

        // Only the first candidate is read. A missing content or parts property makes GetProperty
        // throw KeyNotFoundException, not InvalidOperationException.
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("candidates", out var candidates) || candidates.GetArrayLength() == 0)
        {
            throw new InvalidOperationException("Gemini respondió sin candidatos de texto.");
        }

        var firstCandidate = candidates[0];
        var contentElement = firstCandidate.GetProperty("content");
        var textParts = contentElement.GetProperty("parts");
        // Non-text parts are skipped and the text parts are joined with newlines; if there are
        // none, the response text is empty, and no error is raised.
        var responseText = string.Join("\n", textParts.EnumerateArray()
            .Where(p => p.TryGetProperty("text", out _))
            .Select(p => p.GetProperty("text").GetString() ?? string.Empty));

        return new AiVisualResponse(
            "Google Gemini",
            model,
            prompt,
            responseText.Trim(),
            ocrText,
            usedImage,
            usedOcr);
    }

    /// <summary>
    /// The image block comes before the text block here, the reverse of the OpenAI-style and Gemini
    /// payloads.
    /// </summary>
    private static async Task<AiVisualResponse> CallAnthropicAsync(
        BitmapSource bitmap,
        string prompt,
        bool usedImage,
        string ocrText,
        bool usedOcr,
        string model,
        string apiKey,
        CancellationToken cancellationToken)
    {
        var content = new List<object>();
        if (usedImage)
        {
            content.Add(new
            {
                type = "image",
                source = new
                {
                    type = "base64",
                    media_type = "image/png",
                    data = BuildBase64(bitmap)
                }
            });
        }

        content.Add(new
        {
            type = "text",
            text = prompt
        });

        // max_tokens is required by this endpoint and caps the reply length.
        var payload = new
        {
            model,
            max_tokens = 1600,
            messages = new object[]
            {
                new
                {
                    role = "user",
                    content = content.ToArray()
                }
            }
        };

        using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages");
        // The key goes in its own header and the request carries a fixed API version header;
        // AddApiKeyHeader is not used.
        request.Headers.TryAddWithoutValidation("x-api-key", apiKey);
        request.Headers.TryAddWithoutValidation("anthropic-version", "2023-06-01");
        request.Content = new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ExtractError(json, $"HTTP {(int)response.StatusCode} · {response.ReasonPhrase}"));
        }

        using var doc = JsonDocument.Parse(json);
        // A content value that is present but not an array makes EnumerateArray below throw
        // InvalidOperationException.
        if (!doc.RootElement.TryGetProperty("content", out var contentElement))
        {
            throw new InvalidOperationException("Claude respondió sin contenido.");
        }

        // Only blocks with a text property are kept and joined with newlines.
        var responseText = string.Join("\n", contentElement.EnumerateArray()
            .Where(p => p.TryGetProperty("text", out _))
            .Select(p => p.GetProperty("text").GetString() ?? string.Empty));

        return new AiVisualResponse(
            "Anthropic Claude",
            model,
            prompt,
            responseText.Trim(),
            ocrText,
            usedImage,
            usedOcr);
    }

    /// <summary>
    /// baseUrl has already been through NormalizeBaseUrl, so it has no trailing slash and
    /// "/api/chat" can be appended directly.
    /// </summary>
    private static async Task<AiVisualResponse> CallOllamaAsync(
        BitmapSource bitmap,
        string prompt,
        bool usedImage,
        string ocrText,
        bool usedOcr,
        string baseUrl,
        string model,
        CancellationToken cancellationToken)
    {
        // A dictionary is used so the images key is left out entirely when no image is sent,
        // rather than being serialized as null.
        var message = usedImage
            ? new Dictionary<string, object>
            {
                ["role"] = "user",
                ["content"] = prompt,
                ["images"] = new[] { BuildBase64(bitmap) }
            }
            : new Dictionary<string, object>
            {
                ["role"] = "user",
                ["content"] = prompt
            };

        // stream = false makes the server return one JSON object instead of streamed chunks, which
        // the single Parse below depends on.
        var payload = new
        {
            model,
            stream = false,
            messages = new object[] { message }
        };

        using var response = await Http.PostAsync($"{baseUrl}/api/chat", new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json"), cancellationToken).ConfigureAwait(false);
        var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(ExtractError(json, $"HTTP {(int)response.StatusCode} · {response.ReasonPhrase}"));
        }

        using var doc = JsonDocument.Parse(json);
        // Missing message or content properties throw KeyNotFoundException; a blank reply is
        // returned as is.
        var responseText = doc.RootElement.GetProperty("message").GetProperty("content").GetString() ?? string.Empty;
        return new AiVisualResponse("Ollama local", model, prompt, responseText.Trim(), ocrText, usedImage, usedOcr);
    }

    /// <summary>
    /// Checks run in this order: provider, model, key for cloud providers, URL for local and custom
    /// providers. The first failure throws with a Spanish message. A custom key is optional.
    /// </summary>
    private static void ValidateTestOptions(string provider, string model, string apiKey, string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(provider))
        {
            throw new InvalidOperationException("Selecciona un proveedor de IA.");
        }

        if (string.IsNullOrWhiteSpace(model))
        {
            throw new InvalidOperationException("Indica el modelo que quieres probar.");
        }

        if (provider is OpenAiProviderId or OpenRouterProviderId or GeminiProviderId or AnthropicProviderId)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new InvalidOperationException("La API Key está vacía.");
            }
        }

        // The URL is validated only for providers that use it; the cloud endpoints are fixed.
        if (provider is OllamaProviderId or LmStudioProviderId or CustomProviderId)
        {
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new InvalidOperationException("La URL del proveedor está vacía.");
            }

            ValidateHttpUrl(baseUrl);
        }
    }

    /// <summary>
    /// A blank key adds no header at all, which is what keyless local servers need. A blank header
    /// name falls back to Authorization.
    /// </summary>
    private static void AddApiKeyHeader(HttpRequestMessage request, string authHeader, string authPrefix, string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return;
        }

        var header = string.IsNullOrWhiteSpace(authHeader) ? "Authorization" : authHeader.Trim();
        // Example: prefix "Bearer" and key " abc " give "Bearer abc"; a blank prefix sends just
        // "abc".
        var value = string.IsNullOrWhiteSpace(authPrefix) ? apiKey.Trim() : authPrefix.Trim() + " " + apiKey.Trim();
        // Adding without validation lets custom header names and values through without the
        // typed-header parsing rules.
        request.Headers.TryAddWithoutValidation(header, value);
    }

    /// <summary>
    /// Reads choices[0].message.content and returns empty for any missing piece, so the caller
    /// decides how to report it.
    /// </summary>
    private static string ExtractOpenAiText(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
        {
            return string.Empty;
        }

        var first = choices[0];
        if (!first.TryGetProperty("message", out var message) || !message.TryGetProperty("content", out var contentElement))
        {
            return string.Empty;
        }

        // Content may be a plain string or an array of parts; both shapes appear in
        // OpenAI-compatible replies.
        if (contentElement.ValueKind == JsonValueKind.String)
        {
            return contentElement.GetString() ?? string.Empty;
        }

        // Array items may be strings or objects with a string text field; any other kind of item
        // is skipped.
        if (contentElement.ValueKind == JsonValueKind.Array)
        {
            var values = new List<string>();
            foreach (var item in contentElement.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String)
                {
                    values.Add(item.GetString() ?? string.Empty);
                    continue;
                }

                if (item.ValueKind == JsonValueKind.Object && item.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String)
                {
                    values.Add(textElement.GetString() ?? string.Empty);
                }
            }

            // Whitespace-only pieces are dropped before joining, so ["", {"text":"Hi"}] gives
            // "Hi".
            return string.Join("\n", values.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        return string.Empty;
    }

    /// <summary>
    /// Encodes the bitmap as PNG in memory, which is the format named by every image MIME type in
    /// this class.
    /// </summary>
    private static string BuildBase64(BitmapSource bitmap)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return Convert.ToBase64String(ms.ToArray());
    }

    private static string BuildDataUrl(BitmapSource bitmap)
    {
        return "data:image/png;base64," + BuildBase64(bitmap);
    }

    /// <summary>
    /// Builds a 64×64 opaque image: a square of one gray tone on a background of another, giving a
    /// vision model something to see.
    /// </summary>
    private static BitmapSource BuildTestBitmap()
    {
        // Four bytes per pixel in Bgra32 order, 16384 bytes in all.
        var pixels = new byte[64 * 64 * 4];
        for (var y = 0; y < 64; y++)
        {
            for (var x = 0; x < 64; x++)
            {
                // Example: x = 1, y = 2 gives index (2·64 + 1)·4 = 516.
                var i = (y * 64 + x) * 4;
                // The bounds are inclusive, so the square is 28 pixels wide and 28 tall.
                var inSquare = x >= 18 && x <= 45 && y >= 18 && y <= 45;
                var tone = inSquare ? (byte)0x3C : (byte)0xEE;
                pixels[i] = tone;
                pixels[i + 1] = tone;
                pixels[i + 2] = tone;
                pixels[i + 3] = 255;
            }
        }

        // Stride is 64·4 = 256 bytes per row, which matches the pixel array layout.
        var bitmap = BitmapSource.Create(64, 64, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null, pixels, 64 * 4);
        // Freezing makes the bitmap readable from whatever thread resumes after an await.
        bitmap.Freeze();
        return bitmap;
    }

    private static string NormalizeBaseUrl(string url, string fallback)
    {
        var value = string.IsNullOrWhiteSpace(url) ? fallback : url.Trim();
        ValidateHttpUrl(value);
        return value.TrimEnd('/');
    }

    private static string BuildChatCompletionsUrl(string url, string fallback)
    {
        var normalized = NormalizeBaseUrl(url, fallback);
        if (normalized.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
        {
            return normalized;
        }

        return normalized + "/chat/completions";
    }

    private static void ValidateHttpUrl(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("La URL debe ser absoluta y comenzar por http:// o https://.");
        }
    }

    private static bool HasText(string value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// Decrypts the stored value just to test for non-blank text, so a value that no longer
    /// decrypts counts as missing.
    /// </summary>
    private static bool HasSecret(string protectedValue) => !string.IsNullOrWhiteSpace(AiSecretProtector.Unprotect(protectedValue));

    /// <summary>
    /// Returns the first message found from error as a string, error.message, or a top-level
    /// message string. Unparsable JSON, including an empty body, falls back to the HTTP status
    /// text.
    /// </summary>
    private static string ExtractError(string json, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("error", out var error))
            {
                if (error.ValueKind == JsonValueKind.String)
                {
                    return error.GetString() ?? fallback ?? "Error";
                }

                // A non-string message makes GetString throw; the catch turns that into the
                // fallback.
                if (error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var message))
                {
                    return message.GetString() ?? fallback ?? "Error";
                }
            }

            if (doc.RootElement.TryGetProperty("message", out var topMessage) && topMessage.ValueKind == JsonValueKind.String)
            {
                return topMessage.GetString() ?? fallback ?? "Error";
            }
        }
        catch
        {
            // Ignora el JSON malformado y usa el mensaje base.
        }

        // Callers always pass a status string, so the generic text only appears for a blank
        // fallback.
        return string.IsNullOrWhiteSpace(fallback) ? "La IA no devolvió una respuesta válida." : fallback;
    }

    /// <summary>
    /// One client is shared by all calls, so connections are reused. The 90-second timeout covers a
    /// whole request and response; when it runs out, the request is cancelled.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(90)
    };

    /// <summary>
    /// The switch-based methods match these ids against the trimmed setting or option string, with
    /// case mattering.
    /// </summary>
    private const string OpenAiProviderId = "OpenAI";
    private const string OpenRouterProviderId = "OpenRouter";
    private const string GeminiProviderId = "Gemini";
    private const string AnthropicProviderId = "Anthropic";
    private const string OllamaProviderId = "Ollama";
    private const string LmStudioProviderId = "LMStudio";
    private const string CustomProviderId = "Custom";
}
