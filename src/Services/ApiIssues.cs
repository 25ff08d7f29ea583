using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Result-side reporting: turns the reflection exceptions hit while reading API metadata into
    /// readable notes instead of letting them kill the request.
    /// </summary>
    /// <remarks>
    /// Failures are remembered per request and thread: each assembly that cannot be resolved is
    /// noted once, and at most <see cref="MaxOtherNotes"/> other failures are kept. The data a
    /// failure spoiled is replaced by a marker (see <see cref="Unresolved"/>), and
    /// <see cref="Notes"/> gives the lines that explain those markers.
    ///
    /// Additionally, <see cref="Quiet"/> lets a metadata read be tolerated outright: failures
    /// during it are neither recorded nor reported.
    /// </remarks>
    internal static class ApiIssues
    {
        /// <summary>Most free-text notes a single request will carry; deduplicated assembly gaps do not count.</summary>
        private const int MaxOtherNotes = 5;

        /// <summary>Assemblies a type's metadata mentions but the explorer cannot load. Sorted so a request's output is stable.</summary>
        [ThreadStatic] private static SortedSet<string> _missing;

        /// <summary>Other metadata failures (dynamic, generic, obfuscated types and so on) for this request.</summary>
        [ThreadStatic] private static List<string> _other;

        /// <summary>True while a guarded read is running: failures are tolerated and not reported.</summary>
        [ThreadStatic] private static bool _quiet;

        /// <summary>Opens a fresh request scope, so nothing carries over from an earlier request.</summary>
        public static void Begin()
        {
            // Assembly names compare case-insensitively, so "Foo" and "foo" collapse into one
            // note.
            _missing = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            _other = new List<string>();
        }

        /// <summary>Closes the scope and drops what it recorded.</summary>
        public static void End()
        {
            // Null fields turn Record into a no-op and make Notes return an empty list until the
            // next Begin.
            _missing = null;
            _other = null;
        }

        /// <summary>The assembly name a failure is reading its way around, or null when it is not an assembly-load failure.</summary>
        public static string MissingAssembly(Exception ex)
        {
            // The assembly name may sit on any inner exception, so the whole chain is walked and
            // the first name found wins.
            for (var cursor = ex; cursor != null; cursor = cursor.InnerException)
            {
                var name = (cursor is FileNotFoundException missingFile) ? missingFile.FileName
                         : (cursor is FileLoadException cannotLoad) ? cannotLoad.FileName
                         : (cursor is BadImageFormatException badImage) ? badImage.FileName
                         : null;
                if (string.IsNullOrWhiteSpace(name) && !(cursor is TypeLoadException))
                {
                    // Fallback when FileName is empty: takes the text after "assembly '" up to the
                    // next quote or comma from the message.
                    var match = Regex.Match(cursor.Message ?? string.Empty, @"assembly\s+'([^',']+)");
                    name = match.Success ? match.Groups[1].Value : null;
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // FileNotFoundException.FileName carries ", Version=..., PublicKeyToken=..." when
                    // it came through the assembly resolver; the report wants the bare name.
                    var comma = name.IndexOf(',');
                    return (comma > 0 ? name.Substring(0, comma) : name).Trim().Trim('\'');
                }
            }
            return null;
        }

        /// <summary>
        /// One clause for fixed wording, for paths that answer "cannot do that" without a result
        /// line of their own. <paramref name="ex"/> is expected to be a reflection failure.
        /// </summary>
        public static string Describe(Exception ex)
        {
            var assembly = MissingAssembly(ex);
            return assembly == null
                ? $"{ex.GetType().Name}: {ApiExplorer.Truncate(ex.Message, 160)}"
                : "it needs the assembly '" + assembly + "', which cannot be resolved";
        }

        /// <summary>Runs a metadata read in quiet mode: failures are tolerated and not reported.</summary>
        public static T Quiet<T>(Func<T> work)
        {
            // The earlier flag is restored rather than cleared, so nested Quiet calls leave the
            // outer one quiet.
            var was = _quiet;
            _quiet = true;
            try { return work(); }
            finally { _quiet = was; }
        }

        /// <summary>Remembers a tolerated failure for this request's notes (no-op outside a request scope or in quiet mode).</summary>
        public static void Record(Exception ex)
        {
            if (_quiet)
            {
                return;
            }
            // Assembly gaps are deduplicated by the set and never count toward MaxOtherNotes.
            var assembly = MissingAssembly(ex);
            if (assembly != null)
            {
                _missing?.Add(assembly);
                return;
            }

            var other = _other;
            // Once five notes are kept, later distinct failures are dropped silently.
            if (other == null || other.Count >= MaxOtherNotes)
            {
                return;
            }
            var text = ex.GetType().Name + ": " + ApiExplorer.Truncate(ex.Message, 160);
            // Identical type-and-message text is kept once, so one failure repeated across many
            // members yields a single note.
            if (!other.Contains(text))
            {
                other.Add(text);
            }
        }

        /// <summary>Records a tolerated failure and returns the marker that stands in for the data it spoiled.</summary>
        public static string Unresolved(Exception ex)
        {
            Record(ex);
            // Record is skipped in quiet mode, but the marker is still returned.
            return "?unresolved: " + (MissingAssembly(ex) ?? ex.GetType().Name);
        }

        /// <summary>
        /// The notes the current request produced, each fit to be its own line in the output text:
        /// the assemblies it could not resolve (sorted, one line per assembly) and at most
        /// <see cref="MaxOtherNotes"/> free-text notes about tolerated failures.
        /// </summary>
        public static List<string> Notes()
        {
            var notes = new List<string>();
            foreach (var assembly in _missing ?? (IEnumerable<string>)Array.Empty<string>())
            {
                notes.Add("Assembly '" + assembly + "' is not among the files the explorer can resolve, so a type or member that mentions it shows '?unresolved: " + assembly
                        + "' (a type whose base class lives there shows kind class). Everything else is unaffected.");
            }
            foreach (var text in _other ?? (IEnumerable<string>)Array.Empty<string>())
            {
                notes.Add("A metadata read failed and that item was shown in reduced form (" + text + ").");
            }
            return notes;
        }
    }
}
