namespace SelsaRel.Core.Export;

/// <summary>Whether OCR can run: still being checked (the workers haven't answered yet), ready, or unavailable.</summary>
public enum OcrEngineState
{
    Checking = 0,
    Ready,
    Unavailable,
}
