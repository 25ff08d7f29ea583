using System;
using System.Collections.Generic;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    using Weld = Tekla.Structures.Model.Weld;

    /// <summary>
    /// The keys here match TeklaObjectTypeNames.Known one for one. A name added there and not here
    /// has no Tekla class to map to, and the lookup is case-insensitive, like Known.
    /// </summary>
    internal static class TeklaObjectTypes
    {
        // The names themselves live in TeklaObjectTypeNames;
        // this map holds only the Tekla classes those names stand for.
        public static readonly IReadOnlyDictionary<string, Type> Map = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            ["BEAM"] = typeof(Beam),
            ["POLYBEAM"] = typeof(PolyBeam),
            // PLATE is accepted as an alias for ContourPlate.
            ["CONTOUR_PLATE"] = typeof(ContourPlate),
            ["PLATE"] = typeof(ContourPlate),
            ["PART"] = typeof(Part),
            ["ASSEMBLY"] = typeof(Assembly),
            ["BOLT_GROUP"] = typeof(BoltGroup),
            ["WELD"] = typeof(Weld),
            ["SINGLE_REBAR"] = typeof(SingleRebar),
            ["REBAR_GROUP"] = typeof(RebarGroup),
            ["REBAR_MESH"] = typeof(RebarMesh)
        };
    }
}
