using System;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The short summary of a model object that every listing returns: identity, type, name, class,
    /// profile and material; for a part also its role and, inside a <see cref="SummaryContext"/>,
    /// where it runs; for a component its number.
    /// </summary>
    internal static class ObjectSummaries
    {
        public static ObjectSummaryDto From(ModelObject obj)
        {
            string? name = null, @class = null, profile = null, material = null, role = null, at = null, roleSource = null;
            int? number = null;
            switch (obj)
            {
                case Part part:
                    name = part.Name;
                    @class = part.Class;
                    profile = part.Profile?.ProfileString;
                    material = part.Material?.MaterialString;
                    (role, roleSource) = RoleWithSource(part, SummaryContext.Current);
                    if (part is Beam beam && SummaryContext.Current is { } context)
                        at = context.At(new[] { beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z },
                            new[] { beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z });
                    break;
                case Assembly assembly:
                    name = assembly.Name;
                    break;
                case BaseComponent component:
                    name = component.Name;
                    number = component.Number;
                    break;
            }
            return new ObjectSummaryDto(obj.Identifier.GUID.ToString(), obj.Identifier.ID, obj.GetType().Name,
                name, @class, profile, material, number, role, at, roleSource);
        }

        /// <summary>
        /// The role the listing remembered for the part, else the classifier's tag from the part itself
        /// (plate, rod, cladding, column, beam, brace, polybeam, ...).
        /// </summary>
        public static string? RoleOf(Part part, SummaryContext? context)
        {
            return context?.RememberedRole(part.Identifier.ID) ?? PartRoles.RoleOf(LearnPartOf(part));
        }

        // A member's own plate, rod or cladding tag is final; any other role is taken from the last
        // structure read when one is cached for this model.
        private static (string? Role, string? Source) RoleWithSource(Part part, SummaryContext? context)
        {
            string? remembered = context?.RememberedRole(part.Identifier.ID);
            if (remembered != null) return (remembered, null);
            string? own = RoleOf(part, null);
            if (own is "plate" or "rod" or "cladding") return (own, null);
            string? cached = StructureRoleCache.Find(TeklaConnectionState.Current.ModelName, part.Identifier.ID);
            if (cached != null) return (cached, StructureWording.RoleFromStructure);
            return (own, own is "column" or "beam" or "brace" ? StructureWording.RoleFromDirection : null);
        }

        private static LearnPart LearnPartOf(Part part)
        {
            var material = (part.Material?.MaterialString ?? string.Empty).Trim();
            var learned = new LearnPart
            {
                Id = part.Identifier.ID,
                Kind = part.GetType().Name,
                Profile = (part.Profile?.ProfileString ?? string.Empty).Trim(),
                Material = material,
                MaterialType = SummaryRoles.GuessMaterialType(material),
                Class = (part.Class ?? string.Empty).Trim(),
                Name = (part.Name ?? string.Empty).Trim()
            };
            if (part is Beam beam)
            {
                learned.TeklaType = beam.Type.ToString();
                learned.Start = new[] { beam.StartPoint.X, beam.StartPoint.Y, beam.StartPoint.Z };
                learned.End = new[] { beam.EndPoint.X, beam.EndPoint.Y, beam.EndPoint.Z };
            }
            return learned;
        }
    }
}
