/*
 * Strips PDF standard-conformance claims from an Info dictionary and from an XMP metadata packet.
 * A packet is first decoded by its byte-order mark or leading zero bytes. A plain text search then
 * decides whether parsing is needed at all. An XmlReader pass records the character ranges of
 * claim elements, claim attributes and identification namespace declarations. Those ranges are cut
 * out of the original text, so every other character stays as written, and the edited text is
 * parsed again before it is re-encoded behind the original byte-order mark; a packet that cannot
 * be decoded, parsed or confirmed claim-free is reported as dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace SelsaRel.Core.Export;

/// <summary>
/// Scrubs conformance claims from a source PDF's metadata so that the produced
/// image of that source does not wrongly declare itself conforming.
/// </summary>
/// <remarks>
/// <para>
/// Three kinds of content count as a claim:
/// </para>
/// <list type="bullet">
/// <item><description>
/// Elements and attributes in the PDF/A, PDF/UA, PDF/X, PDF/E and PDF/VT
/// identification namespaces, or written with their usual prefixes, together
/// with the declarations of those namespaces.
/// </description></item>
/// <item><description>
/// <c>GTS_PDFXVersion</c> and <c>GTS_PDFXConformance</c> in the PDF/X XMP
/// namespace.
/// </description></item>
/// <item><description>
/// The Info dictionary entries <c>GTS_PDFXVersion</c> and
/// <c>GTS_PDFXConformance</c>.
/// </description></item>
/// </list>
/// <para>
/// Everything else in the packet is kept unchanged. Claims are removed, not
/// marked. A packet that cannot be rewritten reliably is dropped.
/// </para>
/// </remarks>
public static class ConformanceClaims {
    /// <summary>
    /// Returns the claim-free form of an Info dictionary, or the same instance
    /// when it carries none.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RemoveFromInfo(IReadOnlyDictionary<string, string> info) {
        ArgumentNullException.ThrowIfNull(info);
        // Keys are looked up with the dictionary's own comparer; when none matches, the caller
        // gets the same instance back and can tell by reference that nothing changed.
        if(!PdfxClaims.Any(info.ContainsKey))
            return info;
        // Copies every key except the two PDF/X claim keys into a new ordinal dictionary, so the
        // input dictionary is never modified.
        var kept = new Dictionary<string, string>(info.Count, StringComparer.Ordinal);
        foreach(var (key, value) in info) {
            if(!PdfxClaims.Contains(key, StringComparer.Ordinal))
                kept.Add(key, value);
        }
        return kept;
    }

    /// <summary>
    /// Removes the claims from an XMP packet.
    /// </summary>
    /// <returns>
    /// <see cref="Result.Xmp"/> is the packet without them. It is the same
    /// packet when there were none, and null when the packet could not be
    /// rewritten reliably. <see cref="Result.Removed"/> counts the claim
    /// elements and attributes taken out; <see cref="Result.XmpDropped"/>
    /// reports that the packet was dropped.
    /// </returns>
    public static Result RemoveFromXmp(byte[] xmp) {
        ArgumentNullException.ThrowIfNull(xmp);
        var (text, encoding, preamble, decoded) = Decode(xmp);

        // A packet that names no identification namespace, prefix or PDF/X claim is returned as
        // the same array without parsing; this also holds for undecodable bytes whose replacement
        // text shows no claim.
        if(!MayClaim(text))
            return new Result(xmp, 0, false);

        // Bytes that did not decode cleanly cannot be written back faithfully,
        // so a packet that may hold a claim is dropped.
        if(!decoded)
            return new Result(null, 0, true);

        List<(int Start, int End)> ranges;
        int removed;
        try {
            (ranges, removed) = FindClaims(text);
        } catch(XmlException) {
            // Not well-formed XML: a claim may be present but cannot be
            // removed reliably, so the packet is dropped.
            return new Result(null, 0, true);
        }
        // This happens when the text search matched but no element or attribute is a claim, for
        // example "pdfaid:" appearing inside ordinary text content.
        if(ranges.Count == 0)
            return new Result(xmp, 0, false);

        var sb = new StringBuilder(text.Length);
        int cut = 0;
        // The ranges are disjoint and ascending, so copying the text between them drops each range
        // exactly once; for "abcdef" and the range (1,3) the result is "a" followed by "def".
        foreach(var (start, end) in ranges.OrderBy(static c => c.Start)) {
            sb.Append(text, cut, start - cut);
            cut = end;
        }
        sb.Append(text, cut, text.Length - cut);
        var edited = sb.ToString();

        // The edited packet must hold no claim and still be readable;
        // otherwise it is dropped.
        try {
            // Joining the pieces that surround a cut can form new markup that reads as a claim or
            // is no longer well-formed, so the edited text goes through the same search again.
            if(FindClaims(edited).Ranges.Count > 0)
                return new Result(null, 0, true);
        } catch(XmlException) {
            return new Result(null, 0, true);
        }

        // None of the encodings that Decode builds emits a byte-order mark, so the original
        // preamble bytes are put back in front explicitly.
        var encoded = encoding.GetBytes(edited);
        var packet = new byte[preamble.Length + encoded.Length];
        preamble.CopyTo(packet, 0);
        encoded.CopyTo(packet, preamble.Length);
        return new Result(packet, removed, false);
    }

    /// <summary>
    /// Whether a packet could state a conformance claim at all: an
    /// identification namespace, a bound prefix, or a PDF/X claim name in the
    /// PDF/X namespace — checked textually so a packet that names none of them
    /// is never parsed.
    /// </summary>
    static bool MayClaim(string text) =>
        IdentificationNamespaces.Any(ns => text.Contains(ns, StringComparison.Ordinal))
        || IdentificationPrefixes.Any(p => text.Contains(p + ":", StringComparison.Ordinal))
        || (text.Contains(PdfxNamespace, StringComparison.Ordinal)
            && PdfxClaims.Any(c => text.Contains(c, StringComparison.Ordinal)));

    /// <summary>
    /// Reads the packet in the encoding its byte-order mark or leading zero
    /// bytes indicate (UTF-8 otherwise) and returns that text with the exact
    /// bytes of the byte-order mark. <c>decoded</c> is false when the bytes are
    /// not valid in that encoding.
    /// </summary>
    private static (string Text, Encoding Encoding, byte[] Preamble, bool Decoded) Decode(byte[] xmp) {
        var bytes = new ReadOnlySpan<byte>(xmp);
        Encoding encoding;
        int n;
        if(bytes.StartsWith<byte>([0xEF, 0xBB, 0xBF])) {
            encoding = new UTF8Encoding(false, true);
            n = 3;
        } else if(bytes.StartsWith<byte>([0x00, 0x00, 0xFE, 0xFF])) {
            encoding = new UTF32Encoding(true, false, true);
            n = 4;
        } else if(bytes.StartsWith<byte>([0xFF, 0xFE, 0x00, 0x00])) {
            encoding = new UTF32Encoding(false, false, true);
            n = 4;
        } else if(bytes.StartsWith<byte>([0xFE, 0xFF])) {
            encoding = new UnicodeEncoding(true, false, true);
            n = 2;
        } else if(bytes.StartsWith<byte>([0xFF, 0xFE])) {
            encoding = new UnicodeEncoding(false, false, true);
            n = 2;
        } else if(bytes.Length >= 4 && bytes[0] == 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] != 0) {
            encoding = new UTF32Encoding(true, false, true);
            n = 0;
        } else if(bytes.Length >= 4 && bytes[0] != 0 && bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 0) {
            encoding = new UTF32Encoding(false, false, true);
            n = 0;
        } else if(bytes.Length >= 2 && bytes[0] == 0 && bytes[1] != 0) {
            encoding = new UnicodeEncoding(true, false, true);
            n = 0;
        } else if(bytes.Length >= 2 && bytes[0] != 0 && bytes[1] == 0) {
            encoding = new UnicodeEncoding(false, false, true);
            n = 0;
        } else {
            // Anything else, including a packet shorter than two bytes, is read as strict UTF-8.
            encoding = new UTF8Encoding(false, true);
            n = 0;
        }
        var preamble = bytes[..n].ToArray();
        // Every encoding here is built to throw on invalid bytes, so an exception marks the packet
        // as not cleanly decoded.
        try {
            return (encoding.GetString(bytes[n..]), encoding, preamble, true);
        } catch(DecoderFallbackException) {
            // The strict encoding is returned unchanged for writing, while a clone with a
            // replacement fallback still yields text for the claim search.
            var fallback = (Encoding)encoding.Clone();
            fallback.DecoderFallback = DecoderFallback.ReplacementFallback;
            return (fallback.GetString(bytes[n..]), encoding, preamble, false);
        }
    }

    /// <summary>
    /// The character ranges of the claims in <paramref name="text"/>, and the
    /// number of claim elements and attributes among them.
    /// </summary>
    internal static (List<(int Start, int End)> Ranges, int Removed) FindClaims(string text) {
        // Records where each line begins, so the reader's one-based line and column can become a
        // string offset; a CR LF pair counts as a single line break, as XML line-end handling
        // treats it.
        var lineStarts = new List<int>{0};
        for(int i = 0; i < text.Length; i++) {
            if(text[i] == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
            if(text[i] is '\n' or '\r') lineStarts.Add(i + 1);
        }
        int Offset(IXmlLineInfo info) => lineStarts[info.LineNumber - 1] + info.LinePosition - 1;

        // DTDs are refused and nothing external is resolved; whitespace and comments are reported
        // rather than skipped, and character checking is off so unusual characters do not stop the
        // pass.
        var settings = new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreWhitespace = false,
            IgnoreComments = false,
            CheckCharacters = false,
        };
        var ranges = new List<(int Start, int End)>();
        int removed = 0;

        using var reader = XmlReader.Create(new StringReader(text), settings);
        var info = (IXmlLineInfo)reader;
        // Each open element records its opening offset and whether it is
        // removed together with its subtree.
        var open = new Stack<(int Start, bool Pruned)>();
        while(reader.Read()) {
            if(reader.NodeType == XmlNodeType.Element) {
                // For "<x:a>" starting at offset 5, the reader reports the column of "x", which is
                // offset 6, so the tag starts at 5.
                int tagStart = Offset(info) - 1; // reader sits after '<'
                // Descendants of a removed element go with it, and they are neither counted nor
                // searched for attributes.
                bool inherited = open.Count > 0 && open.Peek().Pruned;
                bool owned = !inherited
                    && IsClaim(reader.NamespaceURI, reader.Prefix, reader.LocalName);
                if(owned) removed++;

                // Claim attributes and identification namespace declarations are cut out one by
                // one, but only on an element that is kept.
                if(!owned && !inherited && reader.MoveToFirstAttribute()) {
                    do {
                        // A declaration is an xmlns: attribute that binds an identification
                        // namespace or one of the usual prefixes; it is cut out but not counted in
                        // Removed.
                        bool declaration = reader.Prefix == "xmlns"
                            && (IdentificationNamespaces.Contains(reader.Value, StringComparer.Ordinal)
                                || IdentificationPrefixes.Contains(reader.LocalName, StringComparer.Ordinal));
                        // Unprefixed attributes and namespace declarations are never counted as
                        // claims themselves.
                        bool named = reader.Prefix is "xmlns" or ""
                            ? false
                            : IsClaim(reader.NamespaceURI, reader.Prefix, reader.LocalName);
                        if(!declaration && !named) continue;
                        ranges.Add(AttributeRange(text, Offset(info)));
                        if(named) removed++;
                    } while(reader.MoveToNextAttribute());
                    // Returns the reader to the element, so that IsEmptyElement and the next Read
                    // act on the element and not on its last attribute.
                    reader.MoveToElement();
                }

                // An empty element produces no EndElement node, so its range is added here;
                // pushing it would leave the stack unbalanced.
                if(reader.IsEmptyElement) {
                    // An empty claim element is removed up to the end of its tag.
                    if(owned)
                        ranges.Add((tagStart, EndOfTag(text, tagStart)));
                } else {
                    open.Push((tagStart, owned || inherited));
                }
            } else if(reader.NodeType == XmlNodeType.EndElement) {
                // At an end tag the reader sits just after "</", so the range runs from the
                // opening '<' to the '>' that closes the end tag, covering the whole subtree; only
                // the outermost removed element adds a range.
                var (tagStart, pruned) = open.Pop();
                bool parent = open.Count > 0 && open.Peek().Pruned;
                if(pruned && !parent)
                    ranges.Add((tagStart, text.IndexOf('>', Offset(info)) + 1));
            }
        }
        // Attribute ranges are added when their element opens and element ranges when it closes,
        // so sorting puts them back into text order.
        ranges.Sort(static (a, b) => a.Start.CompareTo(b.Start));
        return (ranges, removed);
    }

    /// <summary>
    /// A prefix counts whatever namespace it is bound to, and the PDF/X names count only in the
    /// PDF/X XMP namespace.
    /// </summary>
    static bool IsClaim(string ns, string prefix, string localName) =>
        IdentificationNamespaces.Contains(ns, StringComparer.Ordinal)
        || IdentificationPrefixes.Contains(prefix, StringComparer.Ordinal)
        || (ns == PdfxNamespace && PdfxClaims.Contains(localName, StringComparer.Ordinal));

    /// <summary>
    /// The attribute written at <paramref name="nameStart"/>, its separator,
    /// and its quoted value — with the whitespace before the name.
    /// </summary>
    static (int Start, int End) AttributeRange(string text, int nameStart) {
        // Scans past the '=' and any whitespace to the opening quote, then to the next matching
        // quote. In ' a="1" pdfaid:part="1">' the range starts at the space before pdfaid and ends
        // just after the final quote, so the attribute leaves together with its separating space.
        int eq = text.IndexOf('=', nameStart) + 1;
        while(text[eq] != '"' && text[eq] != '\'') eq++;
        int end = text.IndexOf(text[eq], eq + 1) + 1;
        int start = nameStart;
        while(start > 0 && char.IsWhiteSpace(text[start - 1])) start--;
        return (start, end);
    }

    /// <summary>
    /// The offset just past the <c>&gt;</c> that closes the tag starting at
    /// <paramref name="start"/>, skipping quoted attribute values so one that
    /// itself contains a <c>&gt;</c> is not mistaken for its end.
    /// </summary>
    static int EndOfTag(string text, int start) {
        // quote holds the character that opened the value being skipped, or '\0' outside a value.
        char quote = '\0';
        for(int i = start + 1; i < text.Length; i++) {
            char c = text[i];
            if(quote != '\0') {
                if(c == quote) quote = '\0';
            } else if(c is '"' or '\'') {
                quote = c;
            } else if(c == '>') {
                return i + 1;
            }
        }
        // Reached only when no closing '>' follows, in which case the range runs to the end of the
        // text.
        return text.Length;
    }

    const string PdfxNamespace = "http://ns.adobe.com/pdfx/1.3/";

    static readonly string[] IdentificationNamespaces = [
        "http://www.aiim.org/pdfa/ns/id/",
        "http://www.aiim.org/pdfua/ns/id/",
        "http://www.npes.org/pdfx/ns/id/",
        "http://www.aiim.org/pdfe/ns/id/",
        "http://www.npes.org/pdfvt/ns/id/"
    ];

    /// <summary>
    /// Matched against the prefixes of elements, attributes and declarations as written, whatever
    /// namespace they are bound to.
    /// </summary>
    static readonly string[] IdentificationPrefixes = [
        "pdfaid", "pdfuaid", "pdfxid", "pdfe", "pdfvtid"
    ];

    /// <summary>
    /// Serve both as XMP local names in the PDF/X namespace and as Info dictionary keys, and are
    /// exposed as InfoKeys.
    /// </summary>
    static readonly string[] PdfxClaims = [
        "GTS_PDFXVersion", "GTS_PDFXConformance"
    ];

    /// <summary>
    /// The claims an Info dictionary may carry.
    /// </summary>
    public static IReadOnlyList<string> InfoKeys { get; } = PdfxClaims;

    /// <param name="Xmp">
    /// The packet without its claims, or null when it was dropped.
    /// </param>
    /// <param name="Removed">
    /// The claim elements and attributes taken out of the packet. An element
    /// is removed whole, with its subtree.
    /// </param>
    /// <param name="XmpDropped">
    /// The packet may hold a claim but could not be rewritten reliably, so it
    /// is omitted.
    /// </param>
    public readonly record struct Result(byte[]? Xmp, int Removed, bool XmpDropped);
}
