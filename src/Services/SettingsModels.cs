namespace ScreenShotPro.Services;

/// <summary>
/// Result returned by the consolidated AI visual question workflow.
/// The UI can display ResponseText while writers can store the full payload.
/// </summary>
public sealed record AiVisualResponse(
    string Provider,
    string Model,
    string Prompt,
    string ResponseText,
    string OcrText,
    bool UsedImage,
    bool UsedOcr);

/// <summary>
/// Options for testing an AI provider from Settings.
/// </summary>
public sealed record AiProviderTestOptions(
    string Provider,
    string Model,
    string ApiKey = "",
    string BaseUrl = "",
    string CustomName = "",
    string AuthHeader = "Authorization",
    string AuthPrefix = "Bearer",
    bool TestVision = true);

/// <summary>
/// Outcome of a provider test run with AiProviderTestOptions; Elapsed is the measured duration,
/// ResponsePreview holds display text, and TestedVision records whether vision was exercised.
/// </summary>
public sealed record AiProviderTestResult(
    string Provider,
    string Model,
    TimeSpan Elapsed,
    string ResponsePreview,
    bool TestedVision);
