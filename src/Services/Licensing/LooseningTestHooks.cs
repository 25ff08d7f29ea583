using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>
/// Reads one of the licence check's loosening environment variables, honoured only under a developer licence.
/// A variable that is set but not honoured is reported once on the error stream.
/// </summary>
public static class LooseningTestHooks
{
    private static readonly object Sync = new();
    /// <summary>
    /// Ordinal names: a variable is warned about once per process, whatever the number of reads.
    /// </summary>
    private static readonly HashSet<string> Noted = new(StringComparer.Ordinal);

    /// <summary>
    /// The under-a-developer-licence check; a test may replace it.
    /// </summary>
    internal static Func<bool> Allowed { get; set; } = DeveloperLicence;

    /// <summary>The variable's value, or null when it is unset or empty or is not honoured (see the type summary).</summary>
    public static string? Get(string variable)
    {
        string? value = EnvVars.Get(variable);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        bool allowed;
        try
        {
            // A check that throws counts as not allowed, so a failing licence lookup never loosens
            // anything.
            allowed = Allowed();
        }
        catch (Exception)
        {
            allowed = false;
        }

        return GetWhen(variable, allowed, value);
    }

    /// <summary>Under an explicit licence verdict, so a test can pin both readings without touching the machine.</summary>
    internal static string? GetWhen(string variable, bool allowed)
    {
        // The value is still read from the environment; only the verdict is pinned by the caller.
        return GetWhen(variable, allowed, EnvVars.Get(variable));
    }

    /// <summary>Under an explicit licence verdict and value.</summary>
    private static string? GetWhen(string variable, bool allowed, string? value)
    {
        // A blank value is treated as unset and never warned about, even when not allowed.
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (allowed)
        {
            return value;
        }

        NoteIgnored(variable);
        return null;
    }

    private static bool DeveloperLicence()
    {
        return Licence.DeveloperLicenceFound;
    }

    private static void NoteIgnored(string variable)
    {
        // Only the set update is locked; the console write happens outside it, so a slow console
        // never blocks other readers.
        lock (Sync)
        {
            if (!Noted.Add(variable))
            {
                return;
            }
        }

        try
        {
            Console.Error.WriteLine(
                "WARNING: the test hook " + variable
                + " is set and IGNORED: it is honoured only under a developer licence.");
        }
        catch (Exception)
        {
            // A console that cannot be written to never changes what a hook did.
        }
    }
}
