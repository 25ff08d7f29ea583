using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Removes the objects a connection test made.
    /// </summary>
    public static class ConnectionTestCleanup
    {
        /// <summary>Removes the named objects and answers those still present.</summary>
        /// <remarks>Reached through the model object, since the caller holds it unnamed.</remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> Delete(object modelObject, IReadOnlyList<string> guids)
        {
            // The cast throws for anything but a Model, before any guid is touched.
            var model = (Model)modelObject;
            var remaining = new List<string>();

            foreach (var guid in guids)
            {
                try
                {
                    var found = ModelEditOperations.Resolve(model, guid, out _);
                    // An object that cannot be found is already gone and is not reported.
                    if (found == null) continue;

                    // A failed delete counts only when the object can still be found.
                    if (!found.Delete() && ModelEditOperations.Resolve(model, guid, out _) != null)
                        remaining.Add(guid);
                }
                catch (Exception)
                {
                    // Anything that throws is still standing.
                    remaining.Add(guid);
                }
            }

            // Empty means every named object is gone; an empty guid list gives an empty answer.
            return remaining;
        }
    }
}
