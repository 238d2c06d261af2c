namespace SelsaRel.Core.Persistence;

/// <summary>How much of the machine background OCR may use, from none to all of it.</summary>
public enum BackgroundOcrEffort
{
    Off,
    Low,
    Medium,
    Full,
    Max,
}
