using System;
using System.IO;
using System.Text.Json;

namespace TeklaMcpServer.Services.Updates
{
    /// <summary>What the last update check found, as kept in the home folder.</summary>
    public sealed class UpdateStateFile
    {
        /// <summary>"available", "current", "notCovered" or "failed"; empty before the first check.</summary>
        public string Result { get; set; } = string.Empty;
        public DateTime? LastCheckUtc { get; set; }
        public string Message { get; set; } = string.Empty;
        public string AvailableVersion { get; set; }
        public string AvailableReleaseDate { get; set; }
        public string AvailableNotes { get; set; }
    }

    /// <summary>Reads and writes <see cref="UpdateStateFile"/> (update-state.json in the home folder).</summary>
    public static class UpdateState
    {
        public static string FileIn(string home) => Path.Combine(home, "update-state.json");

        /// <summary>The stored state; an empty one when there is none or it does not read.</summary>
        public static UpdateStateFile Load(string home)
        {
            try
            {
                string file = FileIn(home);
                return File.Exists(file) ? JsonSerializer.Deserialize<UpdateStateFile>(File.ReadAllText(file)) ?? new UpdateStateFile() : new UpdateStateFile();
            }
            catch (Exception)
            {
                return new UpdateStateFile();
            }
        }

        public static void Save(string home, UpdateStateFile state)
        {
            Directory.CreateDirectory(home);
            string file = FileIn(home), tmp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);
        }
    }
}
