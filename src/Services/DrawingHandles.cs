using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Model-bound drawing handles: '&lt;modelKey&gt;:&lt;drawingId&gt;'. The prefix binds a handle to the model it was
    /// found in, and the id is the id of the drawing within that model.
    /// </summary>
    internal static class DrawingHandles
    {
        /// <summary>
        /// Length of the model key: 12 hex characters of SHA-256 over the model folder. Deterministic (the same model
        /// yields the same key in every session), and 48 bits is far more than one project needs.
        /// </summary>
        public const int ModelKeyLength = 12;

        /// <summary>
        /// Hashes the model folder, so two different models do not recognise each other's ids. The drawing id is only
        /// unique within one model. The path is normalised before hashing (full path, trailing separator removed,
        /// upper-cased), so the key does not depend on how the path happens to be spelled.
        /// </summary>
        public static string ComputeModelKey(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath))
            {
                throw new InvalidOperationException("No model is open in Tekla Structures (the model path is empty).");
            }

            string normalised;
            try
            {
                // GetFullPath resolves relative parts, so two spellings of one folder give one
                // key.
                normalised = Path.GetFullPath(modelPath.Trim());
            }
            catch (Exception)
            {
                // Not a path Path.GetFullPath accepts; hash the text as given, so the key is still deterministic.
                normalised = modelPath.Trim();
            }
            // Trailing separators are removed and the text upper-cased, so "C:\m\" and "c:\M" hash
            // the same.
            normalised = normalised.TrimEnd('\\', '/').ToUpperInvariant();

            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalised));
                var builder = new StringBuilder(ModelKeyLength);
                // Each byte gives two hex chars; six bytes cover the 12.
                for (int i = 0; builder.Length < ModelKeyLength; i++)
                {
                    builder.Append(hash[i].ToString("x2"));
                }
                return builder.ToString(0, ModelKeyLength);
            }
        }

        public static string Format(string modelKey, int drawingId)
            => modelKey + ":" + drawingId.ToString(CultureInfo.InvariantCulture);

        /// <summary>Parses a drawing handle, or throws ArgumentException naming the bad input.</summary>
        public static ParsedDrawingHandle Parse(string handle)
        {
            string text = handle?.Trim() ?? string.Empty;
            int colon = text.IndexOf(':');
            // Only the first colon is used, and it must come exactly after 12 characters; anything
            // after it must be the id.
            if (colon == ModelKeyLength
                && IsLowerHex(text.Substring(0, colon))
                && int.TryParse(text.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int id)
                && id > 0)
            {
                // The stored handle is the trimmed text; the exception below shows the input as
                // given.
                return new ParsedDrawingHandle(text, text.Substring(0, colon), id);
            }
            throw new ArgumentException(
                "'" + handle + "' is not a valid drawing handle (expected '<modelKey>:<id>'). Use a drawingHandle returned by obdedor_find_drawings or a create-drawing tool.");
        }

        public static IReadOnlyList<ParsedDrawingHandle> ParseList(IReadOnlyList<string> handles, int maxCount)
        {
            if (handles == null || handles.Count == 0)
            {
                throw new ArgumentException("At least one drawing handle must be provided in drawingHandles.");
            }
            if (handles.Count > maxCount)
            {
                throw new ArgumentException(string.Format("Too many drawing handles: {0} given, {1} allowed per call.", handles.Count, maxCount));
            }

            // Handles are deduplicated on the parsed key and id, so two spellings of one handle
            // (such as one with extra spaces) count as one drawing.
            var seen = new HashSet<(string ModelKey, int DrawingId)>();
            var result = new List<ParsedDrawingHandle>(handles.Count);
            foreach (string handle in handles)
            {
                // Any invalid handle throws, so the whole list is rejected and no partial result
                // is returned.
                ParsedDrawingHandle parsed = Parse(handle);
                if (seen.Add((parsed.ModelKey, parsed.DrawingId))) // dedup per-handle, keep first occurrence
                {
                    result.Add(parsed);
                }
            }
            return result;
        }

        /// <summary>
        /// Ordinal lowercase hex check: only '0'-'9' and 'a'-'f' pass.
        /// </summary>
        private static bool IsLowerHex(string value)
        {
            foreach (char c in value)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            }
            // An empty string has no bad characters, so it is rejected here by length.
            return value.Length > 0;
        }
    }

    /// <summary>A drawing handle split into its parts, for model-key lookup.</summary>
    internal readonly record struct ParsedDrawingHandle(string Handle, string ModelKey, int DrawingId);
}
