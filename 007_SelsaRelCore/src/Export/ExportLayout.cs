/*
 * Maps each exported image and text file to a folder, an optional numbered sub-folder and a
 * sanitized file name, then writes that place as a load-file, manifest or disk path. Everything is
 * fixed at construction from a project snapshot. In split-name mode the resolved per-document
 * names are used; otherwise files are named after the primary numbering and grouped by their
 * ordinal. Page and document lookups delegate to each other depending on whether images are per
 * page, so a caller may ask by either.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SelsaRel.Core.Editing;
using SelsaRel.Core.Model;
using SelsaRel.Core.Numbering;
using SelsaRel.Core.Unitization;

namespace SelsaRel.Core.Export;

/// <summary>
/// Where an export places each image and text file, and how those places are
/// written in the load file, the manifest and on disk.
/// </summary>
sealed class ExportLayout {
    readonly ExportSettings _settings;
    readonly UnitizationIndex _index;
    readonly NumberingResult _primary;
    /// <summary>
    /// Fixed at construction and used only for load-file paths; manifest paths always use '/'.
    /// </summary>
    readonly char _separator;

    public ExportLayout(ProjectSnapshot snapshot) {
        _settings = snapshot.Project.Export;
        _index = snapshot.Index;
        _primary = snapshot.Primary;
        _separator = _settings.LoadFile.UseBackslashes ? '\\' : '/';
        // Names are resolved once here, and their presence switches every image and text path to
        // split-name output and turns PerPage off.
        if(snapshot.Project.Mode == ProjectMode.SplitName)
            Names = SplitNaming.Resolve(snapshot.Project, snapshot.Index);
    }

    /// <summary>The per-document names in split-name mode; null otherwise.</summary>
    public IReadOnlyList<DocumentName>? Names { get; }

    /// <summary>Whether each image file holds a single page.</summary>
    public bool PerPage =>
        Names is null && _settings.PdfMode == PdfOutputMode.PerPage;

    /// <summary>How many image files the export writes.</summary>
    public int ImageFileCount =>
        PerPage ? _index.IncludedPageCount : _index.Documents.Count;

    public RelativePath GetDocumentImagePath(int documentIndex) {
        var names = Names;
        // Split-name files go straight into the resolved folder, with no numbered sub-folder.
        if(names is not null)
            return new RelativePath(names[documentIndex].Folder, null, names[documentIndex].Name + ".pdf");
        // With one page per file, a document's image is the file of its first page.
        if(PerPage)
            return GetPageImagePath(_index.Documents[documentIndex].FirstPage);
        return ImagePath(documentIndex, DocumentFileId(documentIndex));
    }

    public RelativePath GetPageImagePath(int pageIndex) {
        // When each file holds a whole document, a page maps to its document's file; the two
        // methods call each other only on opposite PerPage values, so they do not loop.
        if(!PerPage)
            return GetDocumentImagePath(_index.DocumentOfPage(pageIndex));
        // The sub-folder follows the page's production ordinal, and the file name is the page's
        // primary id.
        return ImagePath(_index.ProductionOrdinal(pageIndex), _primary.GetPageId(pageIndex));
    }

    public RelativePath GetImagePathByOrdinal(int fileOrdinal) =>
        PerPage
            ? GetPageImagePath(_index.PageAtProductionOrdinal(fileOrdinal))
            : GetDocumentImagePath(fileOrdinal);

    public RelativePath GetTextPath(int documentIndex) {
        var names = Names;
        if(names is not null)
            return new RelativePath(names[documentIndex].Folder, null, names[documentIndex].Name + ".txt");
        // There is one text file per document, so its sub-folder follows the document index even
        // when images are per page.
        return new RelativePath(_settings.TextFolderName,
            GetSubfolder(documentIndex), FileNameRules.Sanitize(DocumentFileId(documentIndex)) + ".txt");
    }

    /// <summary>
    /// The id a document's files are named after: its doc id at source-name
    /// level, its beg doc otherwise.
    /// </summary>
    public string DocumentFileId(int documentIndex) =>
        _primary.Schema.Level == NumberingLevel.SourceName
            ? _primary.GetDocId(documentIndex)
            : _primary.GetBegDoc(documentIndex);

    /// <summary>
    /// The sub-folder a file at <paramref name="fileOrdinal"/> falls into, or
    /// null when the per-folder cap is off.
    /// </summary>
    public string? GetSubfolder(int fileOrdinal) =>
        _settings.MaxFilesPerFolder > 0
            ? (fileOrdinal / _settings.MaxFilesPerFolder + 1).ToString("D4", CultureInfo.InvariantCulture)
            : null;

    /// <summary>
    /// Joins the load-file path prefix and the relative path with the
    /// configured separator, adding one after the prefix only when it does not
    /// already end in a separator.
    /// </summary>
    public string ToLoadFilePath(RelativePath path) {
        var prefix = _settings.LoadFile.PathPrefix;
        var sb = new StringBuilder(prefix.Length + path.Folder.Length + path.FileName.Length + 8);
        sb.Append(prefix);
        // A prefix that already ends in either slash gets no added separator, so "VOL1\" and
        // "VOL1" both give "VOL1\IMAGES\0001\A.pdf" with backslashes; an empty prefix makes the
        // path start at the folder.
        if(prefix.Length > 0 && prefix[^1] is not ('/' or '\\'))
            sb.Append(_separator);
        sb.Append(path.Folder).Append(_separator);
        if(path.Subfolder is not null) sb.Append(path.Subfolder).Append(_separator);
        sb.Append(path.FileName);
        return sb.ToString();
    }

    /// <summary>Forward slashes, path prefix omitted.</summary>
    public static string ToManifestPath(RelativePath path) =>
        path.Subfolder is not null
            ? $"{path.Folder}/{path.Subfolder}/{path.FileName}"
            : $"{path.Folder}/{path.FileName}";

    /// <summary>
    /// Path.Combine joins with the platform's separator, independent of the load-file setting.
    /// </summary>
    public static string ToDiskPath(string volumeFolder, RelativePath path) =>
        path.Subfolder is not null
            ? Path.Combine(volumeFolder, path.Folder, path.Subfolder, path.FileName)
            : Path.Combine(volumeFolder, path.Folder, path.FileName);

    /// <summary>Replaces the volume placeholder in a file name template.</summary>
    public static string ResolveFileName(string template, string volumeName) =>
        template.Replace("{VOLUME}", volumeName, StringComparison.OrdinalIgnoreCase);

    public static string LogFileName(string volumeName) =>
        volumeName + "_export_log.txt";

    public static string OcrFailuresFileName(string volumeName) =>
        volumeName + "_ocr_failures.csv";

    /// <summary>
    /// With a cap of 1000 files per folder, ordinals 0 to 999 go into "0001" and ordinal 1000 into
    /// "0002".
    /// </summary>
    RelativePath ImagePath(int fileOrdinal, string id) =>
        new(_settings.ImagesFolderName, GetSubfolder(fileOrdinal), FileNameRules.Sanitize(id) + ".pdf");
}
