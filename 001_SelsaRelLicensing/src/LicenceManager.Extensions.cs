/*
 * Delivers one status to StatusChanged subscribers; only the event pump calls it.
 */
namespace SelsaRel.Licensing;

public sealed partial class LicenceManager
{
    private void OnStatusChanged(LicenceStatus status) => StatusChanged?.Invoke(this, status);
}
