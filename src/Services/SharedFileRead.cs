using System.IO;
using System.Windows.Forms;
using System;
using System.CodeDom.Compiler;
using System.Security.Cryptography;
using System.Text;

namespace TeklaMcpServer.Services
{
    /// <summary>Reads a whole file through a read-sharing stream.</summary>
    internal static class SharedFileRead
    {
        /// <summary>Reads every byte of a file (the same as File.ReadAllBytes except the stream allows other readers and writers, so a program that keeps the file open does not block the read).</summary>
        public static byte[] ReadAllBytes(string path)
        {
            try
            {
                using (var stream = OpenRead(path))
                {
                    // checked makes a file over int.MaxValue bytes throw rather than allocate a
                    // wrapped size.
                    var bytes = new byte[checked((int)stream.Length)];
                    var read = 0;
                    while (read < bytes.Length)
                    {
                        var n = stream.Read(bytes, read, bytes.Length - read);
                        // A zero read means the file ended early, for example because another
                        // writer shortened it while it was open.
                        if (n <= 0) break;
                        read += n;
                    }
                    // Trimmed so callers never see trailing zero bytes that were never read.
                    if (read < bytes.Length) Array.Resize(ref bytes, read);
                    return bytes;
                }
            }
            catch (IOException ex) when (IsSharingViolation(ex))
            {
                throw new ArgumentException(LockedMessage(path));
            }
        }

        /// <summary>Reads a file line by line through a read-sharing stream (the same as File.ReadLines except the stream allows other readers and writers, like ReadAllBytes above).</summary>
        public static System.Collections.Generic.IEnumerable<string> ReadLines(string path)
        {
            System.IO.StreamReader reader;
            try
            {
                // The UTF-8 encoding without a BOM is only the default; the true flag lets a byte
                // order mark pick the encoding instead.
                reader = new System.IO.StreamReader(OpenRead(path), new System.Text.UTF8Encoding(false), true);
            }
            catch (System.IO.IOException ex) when (IsSharingViolation(ex))
            {
                throw new ArgumentException(LockedMessage(path));
            }
            // An iterator runs lazily, so opening happens on the first MoveNext and the reader is
            // disposed when enumeration ends or is abandoned.
            using (reader)
            {
                string line;
                while ((line = reader.ReadLine()) != null) yield return line;
            }
        }

        /// <summary>Opens a file for reading while other programs keep it open for reading and writing, and can delete it.</summary>
        public static FileStream OpenRead(string path)
        {
            // Sharing ReadWrite and Delete lets the read succeed while another program holds the
            // file open for writing.
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>True when the IOException means another program has the file locked without sharing it (and is not about a missing file or folder).</summary>
        public static bool IsSharingViolation(IOException ex)
        {
            // FileNotFoundException and DirectoryNotFoundException are IOExceptions,
            // but they are not about locked files.
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException) return false;
            // The low 16 bits of the HResult carry the Win32 error code, so 32 and 33 are compared
            // there.
            var code = ex.HResult & 0xFFFF;
            return code == 32 || code == 33; // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
        }

        /// <summary>The one sentence that says a file is locked and what to do about it.</summary>
        public static string LockedMessage(string path) => "The file '" + path + "' is open in another program that locks it. Save it and close it there, or pass a copy of the file.";
    }
}
