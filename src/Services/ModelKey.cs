using TeklaMcpServer.Services;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The cache key for a model: its model folder plus its name. One shared implementation so the caches line up
    /// (otherwise a model whose names differed only in case or by a stray ".db1" would hash under two different keys).
    /// </summary>
    internal static class ModelKey
    {
        public static string Of(Tekla.Structures.Model.Model model)
        {
            ModelInfo i = model.GetInfo();
            string path = i?.ModelPath ?? string.Empty, name = i?.ModelName ?? string.Empty;
            // A model with neither path nor name (none open) has no key, and callers receive null
            // rather than "|".
            return path.Length == 0 && name.Length == 0 ? null : ModelFolderKey.CacheKey(name, path);
        }
    }
}
