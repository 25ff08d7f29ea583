using System;
using System.IO;
using System.Text;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>A client's settings file as it was read: its path and text (null when the file is not there).</summary>
    public sealed class ConfigSnapshot
    {
        public string Path { get; init; } = "";

        public string Text { get; init; }
    }

    /// <summary>A settings file that cannot be read as the JSON it should hold; nothing is written to it.</summary>
    public sealed class JsonConfigException : Exception
    {
        public JsonConfigException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>A settings file that is not written: it is a link, or it changed since it was read.</summary>
    public sealed class ConfigFileRefusedException : IOException
    {
        public ConfigFileRefusedException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads and writes a client's settings file: the first original is kept beside it as a
    /// backup, the new text goes to a temporary file that then replaces the file, and a file that
    /// changed since it was read, or that is a link, is refused.
    /// </summary>
    public static class SafeConfigFile
    {
        public const string BackupSuffix = ".mibetia-backup";

        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        public static ConfigSnapshot Read(string path)
        {
            return new ConfigSnapshot { Path = path, Text = File.Exists(path) ? File.ReadAllText(path) : null };
        }

        public static void ThrowIfLink(string path)
        {
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new ConfigFileRefusedException(path + " is a link to another file; MibeTia does not write through links, so nothing was changed.");
            }
        }

        /// <summary>Writes the text; returns the backup made of the first original, or null when none was made this time.</summary>
        public static string WriteAtomically(ConfigSnapshot snapshot, string text)
        {
            string path = snapshot.Path;
            ThrowIfLink(path);
            string now = File.Exists(path) ? File.ReadAllText(path) : null;
            if (!string.Equals(now, snapshot.Text, StringComparison.Ordinal))
            {
                throw new ConfigFileRefusedException(path + " changed while MibeTia was editing it, so nothing was written. Try again.");
            }

            string backup = null;
            if (snapshot.Text != null && !File.Exists(path + BackupSuffix))
            {
                backup = path + BackupSuffix;
                File.Copy(path, backup);
            }

            string folder = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            string temp = path + ".mibetia-tmp";
            File.WriteAllText(temp, text, Utf8);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            return backup;
        }
    }
}
