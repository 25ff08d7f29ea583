/*
 * Runs a command-line diagnostic: for each main/secondary part pair named in the argument, it
 * inserts trial fillet welds under different Position and Direction settings and reports what
 * Tekla reads back. Run parses the pairs and maps the outcome to an exit code. Execute does all
 * the work inside one model-service call. ProbePair resolves the parts, prints their boxes and
 * nearest contact, then inserts, inspects and deletes one weld per variant. Output lines are
 * collected in one list and only written to standard error after every pair is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

#nullable disable

namespace TeklaMcpServer.Services
{
    using Weld = Tekla.Structures.Model.Weld;

    /// <summary>
    /// <c>--probe-weld=&lt;mainGuid&gt;,&lt;secondaryGuid&gt;[;…]</c> on a scratch model: build a weld between each
    /// pair with the plain Tekla API under each setting and report what Tekla reads back. Every trial weld is
    /// deleted again. Two questions only real Tekla behaviour can answer:
    /// <list type="number">
    /// <item>Does <c>Weld.Position</c> decide whether the weld lies in the contact plane (<c>InPlane</c>) or on the
    ///   member's side (<c>OnSide</c>), and what do <c>InFront</c>/<c>Behind</c> do?</item>
    /// <item>What does <c>Direction</c> do to the weld placement?</item>
    /// </list>
    /// </summary>
    public static class WeldProbe
    {
        public const string Flag = "--probe-weld";

        /// <summary>Argv dispatch: returns the process exit code (non-zero on failure).</summary>
        public static int Run(TeklaModelService modelService, string argument)
        {
            // Everything after the first '=' is the pair list, e.g. "--probe-weld=a,b;c,d" gives
            // (a,b) and (c,d); an entry without exactly one comma, such as "a,b,c", is silently
            // dropped, and a flag with no '=' yields no pairs.
            var separator = argument.IndexOf('=');
            var pairs = separator < 0
                ? new List<(string Main, string Secondary)>()
                : argument.Substring(separator + 1)
                    .Split([';'], StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => p.Split([',']))
                    .Where(p => p.Length == 2)
                    .Select(p => (p[0].Trim(), p[1].Trim()))
                    .ToList();
            // No usable pair means nothing to probe, so print usage and exit with 2 rather than 1.
            if (pairs.Count == 0)
            {
                Console.Error.WriteLine("Usage: MibeTia.exe " + Flag + "=<mainGuid>,<secondaryGuid>[;<mainGuid>,<secondaryGuid>...]  (use a scratch model)");
                return 2;
            }

            // Lines are printed only after Execute returns, so an exception loses the output of
            // pairs already probed and reports just the exception, with exit code 1.
            try
            {
                var lines = Execute(modelService, pairs);
                foreach (var line in lines)
                {
                    Console.Error.WriteLine(line);
                }

                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Weld probe failed: " + ex);
                return 1;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> Execute(TeklaModelService modelService, List<(string Main, string Secondary)> pairs)
        {
            // All pairs run inside a single modelService.Execute call labelled "probe-weld",
            // wrapped by GlobalPlane.Run, and the collected list is its result.
            return modelService.Execute(
                "probe-weld",
                model => GlobalPlane.Run(model, () =>
                {
                    var lines = new List<string>();
                    foreach (var (mainGuid, secondaryGuid) in pairs)
                    {
                        ProbePair(model, mainGuid, secondaryGuid, lines);
                    }

                    return lines;
                }));
        }

        private static void ProbePair(Model model, string mainGuid, string secondaryGuid, List<string> lines)
        {
            // Each pair starts with a blank line and a banner of two 100-character '=' rows around
            // the GUIDs, so the output of several pairs stays separable.
            lines.Add(string.Empty);
            lines.Add(new string('=', 100));
            lines.Add("main=" + mainGuid + " secondary=" + secondaryGuid);
            lines.Add(new string('=', 100));

            // A GUID that does not resolve to a Part ends this pair only; the description from
            // Resolve is logged and the loop moves on to the next pair.
            if (!(ModelEditOperations.Resolve(model, mainGuid, out var mainDescription) is Part main))
            {
                lines.Add("main part not found or not a part: " + mainDescription);
                return;
            }

            if (!(ModelEditOperations.Resolve(model, secondaryGuid, out var secondaryDescription) is Part secondary))
            {
                lines.Add("secondary part not found or not a part: " + secondaryDescription);
                return;
            }

            var mainBox = SolidProbe.BoxOf(main);
            var secondaryBox = SolidProbe.BoxOf(secondary);
            lines.Add($"main:      {main.GetType().Name} {main.Profile.ProfileString} box {mainBox}");
            lines.Add($"secondary: {secondary.GetType().Name} {secondary.Profile.ProfileString} box {secondaryBox}");

            // BoxOf can yield no box, and the contact search needs the secondary part's box, so it
            // is skipped in that case.
            if (secondaryBox is { } receivingBox)
            {
                // A failing GetSolid is swallowed, leaving mainSolid null; it is still passed to
                // NearestContact.
                Solid mainSolid = null;
                try
                {
                    mainSolid = main.GetSolid();
                }
                catch
                {
                }

                var nearest = SolidProbe.NearestContact(receivingBox, mainSolid, 1000.0);
                lines.Add(nearest is { } hit
                    ? FormattableString.Invariant($"contact: nearest main surface {hit.Distance:0.#} mm from the secondary part's {hit.Side} side")
                    : "contact: no main surface within 1000 mm of any side of the secondary part");
            }

            // Variants: nothing set, each Position value, each probe direction.
            var variants = new List<(string Label, Action<Weld> Apply)>()
            {
                ("default (nothing set)", _ => { }),
            };
            // One variant per WeldPositionEnum value; each lambda captures its own loop variable,
            // so each variant sets its own position.
            foreach (var position in (Weld.WeldPositionEnum[])Enum.GetValues(typeof(Weld.WeldPositionEnum)))
            {
                variants.Add(($"Position={position}", w => w.Position = position));
            }

            // The total variant count is one default plus the enum values plus the entries of
            // SolidProbe.Directions.
            foreach (var (label, direction) in SolidProbe.Directions)
            {
                variants.Add(($"Direction={label}", w =>
                    w.Direction = new Vector(direction.X, direction.Y, direction.Z)));
            }

            foreach (var (label, apply) in variants)
            {
                // Type and size are fixed for every trial, so the only difference between variants
                // is the setting apply adds.
                var weld = new Weld
                {
                    MainObject = main,
                    SecondaryObject = secondary,
                    TypeAbove = BaseWeld.WeldTypeEnum.WELD_TYPE_FILLET,
                    SizeAbove = 6.0,
                };

                try
                {
                    apply(weld);
                    // A failed insert is logged and skipped, but the finally block below still
                    // attempts Delete.
                    if (!weld.Insert())
                    {
                        lines.Add($"{label,-28} Insert returned false");
                        continue;
                    }

                    // Select re-reads the weld from the model, so the printed Position and
                    // Direction are what Tekla stored, not what was assigned.
                    weld.Select();
                    // SafeSolid returns null on failure, which is reported as "<no geometry>"
                    // instead of aborting the variant.
                    var bounds = SolidProbe.BoxOf(SafeSolid(weld));
                    lines.Add($"{label,-28} read back Position={weld.Position} Direction={Format(weld.Direction)}  box {(bounds == null ? "<no geometry>" : bounds.ToString())}");

                    // GetWeldGeometries gets its own try so its failure is noted while the
                    // read-back line above stays in the output.
                    ArrayList geometries = null;
                    try
                    {
                        geometries = weld.GetWeldGeometries();
                    }
                    catch (Exception ex)
                    {
                        lines.Add("    GetWeldGeometries threw: " + ex.Message);
                    }

                    if (geometries != null)
                    {
                        lines.Add($"    weld geometries: {geometries.Count}");
                        // Only the first four geometries are described, to keep each variant's
                        // output short.
                        foreach (var geometry in geometries.Cast<object>().Take(4))
                        {
                            lines.Add("    - " + Describe(geometry));
                        }
                    }
                }
                catch (Exception ex)
                {
                    lines.Add($"{label,-28} threw: {ex.Message}");
                }
                finally
                {
                    // Delete runs for every variant, whether insert succeeded or threw, and its
                    // own failure is ignored so the remaining variants still run.
                    try
                    {
                        weld.Delete();
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static Solid SafeSolid(BaseWeld weld)
        {
            try
            {
                return weld.GetSolid();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A null vector prints as "null"; components use invariant culture with up to three
        /// decimals.
        /// </summary>
        private static string Format(Vector v) => v == null ? "null" : FormattableString.Invariant($"({v.X:0.###}, {v.Y:0.###}, {v.Z:0.###})");

        /// <summary>
        /// Reflection is used because the geometry objects are untyped ArrayList entries: the type
        /// name, then up to 12 non-indexed public properties, with a throwing getter shown as its
        /// exception type name in angle brackets.
        /// </summary>
        private static string Describe(object value)
        {
            var parts = new List<string>() { value.GetType().FullName ?? value.GetType().Name };
            foreach (var property in value.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0).Take(12))
            {
                object v;
                try
                {
                    v = property.GetValue(value);
                }
                catch (Exception ex)
                {
                    v = "<" + ex.GetType().Name + ">";
                }

                parts.Add($"{property.Name}={Short(v)}");
            }

            return string.Join("  ", parts);
        }

        private static string Short(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                // Strings are matched before IEnumerable so they print whole instead of as
                // separate characters.
                case string s:
                    return s;
                case System.Collections.IEnumerable enumerable:
                    // At most eight items are shown; " ..." is appended whenever eight were taken,
                    // which also happens when the collection has exactly eight.
                    var items = enumerable.Cast<object>().Take(8).Select(i => i?.ToString() ?? "null").ToList();
                    return "[" + string.Join(" ", items) + (items.Count == 8 ? " ..." : string.Empty) + "]";
                default:
                    return value.ToString() ?? string.Empty;
            }
        }
    }
}
