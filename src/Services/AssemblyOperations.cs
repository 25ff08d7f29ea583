/*
 * Reads and edits Tekla model assemblies. Every public method first resolves guids through
 * ModelEditOperations.Resolve and turns bad input into ModelEditValidationException. GetAssembly
 * and ReadMainPartFacts only read. AddToAssembly and SetMainPart pick a target from the main
 * part's assembly and run the macro guard unless on a dry run. They apply each change with
 * Assembly.Add or SetMainPart followed by Modify, then pass a changed flag to CommitIfRequested.
 * Both edit methods end by describing the assembly tree through the recursive Describe and
 * building the user message with EditMessages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures.Model;
using Tekla.Structures.Model.Operations;

namespace TeklaMcpServer.Services;

/// <summary>
/// Assemblies and their parts. It reads an assembly: the main part, the secondaries and the
/// sub-assemblies. It adds parts to an existing assembly (<see cref="AddToAssembly"/>), either
/// as secondaries or as whole sub-assemblies. It makes another member the main part
/// (<see cref="SetMainPart"/>). Changes are skipped on a dry run, read back, logged and
/// committed only when asked.
/// </summary>
public static class AssemblyOperations
{
    /// <summary>Per-call limit on the number of parts to add.</summary>
    public const int MaxParts = 100;

    /// <summary>
    /// Accepts either an assembly guid or a part guid; for a part, the assembly that part belongs
    /// to is the one described.
    /// </summary>
    public static AssemblyDto GetAssembly(Model model, string guid)
    {
        var subject = ModelEditOperations.Resolve(model, guid, out var reason);
        Assembly assembly;
        if (subject is Assembly ownAssembly)
        {
            assembly = ownAssembly;
        }
        else if (subject is Part subjectPart)
        {
            assembly = subjectPart.GetAssembly()
                ?? throw new ModelEditValidationException($"Part {guid} has no assembly.");
        }
        else
        {
            // A null subject means the guid did not resolve, and the reason Resolve gave becomes
            // the message; any other resolved type is refused by name.
            if (subject is null)
            {
                throw new ModelEditValidationException(reason!);
            }
            throw new ModelEditValidationException(
                $"Object {guid} is a {subject.GetType().Name}; give a part or an assembly.");
        }
        // Depth starts at 0; Describe counts it up per sub-assembly level and stops expanding at
        // 5.
        return Describe(assembly, 0);
    }

    /// <summary>
    /// Adds each listed part to the assembly of mainPartGuid, one at a time, and returns a row per
    /// guid plus a summary and the assembly as read after the edits.
    /// </summary>
    public static AddToAssemblyResultDto AddToAssembly(
        Model model, string mainPartGuid, List<string> partGuids, bool asSubAssemblies,
        bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        var mainObj = ModelEditOperations.Resolve(model, mainPartGuid, out var mainReason);
        if (mainObj is not Part main)
        {
            throw new ModelEditValidationException(mainObj is null
                ? $"mainPart: {mainReason}"
                : $"mainPart is {ModelEditOperations.NotAPart(mainObj)}.");
        }
        // The target is never given directly: it is whatever assembly the main part reports, so a
        // main part without one is refused before any guid is processed.
        var assembly = main.GetAssembly()
            ?? throw new ModelEditValidationException($"mainPart {mainPartGuid} has no assembly.");

        // Collects the guids to process, with MaxParts passed as the cap.
        var guids = ModelEditOperations.ResolveGuidsOrSelection(
            model, partGuids, MaxParts, "add to the assembly", "parts");

        // The macro guard is skipped on a dry run because no model change is made.
        if (!dryRun)
        {
            MacroGuard.ThrowIfMacroRunning();
        }

        var results = new List<AssemblyChangeDto>();
        // count tallies guids that ended well (added, already in, or would be added on a dry run);
        // added and alreadyIn split that tally for the message; changed becomes true only after a
        // real Add and Modify succeed and decides whether a commit can follow.
        int count = 0, added = 0, alreadyIn = 0;
        bool changed = false;
        foreach (var guid in guids)
        {
            var obj = ModelEditOperations.Resolve(model, guid, out var reason);
            // An unresolvable or non-part guid becomes a failed row and the loop moves on, so one
            // bad guid does not stop the rest.
            if (obj is not Part part)
            {
                results.Add(new AssemblyChangeDto(
                    guid, false, obj is null ? reason : $"Object is {ModelEditOperations.NotAPart(obj)}."));
                continue;
            }
            // The main part passed again in the list is counted as already in, not as an error.
            if (part.Identifier.ID == main.Identifier.ID)
            {
                count++;
                alreadyIn++;
                results.Add(new AssemblyChangeDto(
                    guid, true, "Skipped: this is the main part itself (already in the assembly); nothing to do."));
                continue;
            }
            var currentAssembly = part.GetAssembly();
            // Membership is judged by Identifier.ID of the part's current assembly; a match is a
            // successful no-op.
            if (currentAssembly is not null && currentAssembly.Identifier.ID == assembly.Identifier.ID)
            {
                count++;
                alreadyIn++;
                results.Add(new AssemblyChangeDto(guid, true, "Already in this assembly; nothing to do."));
                continue;
            }
            // If the part is the main part of its own assembly, moving it alone would strand that
            // assembly's members. becomeSubs counts the secondaries plus the sub-assemblies that
            // would come along. Example: a main part with 2 secondaries and 1 sub-assembly gives
            // becomeSubs 3, which is refused unless asSubAssemblies is true.
            var partMain = currentAssembly?.GetMainPart() as Part;
            bool isItsAssemblyMain = partMain is not null && partMain.Identifier.ID == part.Identifier.ID;
            int becomeSubs = isItsAssemblyMain
                ? (currentAssembly!.GetSecondaries()?.Count ?? 0) + (currentAssembly.GetSubAssemblies()?.Count ?? 0)
                : 0;
            if (becomeSubs > 0 && !asSubAssemblies)
            {
                results.Add(new AssemblyChangeDto(
                    guid, false,
                    $"This part is the main part of its own assembly with {becomeSubs} other member(s). " +
                    "Pass asSubAssemblies=true to add that whole assembly as a sub-assembly."));
                continue;
            }
            // Only a part heading its own assembly, with asSubAssemblies set, moves its whole
            // assembly. A lone main part (becomeSubs 0) without the flag is added as a plain
            // secondary.
            bool subMove = asSubAssemblies && isItsAssemblyMain;
            // The note is set only when the part is a secondary elsewhere, telling the caller that
            // just this part leaves that other assembly.
            string note = !isItsAssemblyMain && partMain is not null
                ? " It is currently a secondary of the assembly whose main part is " + Describe(partMain) +
                  "; only this part moves, not that assembly."
                : string.Empty;
            // A dry run counts the guid as added so the summary matches what a real run would do,
            // and makes no Tekla call.
            if (dryRun)
            {
                count++;
                added++;
                results.Add(new AssemblyChangeDto(
                    guid, true,
                    (subMove
                        ? "DRY RUN: its assembly would be added as a sub-assembly."
                        : "DRY RUN: would be added as a secondary part.") + note));
                continue;
            }
            bool failed = false;
            try
            {
                // Add alone does not persist the edit; Modify must also return true.
                // currentAssembly is non-null on the sub-assembly path because isItsAssemblyMain
                // needs a main part read from it.
                bool ok = subMove ? assembly.Add(currentAssembly!) : assembly.Add(part);
                if (ok && assembly.Modify())
                {
                    count++;
                    added++;
                    changed = true;
                    logger.LogInformation(
                        "MUTATION add part={Part} to assembly={Assembly} (main={Main}) sub={Sub}.",
                        guid, assembly.Identifier.GUID, mainPartGuid, subMove);
                    results.Add(new AssemblyChangeDto(
                        guid, true, (subMove ? "Added as a sub-assembly." : "Added as a secondary part.") + note));
                    continue;
                }
                // failed covers both the false return and the exception path, so the refetch below
                // runs once for either.
                failed = true;
                results.Add(new AssemblyChangeDto(
                    guid, false, "Tekla refused the change (Assembly.Add or Modify returned false)."));
            }
            catch (Exception ex)
            {
                failed = true;
                logger.LogWarning(ex, "add part={Part} to assembly threw.", guid);
                results.Add(new AssemblyChangeDto(guid, false, "Threw: " + ex.Message));
            }
            if (failed)
            {
                // After a refused or failed change the assembly object is not known-good:
                // re-read it from the model before the next add.
                assembly = Refetch(main, assembly, logger);
            }
        }

        // Receives dryRun, commit and changed, and reports a skipped commit through commitSkipped.
        // Its nullable result goes straight into Summarize.
        bool? committed = ModelEditOperations.CommitIfRequested(
            model, dryRun, commit, changed, commitMessage, "add_to_assembly", logger, out var commitSkipped);
        // Selection: highlight the resulting assembly.
        assembly.Select();

        // The tree is described after the commit, from the possibly refetched assembly, so it
        // shows the model as left by this call.
        var result = new AddToAssemblyResultDto(
            ModelEditValidation.Summarize(guids.Count, count, dryRun, commit, committed, changed,
                commitSkipped),
            results,
            Describe(assembly, 0));
        // A nameless main part falls back to its type name. The Replace collapses the double space
        // left by a null profile: "Beam  (ID 12)" becomes "Beam (ID 12)".
        string mainName = string.IsNullOrWhiteSpace(main.Name) ? main.GetType().Name : main.Name;
        string mainDesc = $"{mainName} {main.Profile?.ProfileString} (ID {main.Identifier.ID})".Replace("  ", " ");
        // Message is filled in a second step because it is built from the finished result record.
        return result with { Message = EditMessages.Assembly(result, added, alreadyIn, mainDesc) };
    }

    /// <summary>
    /// Makes another member of an assembly its main part. The new main part is picked from the
    /// given guids (or the selection) and must already be in the assembly of mainPart. dryRun
    /// reports without calling SetMainPart; after a real change the main part is read back.
    /// The commit is made only when asked. Throws ModelEditValidationException on invalid input.
    /// </summary>
    public static AddToAssemblyResultDto SetMainPart(
        Model model, string mainPartGuid, List<string> partGuids,
        bool dryRun, bool commit, string? commitMessage, ILogger logger)
    {
        var mainObj = ModelEditOperations.Resolve(model, mainPartGuid, out var mainReason);
        if (mainObj is not Part main)
        {
            throw new ModelEditValidationException(mainObj is null
                ? $"mainPart: {mainReason}"
                : $"mainPart is {ModelEditOperations.NotAPart(mainObj)}.");
        }
        var assembly = main.GetAssembly()
            ?? throw new ModelEditValidationException($"mainPart {mainPartGuid} has no assembly.");

        var guids = ModelEditOperations.ResolveGuidsOrSelection(
            model, partGuids, MaxParts, "make the main part", "parts");
        // ids holds each guid's Identifier.ID in the same order as guids, with null for a guid
        // that does not resolve. PickNewMain chooses from these and the current main's ID, or
        // gives pickError.
        var ids = guids.Select(g => ModelEditOperations.Resolve(model, g, out _)?.Identifier.ID).ToList();
        var newMain = AssemblyMainPart.PickNewMain(guids, ids, main.Identifier.ID, out var pickError)
            ?? throw new ModelEditValidationException(pickError!);
        // The chosen guid is resolved again to get the Part itself and to refuse a non-part.
        var newMainObj = ModelEditOperations.Resolve(model, newMain, out var newMainReason);
        if (newMainObj is not Part newMainPart)
        {
            throw new ModelEditValidationException(newMainObj is null
                ? $"parts: {newMainReason}"
                : $"The part to make the main part is {ModelEditOperations.NotAPart(newMainObj)}.");
        }
        var curMainPart = assembly.GetMainPart() as Part;
        var assemblyOfNew = newMainPart.GetAssembly();
        // The new main part must sit directly in the same assembly by ID. A part in a sub-assembly
        // or in another assembly is refused here, before anything changes.
        if (assemblyOfNew is null || assemblyOfNew.Identifier.ID != assembly.Identifier.ID)
        {
            throw new ModelEditValidationException(
                NotInAssembly(newMainPart, assemblyOfNew, assembly, curMainPart));
        }
        // Both briefs are taken before the edit, so the result can show the main part before and
        // after the change.
        var newMainBrief = Brief(newMainPart);
        var beforeBrief = curMainPart is null ? null : Brief(curMainPart);

        if (!dryRun)
        {
            MacroGuard.ThrowIfMacroRunning();
        }

        var results = new List<AssemblyChangeDto>();
        bool changed = false;
        int count = 0;
        // mcpNewMain ends as the brief of the main part read back after this call; on a dry run it
        // is null because nothing is read back.
        var mcpNewMain = beforeBrief;
        // retarget is true when the read-back matches the requested part, false when another part
        // reads back, and null when no part could be read.
        bool? retarget = null;
        var newGuidS = newMainPart.Identifier.GUID.ToString();
        bool? committed;
        // Asking for the current main part succeeds with retarget true, makes no Tekla call and
        // leaves changed false, so nothing is committed for it.
        if (curMainPart is not null && curMainPart.Identifier.ID == newMainPart.Identifier.ID)
        {
            count++;
            retarget = true;
            results.Add(new AssemblyChangeDto(
                newGuidS, true, "Already the main part of this assembly; nothing to do."));
        }
        else if (dryRun)
        {
            count++;
            mcpNewMain = null;
            results.Add(new AssemblyChangeDto(
                newGuidS, true,
                "DRY RUN: would become the main part. The assembly mark may change at the next " +
                "numbering (not run here), and the assembly's drawing should be updated after it."));
        }
        else
        {
            try
            {
                if (assembly.SetMainPart(newMainPart) && assembly.Modify())
                {
                    changed = true;
                    // The read-back goes through the new main part's assembly rather than the held
                    // object, so the answer comes from the model.
                    var now = newMainPart.GetAssembly()?.GetMainPart() as Part;
                    mcpNewMain = now is null ? null : Brief(now);
                    retarget = now is null ? null : now.Identifier.ID == newMainPart.Identifier.ID;
                    // Tekla accepted the edit but another part reads back: the row fails and count
                    // stays put, while changed is already true for the commit step.
                    if (retarget is false)
                    {
                        results.Add(new AssemblyChangeDto(
                            newGuidS, false, "Tekla accepted the change but the main part reads " +
                            $"back as {Describe(now!)}, not this part."));
                    }
                    else
                    {
                        // This branch also covers retarget null, where the change is counted
                        // though no main part could be read back; the message says which case
                        // applied.
                        count++;
                        logger.LogInformation(
                            "MUTATION set main part={Part} of assembly={Assembly} (was {Before}).",
                            newGuidS, assembly.Identifier.GUID, curMainPart?.Identifier.GUID);
                        results.Add(new AssemblyChangeDto(
                            newGuidS, true,
                            (retarget == true
                                ? "Made the main part (read back)."
                                : "Made the main part (the read-back failed).") +
                            " The assembly mark may change at the next numbering (not run here), and " +
                            "the assembly's drawing should be updated after it."));
                    }
                }
                else
                {
                    results.Add(new AssemblyChangeDto(
                        newGuidS, false, "Tekla refused the change (Assembly.SetMainPart or " +
                        "Modify returned false)."));
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "set main part={Part} threw.", newGuidS);
                results.Add(new AssemblyChangeDto(newGuidS, false, "Threw: " + ex.Message));
            }
        }

        // Runs on every path, including the no-op and refused cases; changed tells it whether an
        // edit was made.
        committed = ModelEditOperations.CommitIfRequested(
            model, dryRun, commit, changed, commitMessage, "set_main_part", logger, out var commitSkipped);
        // Falls back to the held assembly when the new main part reports none.
        var assemblyAfter = newMainPart.GetAssembly() ?? assembly;
        // The total is 1 because exactly one part is made the main part.
        var result = new AddToAssemblyResultDto(
            ModelEditValidation.Summarize(1, count, dryRun, commit, committed, changed, commitSkipped),
            results,
            Describe(assemblyAfter, 0)) with
        {
            MainPartChange = new MainPartChangeDto(
                assembly.Identifier.GUID.ToString(),
                beforeBrief,
                newMainBrief,
                mcpNewMain,
                retarget,
                "The assembly mark may change at the next numbering (not run here), and the " +
                "assembly's drawing should be updated after it."),
        };
        return result with
        {
            Message = EditMessages.MainPart(
                result, Describe(newMainPart), curMainPart is null ? null : Describe(curMainPart)),
        };
    }

    /// <summary>
    /// Builds the refusal text for a part outside the target assembly. The parent check tells the
    /// caller when the part's own assembly is a sub-assembly of the target.
    /// </summary>
    private static string NotInAssembly(
        Part part, Assembly? own, Assembly target, Part? targetMain)
    {
        string ownerPart = own is null
            ? "it has no assembly"
            : "it is in the assembly whose main part is " +
              (own.GetMainPart() is Part om ? Describe(om) : "unknown") +
              (own.GetAssembly() is Assembly parent && parent.Identifier.ID == target.Identifier.ID
                ? ", a sub-assembly of this one"
                : string.Empty);
        return Describe(part) + " is not in the assembly of mainPart (main part " +
            (targetMain is null ? "unknown" : Describe(targetMain)) + "): " +
            ownerPart + ". Add it first (obdedor_add_to_assembly without setMain), " +
            "then make it the main part. Nothing was changed.";
    }

    /// <summary>
    /// Reads an assembly's main part and secondaries (with lengths) and whether a given part
    /// is one of them. Takes an assembly guid, or a part guid whose own assembly is read.
    /// Returns null when no assembly can be resolved. Lengths are the rounded LENGTH report
    /// property, 0 when not computable.
    /// </summary>
    public static AssemblyMainPartFacts? ReadMainPartFacts(Model model, string? assemblyGuid, string? partGuid)
    {
        // When assemblyGuid is given it wins and given stays null, so no given-part entry is
        // returned.
        Part? given = null;
        Assembly? assembly;
        if (!string.IsNullOrWhiteSpace(assemblyGuid))
        {
            assembly = ModelEditOperations.Resolve(model, assemblyGuid!, out _) as Assembly;
        }
        else
        {
            given = string.IsNullOrWhiteSpace(partGuid)
                ? null
                : ModelEditOperations.Resolve(model, partGuid!, out _) as Part;
            assembly = given?.GetAssembly();
        }
        if (assembly is null)
        {
            return null;
        }
        // The main part goes in first, so members[0] is the main part whenever main is non-null,
        // which the return statement relies on.
        var members = new List<AssemblyPartLength>();
        var main = assembly.GetMainPart() as Part;
        if (main is not null)
        {
            members.Add(Length(main));
        }
        // Secondaries that are not Part objects are skipped.
        foreach (var p in (assembly.GetSecondaries() ?? new ArrayList()).OfType<Part>())
        {
            members.Add(Length(p));
        }
        // The given part reuses its entry from members when it is one, else its length is read on
        // its own, so a part outside the assembly still gets an entry.
        var g = given is null
            ? (AssemblyPartLength?)null
            : members.FirstOrDefault(m => m.Id == given.Identifier.ID) ?? Length(given);
        return new AssemblyMainPartFacts(assembly.Identifier.GUID.ToString(), main is null ? null : members[0], g, members);
    }

    /// <summary>
    /// Whether the numbering of an object is up to date (<c>Operation.IsNumberingUpToDate</c>).
    /// Null when the object cannot be resolved or Tekla cannot say.
    /// </summary>
    public static bool? IsNumberingUpToDate(Model model, string assemblyGuid)
    {
        // An unresolved object and any exception from Tekla both give null, so callers see unknown
        // instead of a failure.
        try
        {
            var o = ModelEditOperations.Resolve(model, assemblyGuid, out _);
            return o is null ? null : (bool?)Operation.IsNumberingUpToDate(o);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Unlike Brief, a missing length becomes 0 here. isElement is true only for Beam and PolyBeam.
    /// </summary>
    private static AssemblyPartLength Length(Part part)
    {
        int id = part.Identifier.ID;
        string guid = part.Identifier.GUID.ToString();
        string name = part.Name;
        string? profile = part.Profile?.ProfileString;
        double len = LengthOf(part) ?? 0;
        bool isElement = part is Beam || part is PolyBeam;
        return new AssemblyPartLength(id, guid, name, profile, len, isElement);
    }

    /// <summary>
    /// Keeps a missing length as null, so the main-part change can show that no length was
    /// reported.
    /// </summary>
    private static MainPartBriefDto Brief(Part part)
    {
        return new MainPartBriefDto(
            part.Identifier.ID,
            part.Identifier.GUID.ToString(),
            part.Name,
            part.Profile?.ProfileString,
            LengthOf(part));
    }

    /// <summary>
    /// The LENGTH report property, rounded to one decimal; null when Tekla reports no
    /// length for this part rather than guessing.
    /// </summary>
    private static double? LengthOf(Part part)
    {
        try
        {
            double length = 0.0;
            // A false return means Tekla has no LENGTH for this part. Otherwise the value is
            // rounded, e.g. 1234.56 becomes 1234.6.
            if (!part.GetReportProperty("LENGTH", ref length))
            {
                return null;
            }
            return Math.Round(length, 1);
        }
        catch (Exception)
        {
            return null; // a part without a length report property is not an error
        }
    }

    /// <summary>
    /// Re-reads the target assembly from its main part after a refused or failed change.
    /// A refetch that throws keeps the stale instance.
    /// </summary>
    private static Assembly Refetch(Part main, Assembly stale, ILogger logger)
    {
        // Keeps the stale instance also when the main part now reports no assembly.
        try
        {
            return main.GetAssembly() ?? stale;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "re-reading the target assembly after a refused change threw; keeping the previous instance.");
            return stale;
        }
    }

    /// <summary>
    /// Text used in messages, with the type name standing in for an empty name and the GUID added
    /// so the caller can find the part.
    /// </summary>
    private static string Describe(Part part)
    {
        string name = string.IsNullOrWhiteSpace(part.Name) ? part.GetType().Name : part.Name;
        return $"{name} {part.Profile?.ProfileString} (ID {part.Identifier.ID}, GUID {part.Identifier.GUID})";
    }

    /// <summary>Members, then each sub-assembly described the same way, down to a depth
    /// of five levels.</summary>
    private static AssemblyDto Describe(Assembly assembly, int depth)
    {
        // Only secondaries are listed here; the main part gets its own field below.
        var members = (assembly.GetSecondaries() ?? new ArrayList())
            .OfType<ModelObject>()
            .Select(Member)
            .ToList();
        // At depth 5 sub-assemblies are no longer expanded, so at most six levels are described, 0
        // through 5, and deeper ones are left out.
        var subs = depth >= 5
            ? new List<AssemblyDto>()
            : (assembly.GetSubAssemblies() ?? new ArrayList())
                .OfType<Assembly>()
                .Select(a => Describe(a, depth + 1))
                .ToList();
        // The parent GUID is set only when GetAssembly returns a different assembly; the ID check
        // keeps an assembly that reports itself from listing itself as its parent.
        var own = assembly.GetAssembly();
        return new AssemblyDto(
            assembly.Identifier.GUID.ToString(),
            assembly.Name,
            assembly.GetAssemblyType().ToString(),
            assembly.GetMainPart() is ModelObject main ? Member(main) : null,
            members,
            subs,
            own is not null && own.Identifier.ID != assembly.Identifier.ID ? own.Identifier.GUID.ToString() : null);
    }

    /// <summary>
    /// Non-part members keep only their GUID and type name; name, profile and material are null for
    /// them.
    /// </summary>
    private static AssemblyMemberDto Member(ModelObject obj)
    {
        if (obj is not Part part)
        {
            return new AssemblyMemberDto(
                obj.Identifier.GUID.ToString(), obj.GetType().Name, null, null, null);
        }
        return new AssemblyMemberDto(
            part.Identifier.GUID.ToString(), part.GetType().Name, part.Name, part.Profile.ProfileString,
            part.Material.MaterialString);
    }
}
