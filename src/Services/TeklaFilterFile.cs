using Tekla.Structures.Filtering;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>Runs a filter expression against the model.</summary>
    internal static class TeklaFilterFile
    {
        /// <summary>The objects the filter expression selects.</summary>
        public static ModelObjectEnumerator GetObjectsByFilterSafely(ModelObjectSelector selector, FilterExpression filter)
            => selector.GetObjectsByFilter(filter);
    }
}
