/*
 * Builds the package check that the factory shares between the engine and the service: every
 * program (.exe) in a release package must carry an Authenticode signature that the Windows trust
 * provider vouches for. The programs are extracted to a private temporary folder one at a time and
 * handed to the verifier. A package that isn't a zip, holds no program or holds one whose
 * signature fails is Invalid; a package that can't be read, or a machine that can't check
 * Authenticode at all (anything but Windows), gives CouldNotCheck.
 */
using System.IO;
using System.IO.Compression;

namespace SelsaRel.Updates;

/// <summary>The package check this build applies before a downloaded package may be installed.</summary>
internal static class PackageChecks
{
    /// <summary>
    /// The Authenticode check over <see cref="WinTrustVerifier"/>. It is the same in every build:
    /// neither a debug build nor the environment relaxes what a package must prove.
    /// </summary>
    public static IPackageSignatureCheck Create(bool isDebugBuild, Func<string, string?> environment) =>
        new AuthenticodePackageCheck(new WinTrustVerifier());

    /// <summary>Checks the Authenticode signature of every program in a package.</summary>
    private sealed class AuthenticodePackageCheck(IAuthenticodeVerifier verifier) : IPackageSignatureCheck
    {
        public PackageCheckResult Check(string packagePath)
        {
            DirectoryInfo? scratch = null;
            try
            {
                using var package = ZipFile.OpenRead(packagePath);
                var programs = package.Entries.Where(e => e.FullName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).ToList();
                if (programs.Count == 0)
                    return new(PackageVerdict.Invalid, "the package holds no program");
                scratch = Directory.CreateTempSubdirectory("selsarel-package-check-");
                for (var i = 0; i < programs.Count; i++)
                {
                    // Numbered, so two programs of one name in different folders don't collide.
                    var file = Path.Combine(scratch.FullName, i + "-" + Path.GetFileName(programs[i].FullName));
                    programs[i].ExtractToFile(file);
                    var result = verifier.Verify(file);
                    if (result.Status == AuthenticodeStatus.Unavailable)
                        return new(PackageVerdict.CouldNotCheck, $"{programs[i].FullName}: {result.Detail}");
                    if (result.Status != AuthenticodeStatus.Valid)
                        return new(PackageVerdict.Invalid, $"{programs[i].FullName} is {result.Status}: {result.Detail}");
                }
                return new(PackageVerdict.Valid, $"{programs.Count} program(s) signed");
            }
            catch (InvalidDataException e)
            {
                return new(PackageVerdict.Invalid, "the package isn't a zip: " + e.Message);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new(PackageVerdict.CouldNotCheck, "the package couldn't be read: " + e.Message);
            }
            finally
            {
                try { scratch?.Delete(recursive: true); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                { UpdateLog.Warn("The package check's temporary folder couldn't be deleted", e); }
            }
        }
    }
}
