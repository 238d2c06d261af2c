/*
 * The running build's version, read from an assembly's informational version: the release number
 * before a '+' and the source commit after it.
 */
using System.Globalization;
using System.Reflection;

namespace SelsaRel.Core;

/// <summary>Which build is running.</summary>
/// <param name="Version">The release number, e.g. "1.4.2".</param>
/// <param name="Commit">The commit the build was made from, or empty when unknown.</param>
public sealed record AppVersionInfo(string Version, string Commit)
{
    /// <summary>How the version is shown: "1.4.2", or "1.4.2 (abc1234)" with a commit.</summary>
    public string Display => Commit.Length == 0 ? Version : $"{Version} ({Commit[..Math.Min(7, Commit.Length)]})";

    /// <summary>The release's major number, e.g. 1 for "1.4.2"; 0 when the version doesn't start with one.</summary>
    public int Major => int.TryParse(Version.Split('.')[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) ? major : 0;

    public static AppVersionInfo FromAssembly(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var plus = informational.IndexOf('+');
        return plus < 0
            ? new AppVersionInfo(informational, "")
            : new AppVersionInfo(informational[..plus], informational[(plus + 1)..]);
    }
}
