using System;

namespace TeklaMcpServer.Services;

/// <summary>
/// The outcome of measuring a part before and after a cutting operation.
/// </summary>
/// <remarks>
/// Both signals are carried. <c>VerifiedBy</c> marks which one verified the
/// cut (<c>"volume"</c> — Tekla's VOLUME report dropped — <c>"section"</c> — a
/// solid section through the cutter lost area — or <c>"both"</c>); <c>null</c>
/// means neither did, and the caller reports failure.
/// </remarks>
internal sealed record CutEffect(
    string? VerifiedBy,
    double? VolumeBefore,
    double? VolumeAfter,
    double? AreaBefore,
    double? AreaAfter,
    string Sentence)
{
    /// <summary>Whether the cut visibly did something, by either signal.</summary>
    public bool Effective => VerifiedBy is not null;

    /// <summary>Whether it verified by volume.</summary>
    public bool VolumeDropped => VerifiedBy is "volume" or "both";

    /// <summary>Whether it verified by the section through the cutter.</summary>
    public bool SectionDropped => VerifiedBy is "section" or "both";
}

/// <summary>
/// The verification logic itself — pure, so the same decision can run inside a
/// cutting operation and in plain unit tests, against the same tolerances.
/// </summary>
internal static class CutEffectVerdict
{
    /// <summary>
    /// The absolute floor for treating a measurement as an area drop, in square
    /// millimetres.
    /// </summary>
    public const double AreaMinDropMm2 = 1.0;

    /// <summary>
    /// The area drop a cut must exceed, as a fraction of the section reported
    /// for the part before cutting.
    /// </summary>
    public const double AreaMinDropFraction = 0.001;

    /// <summary>
    /// The share of the expected area drop that caps the scale-relative
    /// threshold when the cut reported one (see <see cref="AreaDropped(double,double,double?)"/>).
    /// </summary>
    public const double ExpectedDropFraction = 0.25;

    /// <summary>
    /// Whether the volume dropped measurably — any real reduction counts; the
    /// tolerance only has to clear floating-point noise on an unchanged solid.
    /// </summary>
    public static bool VolumeDropped(double before, double after) =>
        after < before - Math.Max(1e-6, Math.Abs(before) * 1e-9);

    /// <summary>
    /// Whether the section area dropped measurably, without an expected drop.
    /// </summary>
    public static bool AreaDropped(double before, double after) =>
        AreaDropped(before, after, expectedDropMm2: null);

    /// <summary>
    /// Whether the section area dropped by more than the larger of
    /// <see cref="AreaMinDropMm2"/> and <see cref="AreaMinDropFraction"/> of the
    /// section <em>before</em> — the latter lowered to at most
    /// <see cref="ExpectedDropFraction"/> of <paramref name="expectedDropMm2"/>
    /// when the cut reported a positive expected drop.
    /// </summary>
    public static bool AreaDropped(double before, double after, double? expectedDropMm2)
    {
        // Scale-relative threshold: a 2,000,000 mm2 section gives 2000 mm2, so a small notch must
        // remove more than that to count unless an expected drop lowers it.
        var floor = Math.Abs(before) * AreaMinDropFraction;
        // A missing, zero or negative expected drop leaves the scale-relative threshold untouched;
        // it can only lower the threshold, never raise it.
        if (expectedDropMm2 is { } expected && expected > 0)
        {
            // With the 2000 mm2 threshold and an expected drop of 400 mm2, the threshold becomes
            // 100 mm2, so a cut that removes what it promised still verifies on a large section.
            floor = Math.Min(floor, expected * ExpectedDropFraction);
        }
        // The 1 mm2 floor still applies after any lowering, so rounding noise on a tiny section
        // never passes as a cut. A grown area gives a negative difference and never counts.
        return before - after > Math.Max(AreaMinDropMm2, floor);
    }

    /// <summary>
    /// Decides a cut's verdict and renders the one sentence that carries both
    /// signals' numbers — so no report ever has to pick one of them.
    /// </summary>
    public static CutEffect Decide(
        double? volumeBefore,
        double? volumeAfter,
        double? areaBefore,
        double? areaAfter,
        string? sectionUnavailable,
        double? expectedAreaDropMm2 = null)
    {
        // A section counts as read only when both areas exist; one missing side leaves the section
        // signal unable to verify anything.
        var sectionRead = areaBefore is not null && areaAfter is not null;
        var sectionDropped = sectionRead &&
            AreaDropped(areaBefore!.Value, areaAfter!.Value, expectedAreaDropMm2);
        var volumeRead = volumeBefore is not null && volumeAfter is not null;
        var volumeDropped = volumeRead && VolumeDropped(volumeBefore!.Value, volumeAfter!.Value);

        // Section areas print in whole mm2 with the invariant culture, so the sentence reads the
        // same on any machine locale.
        var section = sectionRead
            ? Invariant($"the solid section through the cutter {(sectionDropped ? "lost" : "kept")} its area ({areaBefore:0} -> {areaAfter:0} mm2{(sectionDropped ? Invariant($", -{areaBefore - areaAfter:0}") : string.Empty)})")
            : "the solid section could not be used (" + (sectionUnavailable ?? "not computed") + ")";

        // The unreadable case names which side failed, checking before first; when both are
        // missing the message mentions only the before side.
        var volume = volumeRead
            ? volumeDropped
                ? Invariant($"VOLUME dropped {volumeBefore - volumeAfter:0} mm3 ({volumeBefore:0} -> {volumeAfter:0})")
                : Invariant($"Tekla's VOLUME report did not change ({volumeBefore:0} -> {volumeAfter:0})")
            : volumeBefore is null ? "VOLUME could not be read before the cut" : "VOLUME could not be read after the cut";

        string? verifiedBy;
        string sentence;
        // Precedence matters: when both signals drop, the result is "both", so the VolumeDropped
        // and SectionDropped properties are each true.
        if (sectionDropped && volumeDropped)
        {
            verifiedBy = "both";
            sentence = "The cut is real: " + section + " and " + volume + ".";
        }
        else if (sectionDropped)
        {
            verifiedBy = "section";
            sentence = Capitalize(volume) + "; " + section + ", so the cut is real.";
        }
        else if (volumeDropped)
        {
            verifiedBy = "volume";
            // When the section was read but kept its area, the sentence says the cut acted away
            // from that plane instead of blaming the measurement.
            sentence = sectionRead
                ? Capitalize(volume) + "; " + section + ": the cut's effect is not on that plane, so VOLUME alone verified it."
                : Capitalize(volume) + "; " + section + ", so VOLUME alone verified the cut.";
        }
        else
        {
            // A null VerifiedBy makes Effective false. This is the only branch the caller treats
            // as a failed cut, and it still reports every measurement that was read.
            verifiedBy = null;
            sentence = "No effective cut: " + section + ", and " + volume + ".";
        }

        return new CutEffect(verifiedBy, volumeBefore, volumeAfter, areaBefore, areaAfter, sentence);
    }

    /// <summary>
    /// Only the first character changes, so the fragments starting with "VOLUME" or "Tekla's" can
    /// open a sentence unchanged.
    /// </summary>
    private static string Capitalize(string text) =>
        text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);

    private static string Invariant(FormattableString text) =>
        text.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// A part's cross-section through the cutter, measured before cutting so
/// the verdict can compare.
/// </summary>
internal sealed record CutSectionProbe(
    SectionPlane Plane,
    string Description,
    SectionSummary? Before,
    bool BeforeComplete);

/// <summary>
/// The section area change measured for a cut, with the section after it.
/// </summary>
internal sealed record SectionAreaChange(
    double? AreaBefore,
    double? AreaAfter,
    string? Unavailable,
    SectionSummary? After,
    SectionCut? Cut)
{
    /// <summary>Whether the change about the part is trustworthy to describe.</summary>
    public bool Usable => Cut is not null;
}
