using System.Linq;
using System;
using System.Collections.Generic;
using System.IO;
namespace TeklaMcpServer.Services;

using Models;

/// <summary>
/// Pure helpers of the import report: the "is there an instance placed"
/// phrasing and the closing "did existing instances change" check.
/// </summary>
public static class CustomComponentImportText
{
    /// <summary>
    /// What the findings say about whether instances are placed.
    /// Cap-aware: <c>placed</c> is the number returned and <c>capped</c> means more
    /// exist than the number returned. "none" only on an empty count.
    /// </summary>
    public static string Placed(int placed, bool capped) => placed == 0 ? "none is placed in this model" : $"{placed}{(capped ? "+" : string.Empty)} instance(s) are placed in this model";

    /// <summary>Whether an instance's children were recreated, added or removed by the import.</summary>
    public static bool IsRegenerated(ImportedInstanceChangeDto c) =>
        c.RecreatedChildren.GetValueOrDefault() + c.AddedChildren.GetValueOrDefault() + c.RemovedChildren.GetValueOrDefault() > 0;

    /// <summary>
    /// What the service will do with the component's <c>.inp</c> dialog, said before the
    /// import. Expectation only: the side copy is used only if the import brings no dialog file.
    /// </summary>
    public static string DialogPlan(string? sideInp, string dialogTarget) =>
        "The .uel carries its dialog file (.inp), which the import writes to " + dialogTarget
        + (sideInp is null ? "." : "; " + sideInp + " is copied there only if the import does not bring one.");

    /// <summary>
    /// What actually happened after the import. <c>copiedTo</c> is where the side
    /// <c>.inp</c> was copied, or <c>null</c> when it was not copied: either the import
    /// brought its own dialog file (<c>arrivedWithImport</c>), or the model already had it.
    /// </summary>
    public static string DialogOutcome(string? inModel, string? copiedTo, bool arrivedWithImport, bool hadSideInp)
    {
        if (copiedTo is null)
        {
            // With no copy made, the wording depends on whether the dialog exists at all, then on
            // whether this import wrote it; hadSideInp only adds a note that the side copy went
            // unused.
            return inModel is null
                ? "No dialog file (.inp) is in the model for it, so no parameter is known to be exposed."
                : arrivedWithImport
                    ? "Its dialog file came with the import (the .uel carries it): " + inModel + (hadSideInp ? "; the copy beside the .uel was not needed." : ".")
                    : "Its dialog file is " + inModel + " (already in the model; the import did not rewrite it)" + (hadSideInp ? ", so the copy beside the .uel was not used." : ".");
        }

        // Reached only when a side copy was made, so the import itself is known to have brought no
        // dialog file.
        return "The import brought no dialog file, so the one beside the .uel was copied to " + copiedTo + ".";
    }

    /// <summary>
    /// The closing check, said in words. Two things are told apart:
    /// <list type="bullet">
    /// <item>Instances whose children were deleted and recreated under new ids, or
    /// gained or lost children: Tekla regenerated them.</item>
    /// <item>Instances whose counts or profiles differ after the import: listed with
    /// their ids and the first differences.</item>
    /// </list>
    /// </summary>
    public static string ChangedSentence(int compared, int placed, IReadOnlyList<ImportedInstanceChangeDto> changed)
    {
        var changedCount = changed.Count;
        // When fewer instances were compared than are placed, the sentence says so, so a "none
        // changed" is not read as covering every placed instance.
        var scope = compared < placed
            ? $"{compared} of the {placed} placed instances"
            : $"all {compared} placed instance(s)";

        if (changedCount == 0)
        {
            return " Check of the existing component's instances: " + scope
                + " read before and after the import; none changed (counts, profiles and child ids compared).";
        }

        // Stays empty unless some instance was regenerated, so the differing sentence can be
        // prefixed unconditionally.
        var childScrap = string.Empty;
        var regenerated = changed.Where(IsRegenerated).ToList();
        if (regenerated.Count > 0)
        {
            var counted = regenerated.Select(c => c.RecreatedKinds ?? string.Empty).Where(k => k.Length > 0).Distinct(StringComparer.Ordinal).ToList();
            // One distinct kind is stated as applying to each instance; with several kinds only
            // the first is given as an example, so the sentence never lists them all.
            var countedWhat = counted.Count == 0 ? string.Empty : counted.Count == 1 ? " (" + counted[0] + " each)" : " (e.g. " + counted[0] + ")";
            // whose is formatted with the invariant culture so the count reads the same whatever
            // the server's locale; the compared branch concatenates ints, which also ignores
            // culture.
            var whose = compared < placed ? compared + " compared (" + placed + " placed)" : placed.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // "counts unchanged" is claimed only when every regenerated instance differs solely by
            // recreated children; any added or removed child or any listed change switches to the
            // longer wording.
            var onlyChildrenChanged = regenerated.All(c => c.Changes.Count == 0 && c.AddedChildren.GetValueOrDefault() == 0 && c.RemovedChildren.GetValueOrDefault() == 0);
            childScrap = $" CHECK: Tekla regenerated {regenerated.Count} of {whose} instance(s): their children were deleted and recreated with new ids{countedWhat}; {(onlyChildrenChanged ? "counts unchanged" : "some also gained or lost children or differ in counts or profiles (instancesChanged)")}. Drawings, reports and saved ids that name the old children now point at nothing. Old and new ids: see instancesChanged.";
        }

        // An instance can appear in both sentences: regenerated because its children changed, and
        // differing because its Changes list is non-empty.
        var differing = changed.Where(c => c.Changes.Count > 0).ToList();
        if (differing.Count == 0)
        {
            // Empty string when nothing was regenerated either, though changed was non-empty; the
            // caller appends this to a longer report, hence the leading spaces.
            return childScrap;
        }

        // At most five instances and four changes each are named, to keep the sentence short; the
        // rest is summarised as "... N more", e.g. 8 differing gives ", ... 3 more".
        var ids = differing.Take(5).Select(c => "id " + c.Id + " (" + string.Join("; ", c.Changes.Take(4)) + ")");
        return childScrap + $" CHECK: {differing.Count} instance(s) came out DIFFERENT after the import ({scope} read before and after): {string.Join(", ", ids)}{(differing.Count > 5 ? $", ... {differing.Count - 5} more" : string.Empty)}. See instancesChanged; obdedor_get_component shows one.";
    }
}

/// <summary>
/// Pure naming rules of the custom-component portability feature.
/// </summary>
public static class CustomComponentFiles
{
    /// <summary>Server-side exchange folder of one project: where export writes and import reads by name.</summary>
    /// <remarks>
    /// <c>components</c> is a subfolder of the project folder of the server connection library.
    /// </remarks>
    public static string ExportFolder(ConnectionLibrarySettings settings, string modelName, string modelFolder) => Path.Combine(ConnectionLibrary.ProjectFolderFor(settings with { Location = "server" }, modelName, modelFolder), "components");

    /// <summary>Name to save a component under: path characters replaced, never empty.</summary>
    public static string SafeFileName(string name) => OutputPathValidation.SanitizeFileName(name) ?? "_unnamed";
}

/// <summary>
/// Raised when the bytes are not a custom component package.
/// </summary>
public sealed class CustomComponentPackageException(string message) : Exception(message);

/// <summary>
/// One frame of a <c>.uel</c> package: a stored file.
/// </summary>
/// <param name="Name">The frame's file name.</param>
/// <param name="Compressed"><c>"raw"</c> or <c>"compressed"</c>.</param>
/// <param name="Body">The stored file as-is.</param>
public sealed record UelFrame(string Name, string Compressed, byte[] Body);

/// <summary>What a component rename did to a package.</summary>
/// <param name="Package">The package with the new name.</param>
/// <param name="Changes">Where the old name was replaced.</param>
/// <param name="LeftAlone">What the rename did not rewrite.</param>
public sealed record CustomComponentRename(CustomComponentPackage Package, IReadOnlyList<string> Changes, IReadOnlyList<string> LeftAlone);
