/*
 * Builds the English text for defining a custom connection from an existing joint in Tekla: the
 * standing warnings, an object tally, one-line member descriptions, the dry-run message, the
 * confirmation question and the message after the wizard macro has run. Counts and Member are the
 * pieces that DryRunMessage and Question combine, while RunMessage reads the key/value result the
 * macro wrote back. Every number is formatted with the invariant culture, and no method keeps
 * state.
 */
namespace TeklaMcpServer.Services;

using System.Linq;
using TeklaMcpServer.Models;

/// <summary>The copy-paste wording of the define-an-existing-joint-as-a-custom-component operation.</summary>
public static class CustomComponentDefineText
{
    /// <summary>
    /// The same wording is written out again at the end of the success message in RunMessage, so a
    /// change here does not reach that message.
    /// </summary>
    public const string FixedWarning =
        "The definition is FIXED: every plate, bolt and weld is copied as modelled, so on other profiles its plate sizes and bolt positions do not follow the members. Parameters can only be added afterwards in Tekla's custom component editor.";

    /// <summary>
    /// Returns four warnings in a fixed order, and only the second depends on the argument: with
    /// objects = 3 it reads "The 3 object(s) BECOME the component's first instance".
    /// </summary>
    public static System.Collections.Generic.List<string> Warnings(int objects) => new()
    {
        FixedWarning,
        string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "The {0} object(s) BECOME the component's first instance (their ids and GUIDs stay), with the primary and secondaries as its members.",
            objects),
        "The definition is kept in the MODEL's catalog: save the model in Tekla to keep it (no file is written into the model folder).",
        "Tekla's wizard is run by a macro the server generates (about 10 s); afterwards the Tekla selection is the secondaries.",
    };

    /// <summary>"5 beams, 2 bolts, 1 weld"</summary>
    public static string Counts(System.Collections.Generic.IReadOnlyList<DefineObjectDto> objects) =>
        string.Join(", ", objects.GroupBy(o => o.Kind).Select(g =>
            g.Count().ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + g.Key + (g.Count() == 1 ? string.Empty : "s")));

    /// <summary>"primary BEAM (id 5) at 4625 L"</summary>
    public static string Member(DefineMemberDto m) =>
        string.Join(" ", new[] { m.Role, m.Profile }.Where(s => !string.IsNullOrWhiteSpace(s))) +
        " (id " + m.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")" +
        (string.IsNullOrWhiteSpace(m.At) ? string.Empty : " at " + m.At);

    /// <summary>
    /// objects.Count gives the total and Counts(objects) breaks it down by kind, so three objects
    /// can read "3 object(s) (2 plates, 1 bolt)". Secondaries are joined in the order of the list
    /// passed in, which the text calls insertion order.
    /// </summary>
    public static string DryRunMessage(string name, string modelName,
        DefineMemberDto primary, System.Collections.Generic.IReadOnlyList<DefineMemberDto> secondaries, System.Collections.Generic.IReadOnlyList<DefineObjectDto> objects) =>
        "DRY RUN: would define the custom connection '" + name + "' in model " + modelName + "'s catalog from " +
        objects.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " object(s) (" + Counts(objects) +
        "): primary " + Member(primary) + "; secondaries in insertion order: " + string.Join(", ", secondaries.Select(Member)) +
        ". Check the objects (each with its role in the joint) and the warnings. " +
        "Nothing was changed; call again with dryRun=false and confirm=true.";

    /// <summary>
    /// Unlike DryRunMessage, this takes only the object count, so the question carries no breakdown
    /// by kind.
    /// </summary>
    public static string Question(string name, string modelName, int objects, DefineMemberDto primary, System.Collections.Generic.IReadOnlyList<DefineMemberDto> secondaries) =>
        "Define the custom connection '" + name + "' in model " + modelName + " from " +
        objects.ToString(System.Globalization.CultureInfo.InvariantCulture) + " object(s), primary " + Member(primary) +
        ", secondaries " + string.Join(", ", secondaries.Select(Member)) +
        "? The objects become its first instance; Tekla's wizard runs for about 10 s.";

    /// <summary>The message of a macro run, built from what the result file says.</summary>
    public static string RunMessage(
        bool success, bool found, string catalogType, string name, int? instanceId, int notInInstance, bool membersMatch,
        System.Collections.Generic.IReadOnlyDictionary<string, string> macro,
        int primaryId, string uel, string exportNote)
    {
        // A missing key yields an empty string, so the later Length > 0 and == "true" tests treat
        // an absent entry as unset without null checks.
        string Macro(string key) => macro.TryGetValue(key, out string v) ? v : string.Empty;
        // Stays null without an instance id; string concatenation then inserts nothing after
        // "instance id".
        var inst = instanceId.HasValue ? instanceId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null;

        // Success is tested first, so a successful run ignores found, catalogType and the macro
        // entries.
        if (success)
        {
            // With uel null the export part is exportNote, or nothing, followed by a space;
            // otherwise it reads "Exported to " plus uel plus a full stop.
            return "Defined the custom connection '" + name + "' (number -1) in the model's catalog; the objects are now its instance id " +
                inst + " (primary id " + primaryId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "). " +
                "Reuse it: obdedor_insert_component(kind connection, number -1, name '" + name + "', primaryGuid, secondaryGuids) on a joint of " +
                "the same profiles, or obdedor_save_connection(fromComponent='" + inst + "') and then obdedor_apply_connection(allJoints=true). " +
                (uel == null ? (exportNote ?? string.Empty) + " " : "Exported to " + uel + ". ") +
                "SAVE THE MODEL in Tekla to keep the definition. The definition is FIXED: every plate, bolt and weld is copied as modelled, " +
                "so on other profiles its plate sizes and bolt positions do not follow the members. Parameters can only be added afterwards " +
                "in Tekla's custom component editor.";
        }

        // Each part after the error begins with a space, so detail can start with one and is
        // trimmed where used. For example, {finishPushed: "true", defined: "false"} gives " Finish
        // was pressed but the name did not appear in the catalog. Finish", with no Cancel clause
        // because neither cancel key is set.
        var detail =
            macro.Count == 0 ? "The macro wrote no result file (it may not have started: see the macro file and Tekla's message log)." :
            (Macro("error").Length > 0 ? "The macro stopped: " + Macro("error") + "." : string.Empty) +
            (Macro("finishPushed") == "true" ? " Finish was pressed" + (Macro("defined") == "true" ? " and the catalog has the name." : " but the name did not appear in the catalog.") : " Finish was not reached.") +
            (Macro("cancelPressed") == "true" ? " The wizard was closed with Cancel." : Macro("cancelError").Length > 0 ? " Pressing Cancel failed (" + Macro("cancelError") + "): close the wizard in Tekla." : string.Empty);

        // A name missing from the catalog is reported as FAILED whatever catalogType or the
        // instance data say.
        if (!found)
        {
            return "FAILED: '" + name + "' is not in the catalog after the wizard ran, so nothing was defined. " +
                detail.Trim() + " See macroLog.";
        }

        // Lists each deviation that applies. A null catalogType shows as "?" and also adds "but
        // not as a CONNECTION", and the member mismatch is named only when an instance id exists.
        return "CHECK: '" + name + "' is in the catalog (" + (catalogType ?? "?") + ")" +
            (catalogType == "CONNECTION" ? string.Empty : ", but not as a CONNECTION") +
            (instanceId.HasValue ? "; instance id " + inst : "; no object of the plan belongs to an instance of it") +
            (notInInstance > 0 ? "; " + notInInstance.ToString(System.Globalization.CultureInfo.InvariantCulture) + " object(s) are not in it (notInInstance)" : string.Empty) +
            (instanceId.HasValue && !membersMatch ? "; its primary or secondaries differ from the members asked for (instancePrimaryId, instanceSecondaryIds)" : string.Empty) +
            ". Look at it in Tekla (obdedor_get_component) before reusing it; " +
            (uel != null ? "exported to " + uel + "." : exportNote ?? string.Empty) + " " + detail.Trim();
    }
}
