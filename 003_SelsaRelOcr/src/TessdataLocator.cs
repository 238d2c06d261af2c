/*
 * Turns a language expression into checked codes, lists the installed models, and picks one folder
 * from which the native engine can load every requested model. Callers parse with
 * TryParseLanguages first, then pass the codes to Resolve. Resolve checks folders in the order
 * Folders yields them. On success it returns the folder, the joined language list, the folder's
 * native byte path from NativePath.Encode and a fingerprint of file sizes and times. The two root
 * fields are read-only after construction, and every failure returns a readable message instead of
 * throwing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SelsaRel.Ocr.Interop;

namespace SelsaRel.Ocr
{
    /// <summary>
    /// Locates Tesseract model files (<c>.traineddata</c>) for a language list. Two folders are
    /// searched: an optional per-user folder first, then the app's own folder.
    ///
    /// Tesseract reads every language of a page from one folder. A language list therefore
    /// resolves only to a folder that holds every requested model. Otherwise the error names the
    /// missing models or the files to copy.
    /// </summary>
    internal sealed partial class TessdataLocator
    {
        private const string ModelExtension = ".traineddata";

        // Helper models, not languages.
        private static readonly HashSet<string> NotLanguages = new(StringComparer.OrdinalIgnoreCase) { "osd", "equ" };

        private readonly string _appRoot;
        /// <summary>
        /// Null when no per-user folder was given; then only the app folder is searched.
        /// </summary>
        private readonly string? _userRoot;

        public TessdataLocator(string appRoot, string? userRoot)
        {
            _appRoot = Path.GetFullPath(appRoot);
            // Both roots become absolute once, so folder paths in messages and in the returned
            // model set are full paths; a blank user root counts as none.
            _userRoot = string.IsNullOrWhiteSpace(userRoot) ? null : Path.GetFullPath(userRoot);
        }

        /// <summary>
        /// Splits a language expression (<c>"eng"</c> or <c>"eng+spa"</c>) into its codes.
        /// Rejects malformed codes, helper models and duplicates.
        /// </summary>
        public static bool TryParseLanguages(string? languages, out string[] codes, out string? error)
        {
            // codes stays an empty array on every failure, so callers never see a partial list.
            codes = Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(languages))
            {
                error = "No OCR language is set. Use Tesseract language codes joined with '+', e.g. \"eng\" or \"eng+spa\".";
                return false;
            }

            // TrimEntries lets "eng + spa" parse as eng and spa, while "eng++spa" yields an empty
            // entry that the next check rejects.
            var parts = languages.Split('+', StringSplitOptions.TrimEntries);
            foreach (var code in parts)
            {
                // The pattern allows letters, digits and underscore with at most one slash part,
                // so "script/Latin" passes but "../eng" fails.
                if (code.Length == 0 || !LanguageCodePattern().IsMatch(code))
                {
                    error = $"The OCR languages \"{languages}\" aren't valid. Use Tesseract language codes joined with '+', e.g. \"eng\" or \"eng+spa\".";
                    return false;
                }

                // The set ignores case, so "OSD" is rejected just like "osd".
                if (NotLanguages.Contains(code))
                {
                    error = $"\"{code}\" is a helper model, not an OCR language. Use Tesseract language codes joined with '+', e.g. \"eng\" or \"eng+spa\".";
                    return false;
                }
            }

            // Case is ignored and the group key is the first spelling seen, so "eng+ENG" fails and
            // reports "eng".
            var duplicate = parts.GroupBy(p => p, StringComparer.OrdinalIgnoreCase)
                                 .FirstOrDefault(g => g.Count() > 1)?.Key;
            if (duplicate != null)
            {
                error = $"The OCR languages \"{languages}\" list \"{duplicate}\" twice.";
                return false;
            }

            // The trimmed parts are returned with the casing the user typed.
            codes = parts;
            error = null;
            return true;
        }

        /// <summary>Language codes installed across both folders, sorted ordinally (<c>script/</c> models included).</summary>
        public IReadOnlyList<string> AvailableLanguages()
        {
            // The ordinal sorted set drops codes found in both folders and orders uppercase before
            // lowercase.
            var codes = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var folder in Folders())
            {
                AddModels(folder, "", codes);
                // Models in a script subfolder are listed as script/Name, the same form
                // TryParseLanguages accepts and ModelPath resolves through Path.Combine.
                AddModels(Path.Combine(folder, "script"), "script/", codes);
            }

            return codes.ToArray();
        }

        /// <summary>
        /// Returns the first folder (user folder, then app folder) that holds a model for every
        /// code. Otherwise returns null with an error naming the missing models or the files to copy.
        /// </summary>
        public ModelSet? Resolve(IReadOnlyList<string> codes, out string? error)
        {
            var requested = string.Join('+', codes);
            // Materialized because the code below indexes it: folders[0] is the first folder
            // searched and folders[^1] is the app folder.
            var folders = Folders().ToArray();

            foreach (var folder in folders)
            {
                // A folder must hold a non-empty model for every code; a folder with only some of
                // them is skipped.
                if (!codes.All(code => ModelExists(folder, code)))
                {
                    continue;
                }

                var prefix = NativePath.Encode(folder);
                // The first complete folder is the answer even when its path can't be encoded, so
                // the loop does not fall through to the app folder.
                if (prefix == null)
                {
                    error = $"The OCR engine can't open the model folder \"{folder}\" because its path has characters this Windows language setting can't represent. Move the models to a folder with a plain-letter path.";
                    return null;
                }

                error = null;
                return new ModelSet(folder, requested, prefix, Fingerprint(folder, codes));
            }

            var target = folders[0];
            // Codes that no folder holds are reported first, and the message names the first
            // searched folder as the place to add them.
            var absent = codes.Where(code => !folders.Any(folder => ModelExists(folder, code))).ToArray();
            if (absent.Length > 0)
            {
                var expected = string.Join(", ", absent.Select(code => code + ModelExtension));
                error = $"No OCR model for {string.Join(", ", absent)}. Add {expected} (from tessdata_best) to \"{target}\".";
                return null;
            }

            // Reached only when every code exists somewhere but no folder has them all, which
            // needs two folders. Example: eng only in the user folder and spa only in the app
            // folder gives present = spa.traineddata, to be copied from the app folder into the
            // user folder.
            var present = codes.Where(code => !ModelExists(target, code)).Select(code => code + ModelExtension).ToArray();
            error = $"The OCR models for \"{requested}\" are split between \"{target}\" and \"{folders[^1]}\", " +
                    $"but Tesseract reads all of a page's languages from one folder. Copy {string.Join(", ", present)} " +
                    $"from \"{folders[^1]}\" into \"{target}\".";
            return null;
        }

        private IEnumerable<string> Folders()
        {
            if (_userRoot != null) yield return _userRoot;
            yield return _appRoot;
        }

        private static string ModelPath(string folder, string code) => Path.Combine(folder, code + ModelExtension);

        private static bool ModelExists(string folder, string code)
        {
            try
            {
                var info = new FileInfo(ModelPath(folder, code));
                // A zero-length file counts as missing, and a path the system rejects or can't
                // read gives false rather than an exception.
                return info.Exists && info.Length > 0;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return false;
            }
        }

        /// <summary>Changes whenever a model file is added, removed, resized or rewritten; cheap, no content reads.</summary>
        private static string Fingerprint(string folder, IReadOnlyList<string> codes)
        {
            var builder = new StringBuilder();
            foreach (var code in codes)
            {
                // Each value stays -1 when the file can't be read. A 1000-byte eng model last
                // written at tick 42 gives "eng:1000:42;", and entries are joined in code order.
                long size = -1, stamp = -1;
                try
                {
                    var info = new FileInfo(ModelPath(folder, code));
                    size = info.Length;
                    stamp = info.LastWriteTimeUtc.Ticks;
                }
                catch (IOException)
                {
                }

                builder.Append(code).Append(':').Append(size.ToString(CultureInfo.InvariantCulture))
                       .Append(':').Append(stamp.ToString(CultureInfo.InvariantCulture)).Append(';');
            }

            return builder.ToString();
        }

        private static void AddModels(string folder, string prefix, SortedSet<string> codes)
        {
            try
            {
                // A missing folder adds nothing and raises no error.
                if (!Directory.Exists(folder))
                {
                    return;
                }

                // An I/O or access error stops the scan of this folder; codes added before it stay
                // in the set.
                foreach (var file in Directory.EnumerateFiles(folder, "*" + ModelExtension))
                {
                    var code = prefix + Path.GetFileNameWithoutExtension(file);
                    // Applies the same rules as parsing: the code pattern, no helper models, and
                    // no empty files.
                    if (LanguageCodePattern().IsMatch(code) && !NotLanguages.Contains(code) && new FileInfo(file).Length > 0)
                    {
                        codes.Add(code);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable model folder = no models.
            }
        }

        [GeneratedRegex(@"^[A-Za-z0-9_]+(/[A-Za-z0-9_]+)?$", RegexOptions.CultureInvariant)]
        private static partial Regex LanguageCodePattern();
    }
}
