/*
 * One snapshot of background OCR counts and state flags.
 */
namespace SelsaRel.App.Services;

public readonly record struct BackgroundOcrProgress(bool Active, bool Busy, bool Paused, int Checking, int NeedOcr, int Ready, int Failed)
{
	/// <summary>
	/// For example NeedOcr 10, Ready 7 and Failed 4 give 0, not -1.
	/// </summary>
	public int Remaining => Math.Max(0, NeedOcr - Ready - Failed);
}
