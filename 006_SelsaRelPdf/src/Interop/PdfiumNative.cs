/*
 * Declares source-generated P/Invoke entry points into the native pdfium engine and the constants
 * passed to it or compared with its results. Handles are raw IntPtr values; documents, pages, text
 * pages, annotations and bitmaps each need their own close or destroy call.
 * FPDF_InitLibraryWithConfig must run before any other call.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;

namespace SelsaRel.Pdf.Interop
{
    internal static partial class PdfiumNative
    {
        private const string Lib = "pdfium";

        public const int FPDF_ERR_SUCCESS = 0;
        public const int FPDF_ERR_UNKNOWN = 1;
        public const int FPDF_ERR_FILE = 2;
        public const int FPDF_ERR_FORMAT = 3;
        public const int FPDF_ERR_PASSWORD = 4;
        public const int FPDF_ERR_SECURITY = 5;
        public const int FPDF_ERR_PAGE = 6;
        public const int FPDF_ANNOT = 0x01;
        public const int FPDF_RENDER_LIMITEDIMAGECACHE = 0x200;
        /// <summary>
        /// Pixel format for FPDFBitmap_CreateEx; each pixel takes four bytes, so a bitmap 100
        /// pixels wide needs a stride of at least 400.
        /// </summary>
        public const int FPDFBitmap_BGRx = 3;
        public const int PDFACTION_GOTO = 1;

        /// <summary>
        /// Fill mode for FPDFPath_SetDrawMode; the page object type values below are compared with
        /// FPDFPageObj_GetType results.
        /// </summary>
        public const int FPDF_FILLMODE_WINDING = 2;
        public const int FPDF_PAGEOBJ_TEXT = 1;
        public const int FPDF_PAGEOBJ_PATH = 2;
        public const int FPDF_PAGEOBJ_IMAGE = 3;
        public const int FPDF_TEXTRENDERMODE_FILL = 0;

        public const int FPDF_ANNOT_WIDGET = 20;
        public const int FPDF_FORMFIELD_SIGNATURE = 7;

        /// <summary>
        /// Runs once before any other engine call; the config's Version field selects which of its
        /// fields the engine reads.
        /// </summary>
        [LibraryImport(Lib)] public static partial void FPDF_InitLibraryWithConfig(in FpdfLibraryConfig config);
        [LibraryImport(Lib)] public static partial CULong FPDF_GetLastError();
        /// <summary>
        /// Both strings are passed as UTF-8, and a null password passes a null pointer. Returns
        /// IntPtr.Zero on failure; a non-zero handle is released with FPDF_CloseDocument after its
        /// pages are closed.
        /// </summary>
        [LibraryImport(Lib)] internal static partial IntPtr FPDF_LoadDocument(
            [MarshalAs(UnmanagedType.LPUTF8Str)] string filePath,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
        [LibraryImport(Lib)] public static partial int FPDF_GetPageCount(IntPtr document);
        [LibraryImport(Lib)] public static partial int FPDF_GetPageSizeByIndexF(IntPtr document, int pageIndex, out FsSizeF size);
        [LibraryImport(Lib)] public static partial IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [LibraryImport(Lib)] public static partial void FPDF_ClosePage(IntPtr page);
        [LibraryImport(Lib)] public static partial void FPDF_CloseDocument(IntPtr document);
        [LibraryImport(Lib)] public static partial int FPDF_GetPageBoundingBox(IntPtr page, out FsRectF rect);
        /// <summary>
        /// The start and size arguments place the page inside the bitmap in pixels: a 612 by 792
        /// point page drawn at 2 pixels per point takes sizeX 1224 and sizeY 1584. Rotate counts
        /// quarter turns from 0 to 3.
        /// </summary>
        [LibraryImport(Lib)] public static partial void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page,
            int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        /// <summary>
        /// A null firstScan lets the engine allocate the pixels; a caller buffer must stay pinned
        /// and alive until FPDFBitmap_Destroy.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial IntPtr FPDFBitmap_CreateEx(
            int width, int height, int format, void* firstScan, int stride);
        [LibraryImport(Lib)] public static partial int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top,
            int width, int height, CULong color);
        [LibraryImport(Lib)] public static partial void FPDFBitmap_Destroy(IntPtr bitmap);
        /// <summary>
        /// Two-call pattern: with a null buffer it returns the needed byte count of UTF-16LE text
        /// plus a two-byte terminator, so a value of "Ab" needs 6 bytes; a second call fills a
        /// buffer of that size.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial CULong FPDF_GetMetaText(IntPtr document,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string tag, void* buffer, CULong bufferLength);

        /// <summary>
        /// Passing IntPtr.Zero as the bookmark gives the first top-level entry; following children
        /// and siblings until IntPtr.Zero visits the whole outline.
        /// </summary>
        [LibraryImport(Lib)] public static partial IntPtr FPDFBookmark_GetFirstChild(IntPtr document, IntPtr bookmark);
        [LibraryImport(Lib)] public static partial IntPtr FPDFBookmark_GetNextSibling(IntPtr document, IntPtr bookmark);
        [LibraryImport(Lib)] public static unsafe partial CULong FPDFBookmark_GetTitle(IntPtr bookmark, void* buffer, CULong bufferLength);
        /// <summary>
        /// A bookmark may hold a direct destination or an action; when this returns IntPtr.Zero, an
        /// action of type PDFACTION_GOTO can supply one through FPDFAction_GetDest.
        /// </summary>
        [LibraryImport(Lib)] public static partial IntPtr FPDFBookmark_GetDest(IntPtr document, IntPtr bookmark);
        [LibraryImport(Lib)] public static partial IntPtr FPDFBookmark_GetAction(IntPtr bookmark);
        [LibraryImport(Lib)] public static partial CULong FPDFAction_GetType(IntPtr action);
        [LibraryImport(Lib)] public static partial IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);
        [LibraryImport(Lib)] public static partial int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);

        [LibraryImport(Lib)] public static partial int FPDFDoc_GetAttachmentCount(IntPtr document);
        [LibraryImport(Lib)] public static partial IntPtr FPDFDoc_GetAttachment(IntPtr document, int index);
        [LibraryImport(Lib)] public static unsafe partial CULong FPDFAttachment_GetName(IntPtr attachment, void* buffer, CULong bufferLength);
        /// <summary>
        /// With a null buffer, length still reports the file's byte size, so the bytes are read in
        /// two calls; returns non-zero on success.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial int FPDFAttachment_GetFile(IntPtr attachment, void* buffer, CULong bufferLength, out CULong length);

        [LibraryImport(Lib)] public static partial int FPDF_DocumentHasValidCrossReferenceTable(IntPtr document);
        [LibraryImport(Lib)] public static partial int FPDF_GetSecurityHandlerRevision(IntPtr document);
        [LibraryImport(Lib)] public static partial IntPtr FPDF_CreateNewDocument();
        [LibraryImport(Lib)] public static partial IntPtr FPDFPage_New(IntPtr document, int pageIndex, double width, double height);
        /// <summary>
        /// A new text object belongs to the caller until FPDFPage_InsertObject succeeds, and is
        /// otherwise freed with FPDFPageObj_Destroy.
        /// </summary>
        [LibraryImport(Lib)] internal static partial IntPtr FPDFPageObj_NewTextObj(
            IntPtr document,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string font,
            float fontSize);
        [LibraryImport(Lib)] public static partial int FPDFText_SetText(
            IntPtr textObject,
            [MarshalAs(UnmanagedType.LPWStr)] string text);
        [LibraryImport(Lib)] public static partial int FPDFPage_GetRotation(IntPtr page);
        [LibraryImport(Lib)] public static partial void FPDFPage_SetRotation(IntPtr page, int rotate);
        /// <summary>
        /// On success the page owns the object. Edits reach the saved file only after
        /// FPDFPage_GenerateContent rewrites the page's content.
        /// </summary>
        [LibraryImport(Lib)] public static partial int FPDFPage_InsertObject(IntPtr page, IntPtr pageObject);
        [LibraryImport(Lib)] public static partial int FPDFPage_GenerateContent(IntPtr page);
        [LibraryImport(Lib)] public static partial void FPDFPageObj_Destroy(IntPtr pageObject);
        [LibraryImport(Lib)] public static partial int FPDFPage_RemoveObject(IntPtr page, IntPtr pageObject);
        [LibraryImport(Lib)] public static partial int FPDFPageObj_SetFillColor(IntPtr pageObject,
            uint r, uint g, uint b, uint a);
        /// <summary>
        /// Applies the matrix [a b c d e f], mapping (x, y) to (a*x + c*y + e, b*x + d*y + f); the
        /// arguments 1, 0, 0, 1, 10, 20 shift an object 10 right and 20 up.
        /// </summary>
        [LibraryImport(Lib)] public static partial void FPDFPageObj_Transform(IntPtr pageObject,
            double a, double b, double c, double d, double e, double f);
        /// <summary>
        /// x and y give the lower-left corner in page space; FPDFPath_SetDrawMode with
        /// FPDF_FILLMODE_WINDING and stroke 0 makes the rectangle filled without an outline.
        /// </summary>
        [LibraryImport(Lib)] public static partial IntPtr FPDFPageObj_CreateNewRect(
            float x, float y, float width, float height);
        [LibraryImport(Lib)] public static partial int FPDFPath_SetDrawMode(
            IntPtr path, int fillMode, int stroke);
        [LibraryImport(Lib)] public static partial int FPDFPage_CountObjects(IntPtr page);
        [LibraryImport(Lib)] public static partial IntPtr FPDFPage_GetObject(IntPtr page, int index);
        [LibraryImport(Lib)] public static partial int FPDFPageObj_GetType(IntPtr pageObject);
        [LibraryImport(Lib)] public static partial int FPDFPageObj_HasTransparency(IntPtr pageObject);
        [LibraryImport(Lib)] public static partial int FPDFTextObj_GetTextRenderMode(IntPtr textObject);
        /// <summary>
        /// Outputs come in left, bottom, right, top order, unlike the field order of FsRectF.
        /// </summary>
        [LibraryImport(Lib)] public static partial int FPDFPageObj_GetBounds(
            IntPtr pageObject,
            out float left,
            out float bottom,
            out float right,
            out float top);
        [LibraryImport(Lib)] public static unsafe partial int FPDFPage_TransFormWithClip(
            IntPtr page,
            FsMatrix* matrix,
            FsRectF* clipRect);
        [LibraryImport(Lib)] public static partial IntPtr FPDFPageObj_GetClipPath(IntPtr pageObject);
        [LibraryImport(Lib)] public static partial int FPDFClipPath_CountPaths(IntPtr clipPath);
        [LibraryImport(Lib)] public static partial int FPDFPageObj_CountMarks(IntPtr pageObject);

        [LibraryImport(Lib)] public static partial int FPDF_GetSignatureCount(IntPtr document);
        [LibraryImport(Lib)] public static partial IntPtr FPDF_GetSignatureObject(IntPtr document, int index);
        [LibraryImport(Lib)] public static unsafe partial CULong FPDFSignatureObj_GetContents(IntPtr signature, void* buffer,
            CULong length);
        /// <summary>
        /// Length counts ints, not bytes; the result is the number of ints, which form offset and
        /// length pairs, so a range of 0, 1000, 5000, 200 returns 4.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial CULong FPDFSignatureObj_GetByteRange(IntPtr signature, int* buffer,
            CULong length);
        [LibraryImport(Lib)] public static unsafe partial CULong FPDFSignatureObj_GetSubFilter(
            IntPtr signature, byte* buffer, CULong length);

        [LibraryImport(Lib)] public static partial int FPDFPage_GetAnnotCount(IntPtr page);
        [LibraryImport(Lib)] public static partial IntPtr FPDFPage_GetAnnot(IntPtr page, int index);
        [LibraryImport(Lib)] public static partial void FPDFPage_CloseAnnot(IntPtr annotation);
        /// <summary>
        /// Removing an annotation shifts later indices down by one, so removing several works from
        /// the last index back to the first.
        /// </summary>
        [LibraryImport(Lib)] public static partial int FPDFPage_RemoveAnnot(IntPtr page, int index);
        [LibraryImport(Lib)] internal static unsafe partial CULong FPDFAnnot_GetStringValue(
            IntPtr annotation,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
            void* buffer,
            CULong bufferLength);
        [LibraryImport(Lib)] internal static partial int FPDFAnnot_HasKey(
            IntPtr annotation,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
        [LibraryImport(Lib)] internal static partial int FPDFAnnot_SetStringValue(
            IntPtr annotation,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string key,
            [MarshalAs(UnmanagedType.LPWStr)] string value);
        [LibraryImport(Lib)] public static partial int FPDFAnnot_GetSubtype(IntPtr annotation);
        [LibraryImport(Lib)] public static partial int FPDFAnnot_GetFormFieldType(IntPtr form, IntPtr annotation);

        /// <summary>
        /// formInfo points to the engine's form-fill information structure; the returned handle is
        /// released with FPDFDOC_ExitFormFillEnvironment before the document is closed.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial IntPtr FPDFDOC_InitFormFillEnvironment(
            IntPtr document, void* formInfo);
        [LibraryImport(Lib)] public static partial void FPDFDOC_ExitFormFillEnvironment(IntPtr form);
        /// <summary>
        /// pageIndices holds length zero-based source indices, or is null to import every page;
        /// index is the insert position in the destination. Returns non-zero on success.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial int FPDF_ImportPagesByIndex(
            IntPtr destDocument, IntPtr srcDocument, int* pageIndices, CULong length, int index);
        /// <summary>
        /// fileWrite points to a structure laid out like PdfSaver's FileWrite; the engine pushes
        /// its output through that structure's callback, and a return of zero means the save
        /// failed.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial int FPDF_SaveAsCopy(IntPtr document,
            void* fileWrite, CULong flags);

        [LibraryImport(Lib)] public static partial IntPtr FPDFText_LoadPage(IntPtr page);
        [LibraryImport(Lib)] public static partial void FPDFText_ClosePage(IntPtr textPage);
        [LibraryImport(Lib)] public static partial int FPDFText_CountChars(IntPtr textPage);
        /// <summary>
        /// result needs room for count characters plus a terminator, so asking for 10 characters
        /// needs 11, and the return value counts the terminator.
        /// </summary>
        [LibraryImport(Lib)] public static unsafe partial int FPDFText_GetText(IntPtr textPage, int startIndex, int count, char* result);
    }
}
