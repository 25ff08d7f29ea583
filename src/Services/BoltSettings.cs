using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The resolved, fully-populated bolt settings used to build a bolt group, merged
/// from a <see cref="BoltOptionsDto"/> over a caller-supplied fallback.
/// </summary>
/// <remarks>
/// <see cref="Resolve"/>/<see cref="Describe"/> are pure and make no Tekla call.
/// </remarks>
public sealed record BoltSettings(
    double Tolerance, double CutLength, double ExtraLength, bool? ThreadInMaterial,
    bool Nut1, bool Nut2, bool Washer1, bool Washer2, bool Washer3)
{
    /// <summary>The allowed key names on <c>BoltOptionsDto</c>, rendered into <see cref="Problems"/>.</summary>
    public const string AllowedKeys = "tolerance, cutLength, extraLength, threadInMaterial, nut1, nut2, washer1, washer2, washer3";

    /// <summary>
    /// Merges <paramref name="options"/> over the supplied fallback defaults.
    /// Any value not supplied — including every value when <paramref name="options"/>
    /// is null — takes its default: the given tolerance and cut length, no extra
    /// length, Tekla's own thread-in-material setting, nut 1 and washer 3 on, the
    /// other nut and washers off.
    /// </summary>
    public static BoltSettings Resolve(BoltOptionsDto? options, double defaultTolerance, double defaultCutLength)
    {
        // ThreadInMaterial has no fallback: null is passed on so Tekla's own setting applies,
        // unlike every other flag here.
        return new BoltSettings(
            options?.Tolerance ?? defaultTolerance,
            options?.CutLength ?? defaultCutLength,
            options?.ExtraLength ?? 0.0,
            options?.ThreadInMaterial,
            options?.Nut1 ?? true,
            options?.Nut2 ?? false,
            options?.Washer1 ?? false,
            options?.Washer2 ?? false,
            options?.Washer3 ?? true);
    }

    /// <summary>
    /// Pure validation of a bare <see cref="BoltOptionsDto"/>: unknown keys and
    /// non-finite, negative or (for the cut length) non-positive lengths. A null
    /// <paramref name="options"/> has no problems.
    /// </summary>
    public static List<string> Problems(BoltOptionsDto options, string label)
    {
        var problems = new List<string>();
        // The parameter is not nullable, but a null still arrives from callers that omit the
        // options block, and it yields no problems.
        if (options == null) return problems;

        // Keys not on the DTO are collected during deserialization; they are reported rather than
        // dropped so a misspelt option is not silently ignored.
        if (options.UnknownKeys is { Count: > 0 } unknown)
        {
            problems.Add(label + ": unknown key(s) " +
                string.Join(", ", unknown.Keys.Select(k => "'" + k + "'")) +
                ". Allowed keys: " + AllowedKeys + ".");
        }

        // Tolerance and extra length may be zero; only the cut length must be strictly positive.
        Check(options.Tolerance, "tolerance", positive: false, label, problems);
        Check(options.CutLength, "cutLength", positive: true, label, problems);
        Check(options.ExtraLength, "extraLength", positive: false, label, problems);
        return problems;
    }

    /// <summary>
    /// <see cref="Problems"/> promoted to a thrown <see cref="ModelEditValidationException"/>
    /// carrying every problem joined into one message; returns <paramref name="options"/>
    /// unchanged when there are none.
    /// </summary>
    public static BoltOptionsDto Validate(BoltOptionsDto options, string label = "boltOptions")
    {
        var problems = Problems(options, label);
        // All problems are joined with " | " so one throw reports every bad field at once, not
        // just the first.
        if (problems.Count > 0) throw new ModelEditValidationException(string.Join(" | ", problems));
        return options;
    }

    /// <summary>One-line, invariant-culture echo of exactly the values <see cref="Resolve"/> applied.</summary>
    public string Describe(string group = null)
    {
        // Three states: null reads as the Tekla default, not as "no".
        var threadText = ThreadInMaterial == null ? "Tekla default" : (ThreadInMaterial.Value ? "yes" : "no");
        static string Flags(string prefix, params (string Name, bool On)[] flags)
            => prefix + ": " + (flags.Any(f => f.On) ? string.Join(", ", flags.Where(f => f.On).Select(f => f.Name)) : "none");
        var groupText = group == null ? string.Empty : " (" + group + ")";
        // Invariant culture keeps the decimal point a dot whatever the host's locale; "0.##"
        // prints 12.5 as "12.5" and 20 as "20".
        return FormattableString.Invariant($"Bolt settings{groupText}: tolerance {Tolerance:0.##} mm, cutLength {CutLength:0.##} mm, ") +
            FormattableString.Invariant($"extraLength {ExtraLength:0.##} mm, threadInMaterial {threadText}; ") +
            Flags("nuts", ("1", Nut1), ("2", Nut2)) + "; " +
            Flags("washers", ("1", Washer1), ("2", Washer2), ("3", Washer3)) + ".";
    }

    private static void Check(double? value, string name, bool positive, string label, List<string> problems)
    {
        if (value == null) return;
        var v = value.Value;
        // A NaN or infinity stops here, so it is not also reported as out of range.
        if (double.IsNaN(v) || double.IsInfinity(v)) { problems.Add(label + "." + name + " must be a finite number."); return; }
        // Which bound applies depends on positive: with positive, 0 fails; without it, 0 passes
        // and only values below 0 fail.
        if (positive ? v <= 0 : v < 0)
            problems.Add(label + "." + name + " must " + (positive ? "be greater than 0" : "not be negative") + " (got " + v.ToString(CultureInfo.InvariantCulture) + ").");
    }
}

/// <summary>One standard's published sizes, for <see cref="BoltStandardMissingException"/>'s listing.</summary>
public sealed record BoltStandardOption(string Standard, IReadOnlyList<double> Sizes);

/// <summary>
/// Raised when a bolt needs a standard that was not given. The available standards
/// are listed with their sizes so the caller can choose rather than guess.
/// </summary>
public sealed class BoltStandardMissingException : ModelEditValidationException
{
    public BoltStandardMissingException(string message, string what,
        IReadOnlyList<BoltStandardOption> options) : base(message)
    {
        What = what;
        Options = options;
    }

    /// <summary>"a bolt" / "a stud".</summary>
    public string What { get; }

    /// <summary>Every standard available for <see cref="What"/>, each with its sizes.</summary>
    public IReadOnlyList<BoltStandardOption> Options { get; }

    /// <summary>The asked size, echoed back; <c>null</c> when the ask did not name one.</summary>
    public double? Size { get; set; }
}

/// <summary>
/// The caller-asked standard, carried as async-local context rather than one more
/// parameter threaded through the whole create path.
/// </summary>
public static class AskedBoltStandard
{
    /// <summary>
    /// AsyncLocal flows the value down through awaits on the same logical call, while concurrent
    /// requests each see their own.
    /// </summary>
    private static readonly AsyncLocal<string?> Current = new();

    /// <summary>The standard the caller asked for, or <c>null</c> for none.</summary>
    public static string? Value => Current.Value;

    /// <summary>Puts <paramref name="standard"/> in effect until disposed, then restores the previous value.</summary>
    public static IDisposable Use(string standard)
    {
        // The previous value is kept so nested Use calls unwind to the outer standard, not to
        // null.
        var previous = Current.Value;
        Current.Value = standard;
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly string? _previous;
        public Restore(string? previous) { _previous = previous; }
        /// <summary>
        /// Dispose must run on the same async flow that called Use, or the restore lands in a
        /// different context.
        /// </summary>
        public void Dispose() { Current.Value = _previous; }
    }
}
