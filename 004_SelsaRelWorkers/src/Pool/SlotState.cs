/*
 * The internal four-state slot model. Empty is the zero value, so it is a new slot's default.
 */
namespace SelsaRel.Workers.Pool;

/// <summary>
/// The internal state of a pool slot.
/// </summary>
internal enum SlotState
{
    Empty,
    Starting,
    Idle,
    Busy,
}
