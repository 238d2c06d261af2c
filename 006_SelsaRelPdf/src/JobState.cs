/*
 * Job states with fixed values, from New 0 to Cancelled 3.
 */
namespace SelsaRel.Pdf
{
    internal enum JobState
    {
        New = 0,
        Queued = 1,
        Running = 2,
        Cancelled = 3,
    }
}
