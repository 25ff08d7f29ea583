/*
 * Runs one explicitly requested experiment against a Tekla model. It logs the selection and
 * component catalog, then starts custom component creation for a chosen name on a worker thread.
 * It polls the catalog until the call returns and the name appears, or until the wait runs out.
 * Each Tekla read after the call goes through Timed, so a call that blocks inside Tekla cannot
 * hang the probe. ProbeLog mirrors each line to stderr and appends it to a timestamped file at
 * once. Afterwards the original selection is re-read by id, and a found component is exported.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using ModelObjectSelector = Tekla.Structures.Model.UI.ModelObjectSelector;
using TeklaMcpServer.Config;
using Operation = Tekla.Structures.ModelInternal.Operation;

namespace TeklaMcpServer.Services;

/// <summary>
/// Probes what Operation.dotStartCustomComponentCreation does when it is called programmatically: whether the process survives, whether the call
/// blocks waiting for something in Tekla (a wizard, dialog or pick), and whether a component with the given name shows up in the catalog.
/// The call runs on a worker thread; the catalog (ComponentItemEnumerator) is read on its own thread with a 10 s timeout every 5 s until the call
/// returns or the wait runs out. Afterwards the selection is re-read by id, and a created entry, if any, is exported to the probe folder
/// (ComponentItem.Select(name, number) then Export(ref path)).
///
/// Explicit and write-risk: run it on a scratch model. Output goes to stderr and a timestamped file.
/// </summary>
public static class CustomComponentProbe
{
    public const string Flag = "--probe-custom-component";

    /// <summary>How long Tekla gets to react before the probe reports what it did.</summary>
    private const int DefaultWaitSeconds = 120;

    /// <summary>
    /// Pause between polls once the call has returned, because Join no longer waits then.
    /// </summary>
    private const int PollMilliseconds = 2000;
    /// <summary>
    /// How long each poll waits on the worker while the call is still running.
    /// </summary>
    private const int StatusMilliseconds = 5000;
    /// <summary>
    /// Limit for each catalog read and for the fresh selection read after the call.
    /// </summary>
    private const int CatalogTimeoutSeconds = 10;

    public static int Run(TeklaModelService modelService, string argument)
    {
        // Parses "flag=name[,seconds]". For example, "--probe-custom-component=MyConn,60" gives
        // name "MyConn" and 60 s, while a bare flag gives no parameters and an empty name.
        int equals = argument.IndexOf('=');
        string[] parameters = equals < 0 ? [] : argument.Substring(equals + 1).Split(',');
        string name = parameters.Length >= 1 ? parameters[0].Trim() : string.Empty;
        int waitSeconds = DefaultWaitSeconds;
        // && binds tighter than ||, so usage is shown for an empty name, or when a second value is
        // not an integer from 0 to 1800. With only a name, waitSeconds stays 120.
        if (name.Length == 0 || parameters.Length > 1 && (!int.TryParse(parameters[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out waitSeconds)
            || waitSeconds is < 0 or > 1800))
        {
            Console.Error.WriteLine($"Usage: MibeTia.exe {Flag}=<new component name>[,<waitSeconds 0-1800, default {DefaultWaitSeconds}>]\n" +
                "Select the parts (and bolts/welds) that make up the connection, plus the members it joins, in the Tekla model first. Use a scratch model: this may add a custom component to it.");
            // Exit code 2 marks bad arguments; a run returns 0 even when the probe itself failed.
            return 2;
        }

        // The second-resolution timestamp gives each run its own log file.
        var lines = new ProbeLog(ServerPaths.ProbeFile($"custom-component-{DateTime.Now:yyyyMMdd-HHmmss}.txt"));

        try
        {
            Execute(modelService, name, waitSeconds, lines);
        }
        catch (Exception e)
        {
            // The exception text goes to the same log, so the failure is in the file as well as on
            // stderr.
            lines.Add("Custom component probe failed: " + e);
        }

        Console.Error.WriteLine();
        Console.Error.WriteLine("Also written to " + lines.Path);
        return 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void Execute(TeklaModelService modelService, string name, int waitSeconds, ProbeLog lines) => modelService.Execute("probe-custom-component", model =>
    {
        lines.Add($"custom component probe - {DateTime.Now:yyyy-MM-dd HH:mm:ss} - name '{name}', wait up to {waitSeconds} s");

        lines.Add("[step] reading model info");
        lines.Add("model: " + (model.GetInfo()?.ModelName ?? "?") + " at " + (model.GetInfo()?.ModelPath ?? "?"));
        lines.Add(string.Empty);

        lines.Add("[step] reading the selection");
        // Captured before the call; the same objects are re-read by id afterwards to see whether
        // they survived or now sit inside a component.
        var selected = Selection();
        lines.Add($"SELECTION BEFORE ({selected.Count} object(s)):");
        lines.AddRange(selected.Select(o => "  " + Describe(o)));
        if (selected.Count == 0)
        {
            lines.Add("  (nothing selected - Tekla's command normally works on the selection; the call is still made to see what it does)");
        }

        lines.Add("[step] reading the component catalog");
        var before = Catalog(lines, "CATALOG BEFORE");
        // Case-insensitive, matching how the name is searched for in the catalog later.
        var sameName = before.Where(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
        if (sameName.Count > 0)
        {
            lines.Add($"REFUSED: the catalog already has a component named '{name}' ({string.Join("; ", sameName.Select(Format))}). Pick a new name so a newly created one can be recognised. Nothing was called.");
            // Returns before anything is called, since an existing entry with this name would be
            // indistinguishable from a newly created one.
            return 0;
        }

        lines.Add(string.Empty);
        // Logged before the call. Each line is appended to the file at once, so this is the last
        // line if the call ends the process.
        lines.Add($"CALL Operation.dotStartCustomComponentCreation(\"{name}\") ... (if nothing follows this line, the call ended the process)");
        var clock = Stopwatch.StartNew();
        // Written only by the worker. It is non-null once the call has returned or thrown, which
        // switches Join to not waiting.
        string? outcome = null;
        var worker = new Thread(() =>
        {
            try
            {
                bool started = Operation.dotStartCustomComponentCreation(name);
                outcome = $"returned {started} after {clock.ElapsedMilliseconds} ms";
            }
            catch (Exception e)
            {
                outcome = $"THREW after {clock.ElapsedMilliseconds} ms: {e.GetType().FullName}: {e.Message}";
            }
        })
        {
            // A background thread does not keep the process alive if the call never returns.
            IsBackground = true,
            Name = "dotStartCustomComponentCreation",
        };
        worker.Start();

        var catalog = new List<CatalogEntry>();
        CatalogEntry? created = null;
        int catalogAnswered = 0;
        int catalogTimedOut = 0;
        lines.Add($"[step] waiting for the call; checking the catalog every {StatusMilliseconds / 1000} s. If Tekla shows a wizard, dialog or 'select objects' prompt, finish it now and note what it was.");
        var waited = Stopwatch.StartNew();
        while (true)
        {
            // While outcome is null, Join waits up to 5 s. After that it checks without waiting,
            // and the Sleep below paces the loop instead.
            bool returned = worker.Join(outcome == null ? StatusMilliseconds : 0);

            // The catalog is read without logging. A read over 10 s counts as a timeout and keeps
            // the last answered list.
            var read = Timed(() => Catalog(null, null), CatalogTimeoutSeconds);
            if (read.ok)
            {
                catalogAnswered++;
                catalog = read.value!;
                // ??= keeps the first match, so once seen, the component stays counted as created
                // even if a later read times out.
                created ??= catalog.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                catalogTimedOut++;
            }
            lines.Add($"  {waited.Elapsed.TotalSeconds:0} s: call {(returned ? "RETURNED" : "still running")}; catalog " +
                (read.ok ? $"answered ({catalog.Count} items, '{name}' {(created == null ? "not there" : "PRESENT")})" : $"did not answer within {CatalogTimeoutSeconds} s (Tekla busy?)"));

            if (returned)
            {
                if (created != null)
                {
                    break;
                }
                // A call that returned without the name appearing is polled for at most 20 s. For
                // example, waitSeconds 120 with a return at 1 s stops at about 20 s, while
                // waitSeconds 10 stops at about 10 s.
                if (waited.Elapsed.TotalSeconds >= Math.Min(waitSeconds, 20))
                {
                    break; // the call says it did nothing and the catalog has no such entry: no more polling
                }
            }
            // This is the overall cap. With waitSeconds 0 the loop still makes one pass, because
            // this check comes after the first poll.
            if (waited.Elapsed.TotalSeconds >= waitSeconds)
            {
                break;
            }
            if (returned)
            {
                Thread.Sleep(PollMilliseconds);
            }
        }

        lines.Add(string.Empty);
        // A null outcome means the worker had not finished, so the call is reported as blocked.
        lines.Add(outcome == null
            ? $"CALL DID NOT RETURN within {waited.Elapsed.TotalSeconds:0} s: it waits for something in Tekla (a wizard, dialog or pick). The catalog answered {catalogAnswered} time(s) and timed out {catalogTimedOut} time(s) meanwhile."
            : "CALL " + outcome);
        lines.Add(string.Empty);

        lines.Add(created != null
            ? $"CREATED: '{created.Name}' is in the catalog (seen within {waited.Elapsed.TotalSeconds:0} s of the call starting): {Format(created)}"
            : $"NOT CREATED: no component named '{name}' in the catalog after {waited.Elapsed.TotalSeconds:0} s. If a wizard opened, it was not finished in time.");
        if (outcome == null)
        {
            lines.Add("(The call is still blocked; later reads may time out. Close or cancel whatever Tekla shows after the probe ends.)");
        }

        // Compares by Key (number, type and name). UIName is not part of Key, so a changed display
        // name alone is not counted as new.
        var newEntries = catalog.Where(a => !before.Any(b => b.Key == a.Key)).ToList();
        lines.Add("New catalog entries: " + (newEntries.Count == 0 ? "none" : string.Join("; ", newEntries.Select(Format))));
        lines.Add($"Catalog size: {before.Count} before, {catalog.Count} after.");
        lines.Add(string.Empty);

        lines.Add("SELECTED OBJECTS AFTER (re-read by id):");
        // SelectModelObject with each stored identifier fetches the object's current state, and
        // null means the id no longer resolves. The read is capped at 20 s because a still-blocked
        // call may keep Tekla from answering.
        var afterSelection = Timed(() => selected.Select(original =>
        {
            var now = model.SelectModelObject(original.Identifier);
            return "  " + (now == null ? $"id {original.Identifier.ID}: NO LONGER EXISTS" : Describe(now));
        }).ToList(), 20);
        lines.AddRange(afterSelection.ok && afterSelection.value != null ? afterSelection.value : ["  (Tekla did not answer; skipped)"]);

        var selectionAfter = Timed(() => Selection().Select(o => "  " + Describe(o)).ToList(), CatalogTimeoutSeconds);
        lines.Add("SELECTION AFTER:");
        lines.AddRange(selectionAfter.ok && selectionAfter.value != null ? selectionAfter.value : ["  (Tekla did not answer; skipped)"]);

        // If a component was created, export it.
        if (created != null)
        {
            lines.Add(string.Empty);
            var exported = Timed(() =>
            {
                try
                {
                    var item = new ComponentItem();
                    // Looks the entry up by the name and number seen in the catalog. Export is
                    // attempted only when this succeeds.
                    bool selected = item.Select(created.Name, created.Number);
                    string path = ServerPaths.ProbeFile($"custom-component-{Safe(created.Name)}-{DateTime.Now:yyyyMMdd-HHmmss}.uel");
                    // Export takes the path by ref, so the log shows the path as it stands after
                    // the call. The file's existence is checked on disk directly.
                    bool exportedOk = selected && item.Export(ref path);
                    return $"EXPORT: ComponentItem.Select={selected}, Export={exportedOk}, path '{path}', file exists={File.Exists(path)}" +
                        (File.Exists(path) ? $", {new FileInfo(path).Length} bytes" : string.Empty);
                }
                catch (Exception e)
                {
                    return "EXPORT threw: " + e.GetType().Name + ": " + e.Message;
                }
            }, 20);
            lines.Add(exported.ok ? exported.value! : "EXPORT: Tekla did not answer; skipped");
        }
        lines.Add(string.Empty);
        lines.Add("Also check in Tekla: Applications & components > Custom components, and whether the component was inserted where the parts were (select one of the plates: is it now inside a component?).");
        lines.Add("[done]");
        return 0;
    });

    /// <summary>Runs a read on its own thread and returns null (ok false) when it does not answer in <paramref name="seconds"/> or throws.</summary>
    private static (bool ok, T? value) Timed<T>(Func<T?> read, int seconds) where T : class
    {
        T? value = null;
        Exception? error = null;
        var worker = new Thread(() =>
        {
            try
            {
                value = read();
            }
            catch (Exception e)
            {
                error = e;
            }
        })
        { IsBackground = true };
        worker.Start();
        // A timeout or an exception gives (false, null), and on timeout the worker is left running
        // in the background. A read that returns null still counts as ok, so callers also check
        // value.
        return !worker.Join(seconds * 1000) || error != null ? (false, null) : (true, value);
    }

    private sealed record CatalogEntry(string Name, string UIName, int Number, string Type)
    {
        /// <summary>
        /// Number, type and name joined with '|', used to diff the catalog before and after the
        /// call.
        /// </summary>
        public string Key => $"{Number}|{Type}|{Name}";
    }

    /// <summary>Every item of ComponentItemEnumerator; the ones with Number -1 are counted as custom.</summary>
    private static List<CatalogEntry> Catalog(ProbeLog? lines, string? title)
    {
        var entries = new List<CatalogEntry>();
        ComponentItemEnumerator components = new CatalogHandler().GetComponentItems();
        while (components.MoveNext())
        {
            ComponentItem? item = components.Current;
            if (item != null)
            {
                entries.Add(new CatalogEntry(item.Name ?? string.Empty, item.UIName ?? string.Empty, item.Number, item.Type.ToString()));
            }
        }

        // With lines null, as during polling, nothing is logged and only the list is returned.
        if (lines != null)
        {
            var custom = entries.Where(c => c.Number == -1).ToList();
            lines.Add(string.Empty);
            lines.Add($"{title}: {entries.Count} item(s); by type: " + string.Join(", ", entries.GroupBy(c => c.Type).Select(g => $"{g.Key}={g.Count()}")) + $"; number -1 (custom): {custom.Count}");
            // Lists only the first 50 custom entries, while the count covers all of them.
            lines.AddRange(custom.Take(50).Select(c => "  custom: " + Format(c)));
        }

        return entries;
    }

    private static List<ModelObject> Selection()
    {
        var selected = new List<ModelObject>();
        ModelObjectEnumerator objects = new ModelObjectSelector().GetSelectedObjects();
        // Stops at 200 objects. MoveNext runs before the count check, so one extra item is
        // advanced past but not added.
        while (objects.MoveNext() && selected.Count < 200)
        {
            ModelObject? o = objects.Current;
            if (o != null)
            {
                selected.Add(o);
            }
        }
        return selected;
    }

    private static string Describe(ModelObject o)
    {
        string kind = o switch
        {
            Part part => $"{o.GetType().Name} {part.Profile?.ProfileString} {part.Name}",
            BaseComponent component => $"{o.GetType().Name} '{component.Name}' number {component.Number}",
            _ => o.GetType().Name,
        };
        string inside;
        try
        {
            // A failing lookup is written into the description instead of ending the listing.
            BaseComponent? father = o.GetFatherComponent();
            inside = father == null ? "in no component" : $"IN COMPONENT '{father.Name}' number {father.Number} ({father.GetType().Name}, id {father.Identifier.ID})";
        }
        catch (Exception e)
        {
            inside = "GetFatherComponent threw: " + e.Message;
        }
        return $"id {o.Identifier.ID} {kind} - {inside}";
    }

    private static string Format(CatalogEntry c) => $"'{c.Name}' (UI '{c.UIName}') number {c.Number} type {c.Type}";

    /// <summary>
    /// Each character in Path.GetInvalidFileNameChars becomes '_'; for example, "A/B" becomes
    /// "A_B".
    /// </summary>
    private static string Safe(string name) => new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

    private sealed class ProbeLog(string path)
    {
        public string Path { get; } = path;

        public void Add(string line)
        {
            // Writes to the console first, so the line is shown even when the file write fails.
            Console.Error.WriteLine(line);
            try
            {
                // Opens, appends and closes for each line, using UTF-8 without a BOM, so the file
                // holds every line written so far. An IOException is ignored and output continues
                // on stderr only.
                File.AppendAllText(Path, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (IOException)
            {
            }
        }

        public void AddRange(IEnumerable<string> items)
        {
            foreach (string line in items)
            {
                Add(line);
            }
        }
    }
}
