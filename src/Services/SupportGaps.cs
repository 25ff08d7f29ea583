using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The standing check for a member hanging in the air: its end sits just
    /// above another part, but nothing in the model touches it there.
    ///
    /// Pure.  Everything inside works on plain numbers, so it is tested without
    /// a model; collecting the contacts (which ends to ask about, against whom)
    /// is the caller's job.
    /// </summary>
    public static class SupportGaps
    {
        /// <summary>The model's own tolerance: this close is touching.</summary>
        public const double TouchMm = 2.0;

        /// <summary>
        /// How far below an end the standing check looks for the part the end
        /// floats above.
        /// </summary>
        public const double MaxGapMm = 150.0;

        /// <summary>
        /// How far from an end a contact may lie and still count as a contact of
        /// that end.
        /// </summary>
        public const double NearEndMm = 500.0;

        /// <summary>
        /// Asks about one end only; end 1 is worded "start", any other value "other". Null means no
        /// finding, both when the end touches something and when nothing hangs below it.
        /// </summary>
        public static SupportGapFinding? Judge(string memberId, string memberLabel, int end, PointDto endPoint, IReadOnlyList<Contact> contacts)
        {
            Vec3 at = Vec3.From(endPoint);
            // Every contact near THIS end, in the clear or not.
            var nearEnd = contacts.Where(c => (Vec3.From(c.OnMember) - at).Length <= NearEndMm).ToList();

            // Touching anywhere at the end settles it: the member reaches something.
            if (nearEnd.Any(c => !c.InLine && c.Distance <= TouchMm))
            {
                // Settled before the search for a hang, so a touch beside the end beats any gap
                // below it, even a smaller one.
                return null;
            }

            // Otherwise take the nearest open contact below the end (within 45°
            // of straight down): the part the end is floating above. Line
            // contacts do not count.
            Contact? hang = nearEnd
                .Where(c => !c.InLine && c.Distance > TouchMm && c.Distance <= MaxGapMm)
                .Where(c => { Vec3 d = Vec3.From(c.OnOther) - Vec3.From(c.OnMember); return d.Length > 1e-9 && d.Z < 0 && -d.Z / d.Length >= Math.Cos(Math.PI / 4.0); })
                .OrderBy(c => c.Distance)
                .FirstOrDefault();
            // Only contacts more than 2 mm and at most 150 mm clear, not in line, and pointing
            // down within 45° get here. A part 200 mm below, or beside the end, gives no finding.
            if (hang is not null)
            {
                // The distance is rounded to one decimal here, while the sentence formats the
                // unrounded value through WriteVerification.Mm.
                return new SupportGapFinding(
                    memberId,
                    end,
                    Math.Round(hang.Distance, 1),
                    hang.OtherId,
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}: its {1} end floats {2} mm clear above {3}, and nothing touches it there. Check the member's position (depth, rotation) and that of the part below.",
                        memberLabel,
                        end == 1 ? "start" : "other",
                        WriteVerification.Mm(hang.Distance),
                        hang.OtherLabel));
            }

            // Open contacts that are all sideways, upward, in line or over 150 mm away are not a
            // hang.
            return null;
        }

        /// <summary>
        /// One contact of a member end: which part, how far, and the two points
        /// the distance is between: the point on the member, and the nearest
        /// point on the other part.
        /// </summary>
        public sealed record Contact(
            string OtherId,
            string OtherLabel,
            double Distance,
            PointDto OnMember,
            PointDto OnOther,
            bool InLine);
    }
}
