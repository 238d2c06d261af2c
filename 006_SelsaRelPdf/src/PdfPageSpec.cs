/*
 * Immutable record describing a page to generate: its width, height, text lines, and a rotation
 * that defaults to zero.
 */
using System.Security.Cryptography;

namespace SelsaRel.Pdf;

public sealed record PdfPageSpec(float Width, float Height, IReadOnlyList<string> Lines, int Rotate = 0);
