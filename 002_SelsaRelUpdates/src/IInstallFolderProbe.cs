/*
 * Declares a yes-or-no check of whether a given folder can be written.
 */
namespace SelsaRel.Updates;

/// <summary>Tells whether the install folder can be written.</summary>
internal interface IInstallFolderProbe
{
    bool IsWritable(string folder);
}
