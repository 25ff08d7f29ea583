using System;
using System.Collections.Generic;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What a model says about its execution standard: the project's country and region, and how often
    /// each bolt standard, profile and material grade occurs, counted over its bolt groups and parts.
    /// </summary>
    public static class ExecutionStandardEvidence
    {
        /// <summary>The most objects counted; a bigger model is judged by the first ones.</summary>
        public const int MaxObjects = 20000;

        /// <summary>The evidence, and a note when the count stopped at the cap (else null).</summary>
        public static (ExecutionEvidence Evidence, string? Extra) Read(Model model)
        {
            var info = model.GetProjectInfo();
            var bolts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var profiles = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var materials = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int read = 0;
            var all = model.GetModelObjectSelector().GetAllObjectsWithType(new[] { typeof(BoltGroup), typeof(Part) });
            while (read < MaxObjects && all.MoveNext())
            {
                read++;
                if (all.Current is BoltGroup group) Count(bolts, group.BoltStandard);
                else if (all.Current is Part part)
                {
                    Count(profiles, part.Profile?.ProfileString);
                    Count(materials, part.Material?.MaterialString);
                }
            }
            string? extra = read >= MaxObjects && all.MoveNext()
                ? "Only the first " + MaxObjects + " bolt groups and parts were counted."
                : null;
            return (new ExecutionEvidence(info?.Country, info?.Region, bolts, profiles, materials), extra);
        }

        private static void Count(Dictionary<string, int> counts, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return;
            string key = name!.Trim();
            counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
        }
    }
}
