/*
 * One computer that holds a seat of a licence, as the licence service lists it when it refuses an
 * activation because every seat is taken.
 */
namespace SelsaRel.Licensing;

/// <summary>A seated computer by its display name and when the service last heard from it (null: never).</summary>
public sealed record ActivatedMachine(string Name, DateTimeOffset? LastSeen);
