using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// Which clients this program connected, kept in the data folder, so a client that later
    /// loses its entry is told apart from one that never had it.
    /// </summary>
    public static class RegistrationRecord
    {
        public const string FileName = "client-registrations.json";

        /// <summary>
        /// One lock covers every data home, so load, change and save in this process never
        /// interleave. Other processes are not held off by it.
        /// </summary>
        private static readonly object Sync = new object();

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public sealed class Entry
        {
            [JsonPropertyName("exePath")]
            public string ExePath { get; set; }

            [JsonPropertyName("connectedUtc")]
            public string ConnectedUtc { get; set; }
        }

        /// <summary>The client's record, or null when it was not connected by this program.</summary>
        public static Entry Get(string dataHome, string client)
        {
            lock (Sync)
            {
                return Load(dataHome).TryGetValue(client, out Entry entry) ? entry : null;
            }
        }

        public static void NoteConnected(string dataHome, string client, string exePath)
        {
            lock (Sync)
            {
                Dictionary<string, Entry> all = Load(dataHome);
                // The time is stored as invariant text to the minute in UTC, so its form does not
                // depend on this PC's culture.
                all[client] = new Entry { ExePath = exePath, ConnectedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) };
                Save(dataHome, all);
            }
        }

        public static void NoteDisconnected(string dataHome, string client)
        {
            lock (Sync)
            {
                Dictionary<string, Entry> all = Load(dataHome);
                // An unknown client changes nothing, and no file is created.
                if (all.Remove(client)) Save(dataHome, all);
            }
        }

        private static Dictionary<string, Entry> Load(string dataHome)
        {
            string path = Path.Combine(dataHome, FileName);
            // Client names ignore case. If a file holds two keys that differ only by case, the
            // later one read wins.
            var all = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return all;
            try
            {
                var read = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path), JsonOptions);
                foreach (KeyValuePair<string, Entry> pair in read ?? new Dictionary<string, Entry>())
                {
                    // Null entries in the file are dropped.
                    if (pair.Value != null) all[pair.Key] = pair.Value;
                }
            }
            catch (JsonException)
            {
                // A damaged record counts as none; the next change writes it afresh.
            }

            return all;
        }

        private static void Save(string dataHome, Dictionary<string, Entry> all)
        {
            Directory.CreateDirectory(dataHome);
            string path = Path.Combine(dataHome, FileName);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(all, JsonOptions));
            // Between the delete and the move only the .tmp file exists. A failure there leaves no
            // record, and the next Load sees none.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
        }
    }
}
