using System;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The audit record of a script run (scripts.auditFolder): one JSON file a run, written before the
    /// script runs and overwritten with the finished record after it.
    /// </summary>
    internal static class ScriptAudit
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>A new file for one run: its UTC start and the first 12 characters of the content hash.</summary>
        public static string PathFor(string folder, string contentHash)
        {
            string hash = string.IsNullOrEmpty(contentHash) ? "nohash" : contentHash.Substring(0, Math.Min(12, contentHash.Length));
            return Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + hash + ".json");
        }

        /// <summary>Writes the record to the path, creating the folder; a failure throws.</summary>
        public static void Write(string path, object record)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(record, record.GetType(), Options));
        }
    }
}
