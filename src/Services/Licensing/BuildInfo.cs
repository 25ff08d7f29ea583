using System;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>
/// The version and release date of the running build, read from its own assembly, so every surface that
/// names the version (licence window, monitor, startup line, support package, heartbeats) agrees.
/// </summary>
public static class BuildInfo
{
    public const string ProductName = "MibeTia";

    /// <summary>Key of the assembly metadata attribute that carries the release date.</summary>
    public const string ReleaseDateKey = "ObdedorReleaseDate";

    /// <summary>
    /// Both values are read once per process, so every surface shows the same text.
    /// </summary>
    private static readonly Lazy<string> Core = new(ReadCoreVersion);
    private static readonly Lazy<DateTime?> Released = new(ReadReleaseDate);

    /// <summary>Version without the build or client stamp, "1.8.0".</summary>
    public static string CoreVersion => Core.Value;

    /// <summary>Release date, null when the build carries none.</summary>
    public static DateTime? ReleaseDate => Released.Value;

    /// <summary>The release date as "2026-07-07", "unknown" when the build carries none.</summary>
    public static string ReleaseDateText =>
        ReleaseDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "unknown";

    /// <summary>
    /// Version as shown to users: the core "1.13.0" when no client is named, the core plus the client's
    /// marker for a copy prepared for a client, and the marker plus revision when the pack carries one.
    /// </summary>
    public static string Stamp => StampFor(PackIdentity.Current);

    /// <summary>The version the way this build presents it (see <see cref="Stamp"/>).</summary>
    public static string StampFor(PackIdentity? pack)
    {
        string? company = pack?.Company;
        if (string.IsNullOrEmpty(company)) return CoreVersion;
        // With core "1.13.0", marker "X" and revision 3 the stamp is "1.13.0+X.3"; without a
        // revision it is "1.13.0+X".
        return pack?.Revision is int revision
            ? CoreVersion + "+" + company + "." + revision.ToString(CultureInfo.InvariantCulture)
            : CoreVersion + "+" + company;
    }

    private static string ReadCoreVersion()
    {
        // When there is no informational version, the assembly version is cut to three parts, and
        // "0.0.0" is used as a last resort.
        string version = typeof(BuildInfo).Assembly
                            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                            ?.InformationalVersion
                         ?? (typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0");
        // Anything after '+' is dropped, so "1.8.0+abc" gives "1.8.0".
        int plus = version.IndexOf('+');
        return (plus >= 0 ? version[..plus] : version).Trim();
    }

    private static DateTime? ReadReleaseDate()
    {
        string? text = typeof(BuildInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => string.Equals(a.Key, ReleaseDateKey, StringComparison.Ordinal))?.Value;
        // A missing or unparseable date gives null, which ReleaseDateText shows as "unknown".
        return LicenceDates.TryParseDate(text, out DateTime date) ? date : (DateTime?)null;
    }
}
