/*
 * Plain data about a library component: its kind (default "connection"), an optional detail
 * placement, its inputs, and a reference instance's children, id and status.
 * LibraryDetailPlacement turns its offsets into a phrase.
 */
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    public sealed class LibraryComponentInfo
    {
        public string Kind { get; set; } = "connection";
        public LibraryDetailPlacement Detail { get; set; }
        public List<LibraryComponentInput> Inputs { get; set; }
        public ComponentChildrenSignature ReferenceChildren { get; set; }
        public int? ReferenceId { get; set; }
        public string ReferenceStatus { get; set; }
    }

    public sealed class LibraryDetailPlacement
    {
        public double Along { get; set; }
        public double Up { get; set; }
        public double Side { get; set; }
        public string DetailType { get; set; }
        public string End { get; set; } = "start";

        public string Describe()
        {
            // Only "bottom" and "top" get " end" added; "start" or any other value is said as it
            // stands.
            var where = End == "bottom" || End == "top" ? End + " end" : End;
            // Offsets under half a millimetre count as zero: Along 0.3 with End "top" gives "at
            // the top end", Along 120 gives "120 mm from the start".
            var place = Math.Abs(Along) < 0.5
                ? "at the " + where
                : string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.#} mm from the {1}", Along, where);
            // Either offset reaching 0.5 mm adds the note, which then prints both, even a zero
            // one.
            if (Math.Abs(Up) < 0.5 && Math.Abs(Side) < 0.5) return place;
            return place + string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                " (off the axis: up {0:0.#}, side {1:0.#} mm)",
                Up, Side);
        }
    }

    public sealed class LibraryComponentInput
    {
        public string Kind { get; set; } = "object";
        public string ObjectType { get; set; }
        public string Profile { get; set; }
    }
}
