/*
 * Holds the stored licence token and local licence state, which callers load, save and delete.
 */
using System.Text.Json;

namespace SelsaRel.Licensing;

public interface ILicenceStore
{
    string? LoadToken();
    void SaveToken( string token );
    void DeleteToken();

    LicenceLocalState LoadState();
    void SaveState( LicenceLocalState state );
}
