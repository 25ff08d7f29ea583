// Recent snapshot prints of a drawing, and the view frames a render reported back, kept so that later requests for
// the same drawing can reuse them instead of printing again.
//
//   * keyed on the drawing identity plus its version: any change to the drawing moves the version, and a print taken
//     before the move describes geometry that no longer exists — so Find() misses;
//   * ink mode is part of the key, so a full-colour print never answers for a black-and-white run.
//
// It also holds the extent rectangles of the views a render just traced. Frame boxes live in drawing coordinates,
// which a document edit rewrites, so they rest on the same version as the print itself; an entry for another version
// is replaced when the next frame is added.
//
// Memory only: nothing to invalidate between sessions because everything describes one open drawing in one session.

using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    public static class SnapshotPrintCache
    {
        // Long enough to outlive the check-then-fix rounds a session spends on one drawing; short enough that an
        // abandoned session's PNGs do not linger. Any edit retires an entry through its version anyway.
        public static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(10);

        /// <summary>
        /// At most this many prints are kept across all drawings. Beyond that the one with the
        /// oldest At goes, whichever drawing it belongs to.
        /// </summary>
        public const int MaxPrints = 4;

        static readonly object Sync = new object();
        static readonly List<Print> Prints = new List<Print>();
        static readonly Dictionary<string, (string Version, DateTime At, Dictionary<int, (DrawingBoxDto Box, string Name)> Frames)> FramesOf
            = new Dictionary<string, (string, DateTime, Dictionary<int, (DrawingBoxDto Box, string Name)>)>(StringComparer.Ordinal);

        // A reusable print exists only when all of its identity matches. Scale is the capacity, not part of the
        // identity: one taken at twice the scale answers a request for the normal one. A print scaled below what
        // this request needs to resolve is passed over; the smallest sufficient one is returned.
        public static Print Find(string drawing, string version, bool blackAndWhite, double minPxPerMm, DateTime? now = null)
        {
            // A supplied now replaces the clock, so expiry can be driven from a fixed time. Stored
            // times are compared as given, so callers must stay in UTC.
            DateTime at = now ?? DateTime.UtcNow;
            lock (Sync)
            {
                // Expired prints are dropped on every lookup, so the list shrinks even when
                // nothing new is added.
                Prints.RemoveAll(p => at - p.At > KeepFor);
                // The 0.05 px/mm slack stops rounding from forcing a reprint: a print at 7.96
                // answers a request for 8.0. Sorting ascending returns the smallest print that
                // qualifies.
                return Prints
                    .Where(p => p.Drawing == drawing && p.Version == version
                             && p.BlackAndWhite == blackAndWhite && p.PxPerMm >= minPxPerMm - 0.05)
                    .OrderBy(p => p.PxPerMm)
                    .FirstOrDefault();
            }
        }

        // A print of the same drawing and ink replaces any one of equal or lower scale; a different version replaces
        // whatever was there — the old one described geometry that has since moved.
        public static void Add(Print print)
        {
            lock (Sync)
            {
                // Only prints of this drawing are touched. Another version removes every ink and
                // scale. With the same version, only the same ink at equal or lower scale goes, so
                // a 12 px/mm print survives when an 8 px/mm one is added.
                Prints.RemoveAll(p => p.Drawing == print.Drawing
                    && (p.Version != print.Version
                        || (p.BlackAndWhite == print.BlackAndWhite && p.PxPerMm <= print.PxPerMm)));
                Prints.Add(print);
                // The new print counts toward the limit. If its At is older than every other
                // entry, it is the one removed.
                while (Prints.Count > MaxPrints)
                {
                    Prints.Remove(Prints.OrderBy(p => p.At).First());
                }
            }
        }

        // The extent rectangle the last render reported for one view, while the drawing is unchanged. Returns null
        // once the version moves (those coordinates belong to a drawing that no longer exists) or the entry ages out.
        public static (DrawingBoxDto Box, string Name)? FindFrame(string drawing, string version, int viewId, DateTime? now = null)
        {
            lock (Sync)
            {
                // Age is measured from when the frame set for this version was started, not from
                // the latest AddFrame. Adding frames does not extend their life.
                if (!FramesOf.TryGetValue(drawing, out var stored) || stored.Version != version
                    || (now ?? DateTime.UtcNow) - stored.At > KeepFor
                    || !stored.Frames.TryGetValue(viewId, out var frame))
                {
                    return null;
                }
                return frame;
            }
        }

        public static void AddFrame(string drawing, string version, int viewId, DrawingBoxDto box, string name, DateTime? now = null)
        {
            DateTime at = now ?? DateTime.UtcNow;
            lock (Sync)
            {
                // An entry for another version, or an expired one, is replaced whole rather than
                // merged, so frames never mix coordinates from two versions.
                if (!FramesOf.TryGetValue(drawing, out var stored) || stored.Version != version || at - stored.At > KeepFor)
                {
                    stored = (version, at, new Dictionary<int, (DrawingBoxDto Box, string Name)>());
                }
                stored.Frames[viewId] = (box, name);
                // The tuple is a value copy, so it must be written back. Otherwise a freshly
                // created frame set would never be stored.
                FramesOf[drawing] = stored;
            }
        }

        public static void Clear()
        {
            // Both stores are cleared under one lock, so no reader sees prints without their
            // frames or the reverse.
            lock (Sync) { Prints.Clear(); FramesOf.Clear(); }
        }

        // A stable identity for a catalogue revision. Storage keys may come through a hash set or a dictionary, whose
        // order the runtime may change between builds, so the identity is rebuilt in a fixed (key, value) ordering.
        public static string VersionOf(IReadOnlyDictionary<string, string> stored)
            => string.Join("\n", stored.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));

        /// <summary>
        /// Png is held by reference; whoever fills it must not reuse the array afterwards.
        /// </summary>
        public sealed record Print(
            string Drawing,
            string Version,
            bool BlackAndWhite,
            double PxPerMm,
            string Paper,
            byte[] Png,
            DateTime At);
    }
}
