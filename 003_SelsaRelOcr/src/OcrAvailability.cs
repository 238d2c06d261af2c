namespace SelsaRel.Ocr;

/// <summary>
/// Whether OCR can run in this process, and the engine version when it can.
/// </summary>
public sealed record OcrAvailability(bool IsAvailable, string? EngineVersion, string? Error);
