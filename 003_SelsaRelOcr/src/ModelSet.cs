namespace SelsaRel.Ocr;

/// <summary>
/// The immutable configuration for one batch: where the models are, which
/// languages to use, and a fingerprint that identifies them.
/// </summary>
internal sealed record ModelSet(string DataPath, string Languages, byte[] NativeDataPath, string Fingerprint);
