using System.Globalization;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Services
{
    /// <summary>Small wording and profile rules shared by the checks that run after a write.</summary>
    internal static class WriteVerification
    {
        /// <summary>A length in mm as the sentences give it: one decimal at most, e.g. "12.5".</summary>
        public static string Mm(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>The thickness a flat plate profile names (12 for PL12*200); null for any other profile.</summary>
        public static double? ProfileThickness(string? profile)
            => DesignRules.IsPlateProfile(profile) && DesignRules.ParseProfile(profile).Size is double size && size > 0 ? size : null;
    }
}
