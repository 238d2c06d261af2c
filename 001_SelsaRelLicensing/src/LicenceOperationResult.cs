/*
 * Carries the outcome of a licence operation: success flag, message, optional error code,
 * activated machines and resulting status.
 */
namespace SelsaRel.Licensing;

public sealed record LicenceOperationResult(
    bool Success,
    string Message,
    string? ErrorCode,
    IReadOnlyList<ActivatedMachine> Machines,
    LicenceStatus Status);
