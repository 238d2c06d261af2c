/*
 * Three render priority levels, with implicit values Low 0, Normal 1 and High 2.
 */
namespace SelsaRel.Pdf
{
    public enum RenderPriority
    {
        Low,
        Normal,
        High
    }
}
