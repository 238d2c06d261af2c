namespace SelsaRel.Core.Export;

/// <summary>Where a page's text comes from: the text layer with OCR for pages whose layer is too thin, the text layer alone, or OCR on every page.</summary>
public enum TextSource
{
    TextLayerWithOcrFallback = 0,
    TextLayerOnly,
    OcrAll,
}
