// A shipped example (obdedor_connection_plugin action=importExample): an end plate on the secondary's end nearer the
// primary, bolted to the primary. Change it to suit after importing it under a name of your own.
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using BelveVio.TeklaConnections.Engine;

namespace Office
{
    public static class Joint
    {
        public static void Build(JointContext ctx)
        {
            MemberFrame primary = ctx.Primary!, beam = ctx.Secondaries[0];
            double t = ctx.Parameters.Double("tpl"), edge = ctx.Parameters.Double("edge"), gauge = ctx.Parameters.Double("gauge");
            double height = beam.Property("HEIGHT"), width = beam.Property("WIDTH");
            ctx.Limit("gauge", double.NaN, width - 2 * edge, "the beam's width less two edge distances");
            ctx.Limit("edge", double.NaN, height / 4, "a quarter of the beam's height");

            // The beam end nearer the primary's middle; the plate lies square to the beam there.
            Point middle = primary.Start + (primary.End - primary.Start) * 0.5;
            Point end = Distance.PointToPoint(beam.Start, middle) <= Distance.PointToPoint(beam.End, middle) ? beam.Start : beam.End;
            Vector up = beam.Frame.AxisY.GetNormal(), side = beam.Axis.Cross(up).GetNormal();
            var plate = new ContourPlate { Name = "END PLATE", Profile = { ProfileString = "PL" + t }, Material = { MaterialString = beam.Material } };
            foreach (var (u, s) in new[] { (1, 1), (1, -1), (-1, -1), (-1, 1) })
                plate.AddContourPoint(new ContourPoint(end + up * (u * height / 2) + side * (s * width / 2), null));
            ctx.Insert(plate);

            // Two rows of bolts, edge from the plate's top and bottom, gauge apart across.
            var bolts = new BoltArray
            {
                PartToBeBolted = plate, PartToBoltTo = primary.Part,
                FirstPosition = end + up * (height / 2 - edge), SecondPosition = end - up * (height / 2 - edge),
                BoltSize = ctx.Parameters.Double("boltSize"), BoltType = BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE,
            };
            bolts.AddBoltDistX(height - 2 * edge);
            bolts.AddBoltDistY(gauge);
            ctx.Insert(bolts);
            ctx.Note("end plate PL" + t + " " + width + "x" + height + " with 4 M" + bolts.BoltSize + " to " + primary.Profile);
        }
    }
}
