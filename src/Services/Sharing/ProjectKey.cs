using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>The project key a model's project is filed under in the shared folder, and where it came from.</summary>
    public sealed record ProjectKeyResolution(string? Key, string? Source);

    /// <summary>
    /// The key of a model's project in the shared folder: the key file beside the model when there is
    /// one, else the project number; it names the project's folder, so it is made of letters, digits,
    /// '-', '_' and '.' only.
    /// </summary>
    public static class ProjectKey
    {
        /// <summary>The file beside a model that fixes its project key.</summary>
        public const string FileName = "project-key.txt";

        public const int MaxLength = 64;

        /// <summary>The key made of a text: other characters become '-', runs of them one; null when
        /// nothing usable is left.</summary>
        public static string? Sanitise(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var key = new StringBuilder();
            foreach (char c in text!.Trim())
            {
                bool ok = c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.');
                if (ok) key.Append(c);
                else if (key.Length > 0 && key[key.Length - 1] != '-') key.Append('-');
            }
            string result = key.ToString().Trim('-', '.');
            if (result.Length > MaxLength) result = result.Substring(0, MaxLength).Trim('-', '.');
            return result.Length == 0 ? null : result;
        }

        /// <summary>The key the file beside the model gives, or null without a usable one.</summary>
        public static string? ReadFileKey(string? modelFolder)
        {
            if (string.IsNullOrWhiteSpace(modelFolder)) return null;
            try
            {
                string path = Path.Combine(modelFolder, FileName);
                return File.Exists(path) ? Sanitise(File.ReadAllLines(path).FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The key of a model: its key file, else its project number; no key without either.</summary>
        public static ProjectKeyResolution Resolve(string? modelFolder, string? projectNumber)
        {
            if (ReadFileKey(modelFolder) is { } fromFile) return new ProjectKeyResolution(fromFile, "key file " + FileName);
            if (Sanitise(projectNumber) is { } fromNumber) return new ProjectKeyResolution(fromNumber, "project number");
            return new ProjectKeyResolution(null, null);
        }
    }

    /// <summary>
    /// The project number and name last read from each model folder's model, so the project's shared
    /// folder is found without asking the host each time.
    /// </summary>
    public static class ProjectNumberCache
    {
        /// <summary>How old a remembered number may be for finding folders (the run's whole life).</summary>
        public static readonly TimeSpan KnownFor = TimeSpan.MaxValue;

        /// <summary>How old a remembered number may be before the model is read again.</summary>
        public static readonly TimeSpan FreshFor = TimeSpan.FromMinutes(10);

        private static readonly ConcurrentDictionary<string, (string? Number, string? Name, DateTime AtUtc)> Known = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>The remembered number and name of a model folder, when remembered within maxAge.</summary>
        public static bool TryGet(string? modelFolder, TimeSpan maxAge, out string? number, out string? name)
        {
            number = null;
            name = null;
            if (string.IsNullOrWhiteSpace(modelFolder) || !Known.TryGetValue(modelFolder!.Trim(), out var known)) return false;
            if (maxAge != TimeSpan.MaxValue && DateTime.UtcNow - known.AtUtc > maxAge) return false;
            number = known.Number;
            name = known.Name;
            return true;
        }

        /// <summary>Remembers what the model in a folder reported.</summary>
        public static void Note(string? modelFolder, string? number, string? name)
        {
            if (!string.IsNullOrWhiteSpace(modelFolder)) Known[modelFolder!.Trim()] = (number, name, DateTime.UtcNow);
        }

        /// <summary>Forgets everything (after the project info was changed).</summary>
        public static void Clear() => Known.Clear();
    }
}
