using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Learn
{
    // Writes the profile and the readouts.
    //
    // The whole file is replaced at once - written next to it, then
    // swapped in - so a reader never sees half of one.
    public static class DrawingProfileStore
    {
        public const string ProfileFileName = "drawing-profile.json";
        public const string ReadoutsFileName = "drawing-readouts.json";

        // A setting that is not in effect (null) is left out of the file.
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            // « » and μ are written as themselves, not as \u escapes:
            // the drawing's own values read straight when it is
            // opened.
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Converters = { new ShortDoubleJsonConverter() }
        };

        public static string Serialize(DrawingProfile profile)
        {
            // Doubles go through ShortDoubleJsonConverter, and null settings are left out.
            return JsonSerializer.Serialize(profile, Options);
        }

        public static void Save(string path, DrawingProfile profile)
        {
            WriteSwap(path, Serialize(profile));
        }

        public static DrawingProfile Load(string path)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            // Unlike LoadReadouts, a file that is present but unreadable or malformed throws from
            // here rather than coming back as null.
            return JsonSerializer.Deserialize<DrawingProfile>(File.ReadAllText(path), Options);
        }

        // Present values about the chosen drawings, kept by guid in
        // their own file.
        public sealed class ReadoutFile
        {
            public int Format { get; set; } = 1;
            public Dictionary<string, DrawingReadout> Items { get; set; }
                = new Dictionary<string, DrawingReadout>(System.StringComparer.OrdinalIgnoreCase);

            // Present while a rebuild is being worked through. Written
            // with the progress it records, so a stopped run is there to
            // be continued.
            public RefreshRun Refresh { get; set; }
        }

        // One rebuild: when it started and every drawing read in it.
        public sealed class RefreshRun
        {
            public string StartedUtc { get; set; } = string.Empty;
            public List<string> Guids { get; set; } = new List<string>();
        }

        public static void SaveReadouts(string path, ReadoutFile file)
        {
            WriteSwap(path, JsonSerializer.Serialize(file, Options));
        }

        // Absent is empty, not a failure: a model nothing has been
        // learned from yet simply has none.
        public static ReadoutFile LoadReadouts(string path)
        {
            // A file that is missing, unreadable or not of this format
            // is not believed: an empty one is returned instead.
            try
            {
                if (File.Exists(path))
                {
                    ReadoutFile file = JsonSerializer.Deserialize<ReadoutFile>(File.ReadAllText(path), Options);
                    // Guids are matched however their case was written.
                    if (file != null && file.Format == 1)
                    {
                        // Deserialization builds an ordinary case-sensitive dictionary, so it is
                        // rebuilt here with the ignore-case comparer the constructor would have
                        // given.
                        file.Items = new Dictionary<string, DrawingReadout>(file.Items, System.StringComparer.OrdinalIgnoreCase);
                        return file;
                    }
                }
            }
            catch (System.Exception ex) when (IsBadFile(ex)) { }
            return new ReadoutFile();
        }

        // Atomic enough; losing power mid-write leaves the previous
        // copy, which is the right one to keep.
        private static void WriteSwap(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The random suffix keeps two writers of the same file from sharing one temporary
            // file; it sits in the same folder so the swap stays on one volume.
            string tmp = path + "." + System.Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            // UTF-8 without a byte order mark, so the file starts with the JSON itself.
            File.WriteAllText(tmp, text, new UTF8Encoding(false));
            try
            {
                if (File.Exists(path))
                {
                    // Replace needs an existing target; the first save of a file takes the Move
                    // branch instead.
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            finally
            {
                // Reached with the temporary file still present only when the swap failed, so no
                // stray .tmp files pile up beside the real one.
                if (File.Exists(tmp))
                {
                    File.Delete(tmp);
                }
            }
        }

        public static string LibraryFolder
        {
            get { return Path.Combine(TeklaMcpServer.Config.ServerPaths.Memory, "drawing-library"); }
        }

        public static string LibraryPath(string libraryFolder, string name)
        {
            return Path.Combine(libraryFolder, name + ".json");
        }

        // Bad here is: not readable, or not in this format.
        private static bool IsBadFile(System.Exception ex)
        {
            // Anything else, such as a bug in the reading code, still propagates.
            return ex is System.IO.IOException
                || ex is System.UnauthorizedAccessException
                || ex is JsonException;
        }
    }
}
