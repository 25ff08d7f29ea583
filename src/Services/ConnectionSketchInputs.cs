using System.Globalization;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Shared constructors for the records TeklaMcpServer.Services.Sketch turns into a rendered
    /// sketch, so each connection workflow does not repeat the conversion from its own entry
    /// shape.
    /// </summary>
    internal static class ConnectionSketchInputs
    {
        /// <summary>
        /// A sketch member from a member frame. When nearEnd is given, whichever face end lies
        /// closer to it is moved onto it. Height and width fall back to the measured values.
        /// </summary>
        public static ConnectionSketchMember Member(MemberFrame m, string role, Vec3? nearEnd = null, string shape = "I")
        {
            // The face ends are used as given unless nearEnd replaces one of them.
            Vec3 start = m.StartFace;
            Vec3 end = m.EndFace;
            if (nearEnd.HasValue)
            {
                Vec3 near = nearEnd.Value;
                // On a tie the start end is the one moved onto nearEnd.
                if ((start - near).Length <= (end - near).Length) start = near;
                else end = near;
            }

            return new ConnectionSketchMember
            {
                Id = m.Id.ToString(CultureInfo.InvariantCulture),
                Guid = m.Guid,
                Role = role,
                Profile = m.Profile,
                Start = start.ToPoint(),
                End = end.ToPoint(),
                Up = m.Up.ToPoint(),
                Height = m.Height ?? m.MeasuredHeight,
                Width = m.Width ?? m.MeasuredWidth,
                FlangeThickness = m.FlangeThickness,
                WebThickness = m.WebThickness,
                Shape = shape
            };
        }

        public static ConnectionSketchFrame Frame(Vec3 origin, Vec3 along, Vec3 up, Vec3 side) =>
            new ConnectionSketchFrame { Origin = origin.ToPoint(), Along = along.ToPoint(), Up = up.ToPoint(), Side = side.ToPoint() };

        /// <summary>
        /// The axis is normalised here, so callers may pass a direction of any length; from and to
        /// are passed through unchanged.
        /// </summary>
        public static ConnectionSketchBoltHint Hint(string group, Vec3 axis, double from, double to) =>
            new ConnectionSketchBoltHint { Group = group, Axis = axis.Normalized().ToPoint(), From = from, To = to };

        /// <summary>
        /// The ID is formatted with the invariant culture, so the name reads the same on every
        /// machine locale.
        /// </summary>
        public static string Name(string role, MemberFrame m) =>
            $"{role} {m.Profile} (id {m.Id.ToString(CultureInfo.InvariantCulture)})";
    }
}
