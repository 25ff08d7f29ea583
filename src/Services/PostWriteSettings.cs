/*
 * Builds the post-write verification settings by layering environment variables over config
 * values, and config values over Default. From reads each variable through the caller's lookup
 * function, parses and range-checks it, and adds a message to the caller's problems list when a
 * value is unusable instead of throwing. An unusable value leaves that field to fall back, so the
 * returned record always carries a usable value for every field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// Configurable post-write verification. Environment variables (TEKLA_MCP_VERIFY_WRITES,
/// TEKLA_MCP_VERIFY_TOLERANCE_MM, TEKLA_MCP_WRITE_PICTURE, TEKLA_MCP_ORIGIN_TAG, TEKLA_MCP_ORIGIN_UDA)
/// win over the config values. Picture defaults to auto.
/// </summary>
public sealed record PostWriteSettings(
    bool Verify,
    double ToleranceMm,
    string Picture,
    bool OriginTag,
    string OriginUda)
{
    public static readonly PostWriteSettings Default = new(
        Verify: true,
        ToleranceMm: 2d,
        Picture: "auto",
        OriginTag: true,
        OriginUda: "OBDEDOR_ORIGIN");

    public const string VerifyVariable = "TEKLA_MCP_VERIFY_WRITES";
    public const string ToleranceVariable = "TEKLA_MCP_VERIFY_TOLERANCE_MM";
    public const string PictureVariable = "TEKLA_MCP_WRITE_PICTURE";
    public const string OriginTagVariable = "TEKLA_MCP_ORIGIN_TAG";
    public const string OriginUdaVariable = "TEKLA_MCP_ORIGIN_UDA";

    /// <summary>
    /// Combine the config values and the environment. A bad value falls back to the default and is
    /// reported in problems, so a hand edit can never brick writes.
    /// </summary>
    public static PostWriteSettings From(
        bool? verify,
        double? toleranceMm,
        string? picture,
        bool? originTag,
        string? originUda,
        Func<string, string?> variable,
        List<string> problems)
    {
        // A blank variable defers to the config value. A variable that is not true or false
        // (bool.TryParse ignores case) is reported and also defers. Default is applied only
        // afterwards, at the call sites.
        bool? Bool(string name, bool? fallback)
        {
            string? text = variable(name);
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }
            if (bool.TryParse(text.Trim(), out bool value))
            {
                return value;
            }
            problems.Add(name + "=" + text + " is not true or false; ignored.");
            return fallback;
        }

        double? tolerance = toleranceMm;
        string? toleranceText = variable(ToleranceVariable);
        // Only an empty variable counts as unset here, while Bool also skips whitespace. A
        // whitespace-only tolerance variable therefore fails to parse, is reported, and leaves the
        // config value in place.
        if (!string.IsNullOrEmpty(toleranceText))
        {
            // Invariant culture makes "2.5" parse the same on every machine. NumberStyles.Float
            // allows a sign and an exponent but not thousands separators.
            if (double.TryParse(toleranceText.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {
                tolerance = parsed;
            }
            else
            {
                problems.Add(ToleranceVariable + "=" + toleranceText + " is not a number; ignored.");
            }
        }

        // Applies to the environment and config value alike. NaN needs its own test because every
        // comparison with NaN is false. For example, 0 or 1500 is reported and becomes null, so
        // the 2 mm default is used.
        if (tolerance.HasValue && (double.IsNaN(tolerance.Value) || tolerance <= 0 || tolerance > 1000))
        {
            problems.Add(string.Format(
                CultureInfo.InvariantCulture,
                "writes.toleranceMm {0} is outside 0-1000 mm; {1} is used.",
                tolerance.Value,
                Default.ToleranceMm));
            tolerance = null;
        }

        string? envPicture = variable(PictureVariable);
        // A whitespace-only variable still wins over config. It then trims to "", fails the check
        // below, is reported, and auto is used.
        string? picturePick = !string.IsNullOrEmpty(envPicture) ? envPicture : picture;
        string? pictureChoice = picturePick?.Trim().ToLowerInvariant();
        // The value was lowercased above, so "ON" or "Auto" is accepted.
        if (pictureChoice is not null and not ("auto" or "on" or "off"))
        {
            problems.Add("writes.picture '" + pictureChoice + "' is not auto, on or off; auto is used.");
            pictureChoice = null;
        }

        string? envUda = variable(OriginUdaVariable);
        // A whitespace-only variable wins here too. It trims to empty and falls back to
        // Default.OriginUda without a problem being reported.
        string? udaPick = !string.IsNullOrEmpty(envUda) ? envUda : originUda;
        string? udaText = udaPick?.Trim();

        bool verifyAll = Bool(VerifyVariable, verify) ?? Default.Verify;
        double tolerancePick = tolerance ?? Default.ToleranceMm;
        string picturePick2 = pictureChoice ?? Default.Picture;
        bool originTagPick = Bool(OriginTagVariable, originTag) ?? Default.OriginTag;
        string originUdaPick = string.IsNullOrWhiteSpace(udaText) ? Default.OriginUda : udaText!;

        return new PostWriteSettings(verifyAll, tolerancePick, picturePick2, originTagPick, originUdaPick);
    }
}
