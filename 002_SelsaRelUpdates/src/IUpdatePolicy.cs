/*
 * Exposes one flag for policy; manual checks ignore it, automatic checks obey it.
 */
namespace SelsaRel.Updates;

/// <summary>Whether updates are turned off by policy.</summary>
internal interface IUpdatePolicy
{
    bool UpdatesDisabled { get; }
}
