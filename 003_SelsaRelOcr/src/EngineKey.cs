namespace SelsaRel.Ocr;

/// <summary>
/// What makes two recognitions interchangeable: the same resolved model folder and the same
/// language list. These are what a <see cref="TesseractEngine"/> is loaded with.
/// </summary>
internal readonly record struct EngineKey(string DataPath, string Languages);
