/*
 * A second PDFium document of one catalog source that only the production writer imports from,
 * so that changes made for a production never reach the shared document that viewers render.
 * Each page is prepared once before its first import: signature widgets that carry a signed value
 * have that value replaced, so the imported page keeps the signature's appearance but no longer
 * drags the signature dictionary, whose bytes can't match the new file, along with it; pages the
 * writer asks to have wrapped get their content enclosed in q … Q. A form-fill environment over
 * the copy tells the annotations' field types. Every member expects the PDFium lock to be held.
 */
using System.Runtime.InteropServices;
using SelsaRel.Pdf.Interop;

namespace SelsaRel.Pdf;

internal sealed class PrivateSourceCopy
{
    /// <summary>Zeroed room for the engine's form-fill information structure, version 1 of which is far smaller.</summary>
    private const int FormInfoBytes = 1024;

    private readonly HashSet<int> _prepared = [];
    private readonly HashSet<int> _wrapped = [];
    /// <summary>The engine keeps this pointer for as long as the form environment lives.</summary>
    private IntPtr _formInfo;
    private IntPtr _form;

    private PrivateSourceCopy(IntPtr document) => Document = document;

    /// <summary>The copy's PDFium document, which pages are imported from.</summary>
    public IntPtr Document { get; private set; }

    /// <summary>Loads a second copy of the source's file with its password.</summary>
    public static PrivateSourceCopy OpenLocked(PdfSourceCatalog.OpenSource source) =>
        new(PdfSourceCatalog.LoadDocumentLocked(source.Path, source.Password));

    /// <summary>Whether the copy's page is drawn inside a q … Q wrapper.</summary>
    public bool IsWrapped(int pageIndex) => _wrapped.Contains(pageIndex);

    /// <summary>
    /// Prepares each page for import: signed values are cleared on its first preparation, and
    /// pages <paramref name="wrap"/> selects are wrapped once. Returns how many pages were changed.
    /// </summary>
    public unsafe int PrepareLocked(IReadOnlyList<int> pages, Func<int, bool> wrap, string path)
    {
        int changed = 0;
        foreach (int index in pages)
        {
            bool first = _prepared.Add(index);
            bool wrapNow = wrap(index) && !_wrapped.Contains(index);
            if (!first && !wrapNow)
                continue;

            var page = PdfiumNative.FPDF_LoadPage(Document, index);
            if (page == IntPtr.Zero)
                throw new InvalidDataException($"Page {index + 1} of '{path}' could not be loaded.");
            try
            {
                bool pageChanged = first && ClearSignedValues(page);
                if (wrapNow)
                {
                    var identity = FsMatrix.Identity;
                    if (PdfiumNative.FPDFPage_TransFormWithClip(page, &identity, null) == 0)
                        throw new InvalidOperationException($"Page {index + 1} of '{path}' could not be wrapped.");
                    _wrapped.Add(index);
                    pageChanged = true;
                }

                if (pageChanged)
                    changed++;
            }
            finally
            {
                PdfiumNative.FPDF_ClosePage(page);
            }
        }

        return changed;
    }

    public void CloseLocked()
    {
        if (_form != IntPtr.Zero)
            PdfiumNative.FPDFDOC_ExitFormFillEnvironment(_form);
        _form = IntPtr.Zero;
        if (_formInfo != IntPtr.Zero)
            Marshal.FreeHGlobal(_formInfo);
        _formInfo = IntPtr.Zero;
        if (Document != IntPtr.Zero)
            PdfiumNative.FPDF_CloseDocument(Document);
        Document = IntPtr.Zero;
    }

    /// <summary>Replaces the /V of every signature widget on the page that has one; true when any did.</summary>
    private unsafe bool ClearSignedValues(IntPtr page)
    {
        bool cleared = false;
        int count = PdfiumNative.FPDFPage_GetAnnotCount(page);
        for (int i = 0; i < count; i++)
        {
            var annotation = PdfiumNative.FPDFPage_GetAnnot(page, i);
            if (annotation == IntPtr.Zero)
                continue;
            try
            {
                if (PdfiumNative.FPDFAnnot_GetSubtype(annotation) == PdfiumNative.FPDF_ANNOT_WIDGET
                    && PdfiumNative.FPDFAnnot_GetFormFieldType(FormLocked(), annotation) == PdfiumNative.FPDF_FORMFIELD_SIGNATURE
                    && PdfiumNative.FPDFAnnot_HasKey(annotation, "V") != 0)
                {
                    if (PdfiumNative.FPDFAnnot_SetStringValue(annotation, "V", "") == 0)
                        throw new InvalidOperationException("PDFium could not clear a signature value.");
                    cleared = true;
                }
            }
            finally
            {
                PdfiumNative.FPDFPage_CloseAnnot(annotation);
            }
        }

        return cleared;
    }

    private unsafe IntPtr FormLocked()
    {
        if (_form != IntPtr.Zero)
            return _form;

        _formInfo = Marshal.AllocHGlobal(FormInfoBytes);
        new Span<byte>((void*)_formInfo, FormInfoBytes).Clear();
        *(int*)_formInfo = 1; // version
        _form = PdfiumNative.FPDFDOC_InitFormFillEnvironment(Document, (void*)_formInfo);
        if (_form == IntPtr.Zero)
        {
            Marshal.FreeHGlobal(_formInfo);
            _formInfo = IntPtr.Zero;
            throw new InvalidOperationException("PDFium could not read the source's form fields.");
        }
        return _form;
    }
}
