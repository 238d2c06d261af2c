/*
 * Keeps reviewed-page counts for the review header chart by splitting the pages into at most ten
 * contiguous blocks. Recount rebuilds every count from the page records and must come first, since
 * it sets PageCount. NoteReviewed then updates the counts one page at a time and relies on the
 * caller passing only pages not yet counted. BlockStart and BlockOf use matching integer formulas,
 * so the block a page maps to always contains it. The two static searches read the page records
 * directly and do not use these counts.
 */
using SelsaRel.Core.Model;

namespace SelsaRel.Core.Editing;

/// <summary>
/// One block of the review header's chart: a page range and how many of its pages were visited.
/// </summary>
/// <param name="FirstPage">The block's first page (0-based, inclusive).</param>
/// <param name="EndPage">The block's end (exclusive).</param>
/// <param name="Reviewed">How many of its pages the worker has visited.</param>
public readonly record struct ReviewBlock(int FirstPage, int EndPage, int Reviewed)
{
    /// <summary>The block's page count.</summary>
    public int PageCount => EndPage - FirstPage;

    /// <summary>How far through the block the read is, 0 to 1 — the header bar's fill.</summary>
    public double Fraction => PageCount > 0 ? Reviewed / (double)PageCount : 0;

    /// <summary>True when every page of the block has been visited.</summary>
    public bool IsComplete => PageCount > 0 && Reviewed == PageCount;
}

/// <summary>
/// How far through the document the review has got, and where — the figures the review header
/// chart is drawn from: up to ten blocks plus the exact total, kept current page by page
/// (<see cref="NoteReviewed"/> on each newly visited page, <see cref="Recount"/> to start over
/// from the pages themselves).
/// </summary>
public sealed class ReviewProgress
{
    /// <summary>The chart has ten blocks, in production order.</summary>
    public const int MaxBlocks = 10;

    /// <summary>
    /// There are always ten slots, but only the first BlockCount of them are in use.
    /// </summary>
    private readonly int[] _reviewedInBlock = new int[MaxBlocks];

    /// <summary>The document's page count.</summary>
    public int PageCount { get; private set; }

    /// <summary>How many pages have been counted as visited — the header's total.</summary>
    public int ReviewedCount { get; private set; }

    /// <summary>Pages not visited yet — the attention the document still asks.</summary>
    public int Remaining => PageCount - ReviewedCount;

    /// <summary>
    /// True when there are pages and every one has been visited.
    /// </summary>
    public bool IsComplete => PageCount > 0 && ReviewedCount == PageCount;

    /// <summary>How many blocks the chart has: ten, or one per page in a very short document.</summary>
    public int BlockCount => Math.Min(MaxBlocks, PageCount);

    /// <summary>How far through the document the review is, in whole percent.</summary>
    public int Percent => PageCount > 0 ? (int)(ReviewedCount * 100L / PageCount) : 0;

    /// <summary>
    /// Recounts the whole document from its pages' reviewed marks.
    /// </summary>
    public void Recount(IReadOnlyList<PageRecord> pages)
    {
        ArgumentNullException.ThrowIfNull(pages);
        PageCount = pages.Count;
        ReviewedCount = 0;
        // Every slot is cleared because the block count can shrink between recounts.
        Array.Clear(_reviewedInBlock);
        for (int i = 0; i < pages.Count; i++)
        {
            if (!pages[i].Reviewed) continue;
            ReviewedCount++;
            // With 25 pages, BlockStart gives 0, 2, 5, 7, 10, 12, 15, 17, 20, 22. BlockOf(4) =
            // (5·10−1)/25 = 1, so page 4 lands in block 1, which covers pages 2 to 4.
            _reviewedInBlock[BlockOf(i)]++;
        }
    }

    /// <summary>
    /// Counts one newly visited page. Ignored outside the tracked document or once the total is reached.
    /// </summary>
    public void NoteReviewed(int pageIndex)
    {
        // The uint cast rejects negative and too-large indexes in one comparison. A repeated index
        // is counted again until the total caps it.
        if ((uint)pageIndex >= (uint)PageCount || ReviewedCount >= PageCount) return;
        ReviewedCount++;
        _reviewedInBlock[BlockOf(pageIndex)]++;
    }

    /// <summary>The block's first page.</summary>
    public int BlockStart(int block) => BlockCount == 0 ? 0 : (int)((long)block * PageCount / BlockCount);

    /// <summary>The block holding a page (0-based).</summary>
    public int BlockOf(int pageIndex) => BlockCount == 0 ? 0 : (int)(((long)(pageIndex + 1) * BlockCount - 1) / PageCount);

    /// <summary>The block's reading: its page range and its reviewed count.</summary>
    public ReviewBlock Block(int block) => new(
        BlockStart(block),
        block + 1 >= BlockCount ? PageCount : BlockStart(block + 1),
        _reviewedInBlock[block]);

    /// <summary>Every block, in production order.</summary>
    public ReviewBlock[] Blocks()
    {
        // Block ends at the next block's start; the last block always ends at PageCount.
        var blocks = new ReviewBlock[BlockCount];
        for (int b = 0; b < blocks.Length; b++) blocks[b] = Block(b);
        return blocks;
    }

    /// <summary>
    /// The next unvisited page after a page, wrapping past the document's end to its start
    /// (-1 when every page has been visited) — what "next unreviewed" follows.
    /// </summary>
    public static int NextUnreviewed(IReadOnlyList<PageRecord> pages, int afterPage)
    {
        ArgumentNullException.ThrowIfNull(pages);
        int total = pages.Count;
        for (int step = 1; step <= total; step++)
        {
            // Adding total before the final modulo keeps negative starts in range; for example,
            // afterPage -1 begins at page 0. The start page itself is checked last, at step =
            // total. An empty list skips the loop and returns -1.
            int page = (int)(((long)afterPage + step) % total + total) % total;
            if (!pages[page].Reviewed) return page;
        }
        return -1;
    }

    /// <summary>
    /// The first unvisited page at or after <paramref name="first"/>, without wrapping, stopping
    /// at <paramref name="end"/> (exclusive); -1 when the whole range has been visited.
    /// </summary>
    public static int FirstUnreviewed(IReadOnlyList<PageRecord> pages, int first, int end)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // The range is clamped to the list, so first >= end, or first past the end of the list,
        // returns -1.
        for (int page = Math.Max(0, first); page < Math.Min(end, pages.Count); page++)
        {
            if (!pages[page].Reviewed) return page;
        }
        return -1;
    }
}
