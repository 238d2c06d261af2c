namespace SelsaRel.Pdf;

/// <summary>Page size in PDF points.</summary>
public readonly record struct PageSize(float Width, float Height);
