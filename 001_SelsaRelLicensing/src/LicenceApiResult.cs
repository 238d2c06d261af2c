/*
 * Holds one licence API call's outcome, where the error code "network" marks a connectivity
 * failure.
 */
using System.Collections.Generic;

namespace SelsaRel.Licensing;

internal sealed record LicenceApiResult(
    bool Success,
    string? Token,
    string? ErrorCode,
    string? Message,
    IReadOnlyList<ActivatedMachine>? Machines)
{
    public bool IsNetworkError => ErrorCode == "network";
}
