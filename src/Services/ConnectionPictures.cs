using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Pictures on connections: one PNG file per library entry, stored beside the library, with a
    /// JSON sidecar that records the content hash of the entry it was taken of. A picture whose hash
    /// no longer matches its entry is reported as not current.
    /// </summary>
    internal static class ConnectionPictures
    {
        /// <summary>The folder beside a library that is a single file.</summary>
        public const string LocalFolderName = "connection-pictures";

        /// <summary>The folder inside a library that holds one file per entry, and inside a company library.</summary>
        public const string EntryFolderName = "pictures";

        /// <summary>The most a picture may be.</summary>
        public const int MaxBytes = 8 * 1024 * 1024;

        /// <summary>Where a library's pictures live; <paramref name="forRead"/> picks the read path.</summary>
        public static string FolderOf(ConnectionStoreLocation location, bool forRead = true)
        {
            var path = forRead ? location.ReadPath : location.Path;
            var perEntry = forRead ? location.ReadPerEntry : location.PerEntry;
            // A single-file library keeps its pictures in a sibling folder next to the file. A
            // per-entry library, or a company library in either form, keeps them in a subfolder
            // inside it.
            if (!perEntry && location.Scope != "company")
            {
                return Path.Combine(Path.GetDirectoryName(path) ?? path, LocalFolderName);
            }

            return Path.Combine(path, EntryFolderName);
        }

        /// <summary>Where an entry's picture is: its entry file name, as a .png.</summary>
        public static string PngPathFor(ConnectionStoreLocation location, string entryName, bool forRead = true)
            => Path.Combine(FolderOf(location, forRead), Path.GetFileNameWithoutExtension(ConnectionStore.EntryFileName(entryName)) + ".png");

        /// <summary>The sidecar beside a picture.</summary>
        private static string InfoPathFor(string pngPath) => Path.ChangeExtension(pngPath, ".json");

        private static readonly JsonSerializerOptions Json = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>What is on disk about an entry's picture - null when there is none or it cannot be read.</summary>
        public static ConnectionPictureRead Find(ConnectionStoreLocation location, ConnectionLibraryEntry entry)
        {
            try
            {
                var png = PngPathFor(location, entry.Name, forRead: true);
                // No PNG means no picture, even when a sidecar is left over.
                if (!File.Exists(png)) return null;

                var info = ReadInfo(png);
                // A missing or unreadable sidecar still returns the PNG, but marks it not current.
                // The hash compare ignores case.
                return new ConnectionPictureRead(png, info,
                    info is not null && string.Equals(info.ContentHash, ConnectionStore.ContentHash(entry), StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Whether a picture is there AND matches the entry - the flag the list reports.</summary>
        public static bool HasCurrent(ConnectionStoreLocation location, ConnectionLibraryEntry entry) => Find(location, entry)?.Current ?? false;

        /// <summary>Why a picture cannot be written to this library - null when it can.</summary>
        public static string WhyNotWritable(ConnectionStoreLocation location, ConnectionLibraryEntry entry)
        {
            if (location.Scope == "company") return "a company library is read-only";
            if (location.Offline) return "the shared folder is offline";
            // Ownership only matters for per-entry libraries; in a single-file library anyone who
            // can write may set a picture.
            return location.PerEntry && !ConnectionStore.CanWrite(entry) ? "the entry belongs to someone else" : null;
        }

        /// <summary>
        /// Saves an entry's picture - one per entry, a new picture replaces the one already there.
        /// Returns null on success or the reason it was refused. The bytes land BEFORE the sidecar.
        /// </summary>
        public static string Save(ConnectionStoreLocation location, ConnectionLibraryEntry entry,
            byte[] png, string source, string caption, string model, string primaryProfile, string secondaryProfile)
        {
            var why = WhyNotWritable(location, entry);
            if (why != null) return why;
            // An empty picture is refused as well as an oversized one.
            if (png.Length == 0 || png.Length > MaxBytes)
                return $"the picture is {png.Length} bytes (at most {MaxBytes})";

            try
            {
                var pngPath = PngPathFor(location, entry.Name, forRead: false);
                Directory.CreateDirectory(Path.GetDirectoryName(pngPath));
                var info = new ConnectionPictureInfo
                {
                    EntryName = entry.Name, ContentHash = ConnectionStore.ContentHash(entry), Source = source,
                    Caption = caption, Model = model, PrimaryProfile = primaryProfile, SecondaryProfile = secondaryProfile,
                    CapturedUtc = DateTime.UtcNow,
                };
                // The PNG is written first. If writing the sidecar then fails, the picture is left
                // with an old sidecar or none, and reads as not current rather than current.
                SharedWrite.WriteFileAtomic(pngPath, png);
                SharedWrite.WriteFileAtomic(InfoPathFor(pngPath), new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(info, Json)));
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Carries a picture across an EDIT of its entry - a rename must not strand the file under the
        /// name it was saved with, because <see cref="Find"/> looks it up by the new one. A deletion
        /// (no new name) removes it too.
        /// </summary>
        public static void AfterEdit(ConnectionStoreLocation location, string oldName, string newName)
        {
            try
            {
                var oldPng = PngPathFor(location, oldName, forRead: false);
                if (!File.Exists(oldPng)) return;
                if (newName == null) { File.Delete(oldPng); TryDelete(InfoPathFor(oldPng)); return; }

                var newPng = PngPathFor(location, newName, forRead: false);
                // Names that differ only in case map to the same file, which is treated as no
                // rename.
                if (string.Equals(oldPng, newPng, StringComparison.OrdinalIgnoreCase)) return;

                // The copy overwrites any picture already under the new name, and the old one is
                // deleted only after the new sidecar is written.
                File.Copy(oldPng, newPng, overwrite: true);
                var info = ReadInfo(oldPng);
                if (info != null)
                {
                    info.EntryName = newName;
                    SharedWrite.WriteFileAtomic(InfoPathFor(newPng), new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(info, Json)));
                }

                File.Delete(oldPng);
                TryDelete(InfoPathFor(oldPng));
            }
            catch (Exception) { /* a picture that cannot be moved is never the caller's problem */ }
        }

        /// <summary>
        /// Carries a picture along when its entry is copied to another library.
        /// <paramref name="sameBuild"/> re-stamps a current picture with the destination entry's hash.
        /// </summary>
        public static void CopyAlong(ConnectionStoreLocation from, ConnectionLibraryEntry fromEntry,
            ConnectionStoreLocation to, ConnectionLibraryEntry toEntry, bool sameBuild = false)
        {
            try
            {
                var found = Find(from, fromEntry);
                // A read-only, offline or foreign destination is skipped quietly, and the source
                // is left as it was.
                if (found == null || WhyNotWritable(to, toEntry) != null) return;

                var toPng = PngPathFor(to, toEntry.Name, forRead: false);
                Directory.CreateDirectory(Path.GetDirectoryName(toPng));
                SharedWrite.WriteFileAtomic(toPng, File.ReadAllBytes(found.PngPath));
                var info = found.Info;
                if (info != null)
                {
                    info.EntryName = toEntry.Name;
                    // Re-stamping only a picture that was current keeps a stale picture stale in
                    // its new library.
                    if (sameBuild && found.Current) info.ContentHash = ConnectionStore.ContentHash(toEntry);
                    SharedWrite.WriteFileAtomic(InfoPathFor(toPng), new UTF8Encoding(false).GetBytes(JsonSerializer.Serialize(info, Json)));
                }
            }
            catch (Exception) { /* a connection without its picture is still a connection */ }
        }

        private static ConnectionPictureInfo ReadInfo(string pngPath)
        {
            try
            {
                var path = InfoPathFor(pngPath);
                // The sidecar is read with sharing, and a corrupt one reads as no sidecar at all.
                return File.Exists(path) ? JsonSerializer.Deserialize<ConnectionPictureInfo>(SharedWrite.ReadShared(path), Json) : null;
            }
            catch (Exception) { return null; }
        }

        private static void TryDelete(string path) { try { File.Delete(path); } catch (Exception) { } }
    }
}
