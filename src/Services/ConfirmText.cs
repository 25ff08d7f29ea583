using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    internal static class ConfirmText
    {
        /// <summary>
        /// "Name Profile (id N)" for the first few parts, "and N more" for the rest: the question must show exactly
        /// what is about to be deleted, whatever the input was (explicit, the Tekla selection or the model-wide default).
        /// </summary>
        public static string Parts(IEnumerable<Part> parts, int max = 6)
        {
            // Materialised once so the remainder count and the named items come from the same
            // enumeration.
            var all = parts.ToList();
            var named = new List<string>();
            foreach (var part in all.Take(max))
            {
                // Reading a part's name, profile or id can throw; the part is still listed by its
                // type name so the count shown stays right.
                try
                {
                    var name = string.IsNullOrWhiteSpace(part.Name) ? part.GetType().Name : part.Name;
                    // A missing profile would leave a double space, which the replace collapses.
                    named.Add($"{name} {part.Profile?.ProfileString} (id {part.Identifier.ID})".Replace("  ", " "));
                }
                catch (System.Exception)
                {
                    named.Add(part.GetType().Name);
                }
            }

            return string.Join(", ", named) + (all.Count > named.Count ? $" and {all.Count - named.Count} more" : string.Empty);
        }
    }
}
