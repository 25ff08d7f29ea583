using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools {
  // Pure decisions of a drawing plan, kept apart from DrawingPlans:
  // checking the steps and their handle, the ending that keeps the plan's
  // changes (save, leave open, discard), how the outcome reads in words, and
  // the question of a confirmed run. None of this touches Tekla, so it can be
  // checked without one.
  internal static class DrawingPlanSteps {
    // Name of the plan option that names the one drawing of a drawing plan.
    public const string ArgumentName = "drawing";

    // Argument the plan fills in on drawing steps.
    public const string HandleArgument = "drawingHandle";

    // Argument the plan switches off on drawing steps (it saves once at its end).
    public const string SaveArgument = "save";

    // Write-confirmation token of obdedor_plan_drawing runs.
    public const string ConfirmKind = "runPlan";

    // obdedor_select_objects is allowed although it is no drawing tool: its
    // writes go to a drawing only with inDrawing=true.
    public const string SelectTool = "obdedor_select_objects";

    // How mode=run refuses without confirm=true.
    public const string ConfirmRefusal = "Refused: mode=run needs confirm=true - the plan changes the drawing. Run it with mode=dryRun first and show the user the result.";

    // Live check of whether Tekla drops changes already committed when a
    // drawing is closed without saving.
    public const string DiscardCheck = "DP5";

    // One line on a step a drawing plan cannot hold, or null when it can.
    public static string Excluded(PlanStep step) {
      PlanToolInfo tool = step.Tool;

      string whole;
      // A whole-tool exclusion is checked first, so its reason wins over any per-action or group
      // reason.
      if (ExcludedTools.TryGetValue(tool.Name, out whole))
        return whole;

      IReadOnlyDictionary<string, string> per_action;
      JsonElement choice;
      if (ExcludedActions.TryGetValue(tool.Name, out per_action)
          && step.Args.TryGetValue("action", out choice)
          && choice.ValueKind == JsonValueKind.String) {
        string each;
        // The action is trimmed and matched without regard to case, since the inner dictionary is
        // OrdinalIgnoreCase. The refusal repeats the action as given, trimmed. A non-string action
        // is never matched here.
        if (per_action.TryGetValue((choice.GetString() ?? string.Empty).Trim(), out each))
          return "action=" + choice.GetString()?.Trim() + ": " + each;
      }

      // Read-only tools, the select tool and tools of the drawing groups pass here. Every other
      // writing tool is refused, because closing the drawing without saving would not take back a
      // model write.
      if (!tool.ReadOnly && tool.Name != SelectTool && !TeklaMcpServer.Services.ModelChangingCalls.DrawingGroups.Contains(tool.Group))
        return "a drawing plan runs drawing tools, read-only tools and " + SelectTool + " only; model writes are refused (closing the drawing without saving cannot undo them): run them in a plan without drawing";

      return null;
    }

    // Problem with the plan options that would discard the plan's changes.
    public static string OptionProblem(bool rollbackCreated, string resumeFrom) {
      // Either option refuses the whole plan before any step runs. rollbackCreated is checked
      // first, so only its message shows when both are set.
      if (rollbackCreated)
        return "rollbackCreated does not go with drawing: a drawing plan that stops closes its drawing WITHOUT saving, which throws every change of the plan away; leave rollbackCreated out. Nothing was run.";
      if (resumeFrom != null)
        return "resumeFrom does not go with drawing: a stopped drawing plan kept nothing (its drawing was closed without saving), so run the whole plan again. Nothing was run.";
      return null;
    }

    // Checks every step and fills in the plan's handle and save=false;
    // throws with the problems found when any step cannot run.
    public static List<PlanStep> Check(IReadOnlyList<PlanStep> plan, ParsedDrawingHandle handle) {
      List<string> problems = new List<string>();
      List<PlanStep> checked_steps = new List<PlanStep>(plan.Count);

      foreach (PlanStep step in plan) {
        string label = "steps[" + step.Index.ToString(CultureInfo.InvariantCulture) + "] (" + step.Id + ")";

        string excluded_step = Excluded(step);
        if (excluded_step != null) {
          problems.Add(label + ": " + step.Tool.Name + " cannot be a drawing plan step: " + excluded_step + ".");
          // A step with a problem is left out of the result. Checking goes on, so one call reports
          // every failing step.
          continue;
        }

        // Works on a copy, so the caller's step arguments are never changed. The changed copy goes
        // into a new step through the record's with-expression.
        Dictionary<string, JsonElement> args = new Dictionary<string, JsonElement>(step.Args, StringComparer.Ordinal);

        // An explicit save is refused only for tools whose schema has a save argument. Other tools
        // never see one filled in either.
        if (args.ContainsKey(SaveArgument) && step.Tool.Has(SaveArgument)) {
          problems.Add(label + ": save is set by the drawing plan (it saves once at its end with commit=true); remove it from the step.");
          continue;
        }

        if (step.Tool.Has(HandleArgument)) {
          JsonElement given;
          // A JSON null or undefined handle counts as left out and gets the plan handle like a
          // missing one.
          if (args.TryGetValue(HandleArgument, out given) && given.ValueKind != JsonValueKind.Null && given.ValueKind != JsonValueKind.Undefined) {
            string bad_handle = HandleProblem(given, handle);
            if (bad_handle != null) {
              problems.Add(label + ": " + bad_handle);
              continue;
            }
          }
          // A given handle that names the plan drawing is also replaced, so every step carries the
          // plan's own handle text.
          args[HandleArgument] = JsonSerializer.SerializeToElement(handle.Handle);
        }

        // Only writing steps get save=false. A reading step keeps its arguments apart from the
        // handle.
        if (step.Writes && step.Tool.Has(SaveArgument))
          args[SaveArgument] = JsonSerializer.SerializeToElement(false);

        checked_steps.Add(step with { Args = args });
      }

      if (problems.Count > 0) {
        // At most 12 problems go into the message. For example, 15 problems show 12, followed by
        // "... and 3 more."
        List<string> shown = problems.Take(12).ToList();
        throw new ArgumentException("The drawing plan was not run (" + problems.Count.ToString(CultureInfo.InvariantCulture) + " problem(s); nothing was done): " + string.Join(" ", shown) + (problems.Count > shown.Count ? " ... and " + (problems.Count - shown.Count).ToString(CultureInfo.InvariantCulture) + " more." : string.Empty));
      }

      return checked_steps;
    }

    static string HandleProblem(JsonElement given, ParsedDrawingHandle handle) {
      if (given.ValueKind != JsonValueKind.String)
        return "drawingHandle must be a string; leave it out to use the plan drawing.";
      string text = given.GetString() ?? string.Empty;
      // The reference check runs before parsing, so a step reference gets its own message rather
      // than a parse error.
      if (PlanSteps.ReferenceTexts(given).Any(t => PlanSteps.TryParse(t, out _, out _)))
        return "drawingHandle '" + text + "' is a reference; a drawing plan works on its own drawing only: leave drawingHandle out.";
      ParsedDrawingHandle parsed;
      try {
        parsed = DrawingHandles.Parse(text);
      }
      catch (ArgumentException problem) {
        // The parser's own message is passed on as the problem.
        return problem.Message;
      }
      // Both the drawing id and the model key must match. Model keys are compared ordinally, so
      // keys that differ only in case are different drawings.
      if (parsed.DrawingId != handle.DrawingId || !string.Equals(parsed.ModelKey, handle.ModelKey, StringComparison.Ordinal))
        return "drawingHandle '" + text + "' names another drawing than the plan drawing '" + handle.Handle + "'; a drawing plan works inside its one drawing: leave drawingHandle out, or run a plan per drawing.";
      return null;
    }

    // Problem of a trial (mode=trial) with this drawing plan, or null. The
    // trial applies its steps for real and takes them back by closing the
    // drawing without saving, which is unchecked live (DP5). So a writing
    // destructive step passes only with one of its adding actions
    // (TrialAddingActions): marks, texts, graphics, section and detail views.
    public static string TrialProblem(IReadOnlyList<PlanStep> plan) {
      List<string> parts = new List<string>();
      // Only steps that both write and are destructive are checked. Reads, selections and
      // non-destructive writes always pass a trial.
      foreach (PlanStep step in plan.Where(s => s.Writes && s.Tool.Destructive)) {
        string action = PlanSteps.PlainAction(step.Args);
        (string Default, IReadOnlyCollection<string> Adding) choices;
        if (TrialAddingActions.TryGetValue(step.Tool.Name, out choices)) {
          // a step without its own action argument runs with the tool's
          // default action
          action = step.Args.ContainsKey("action") ? action : choices.Default;
          if (action != null && choices.Adding.Contains(action))
            continue;
        }
        // The reason names the allowed actions only for tools listed in TrialAddingActions. Other
        // destructive writing steps get the bare reason.
        string why = TrialAddingActions.TryGetValue(step.Tool.Name, out choices) ? " (in a trial only action=" + string.Join(" or ", choices.Adding) + ")" : string.Empty;
        parts.Add("step " + step.Label + (action == null ? string.Empty : " action=" + action) + " can change or delete what the drawing holds" + why);
      }
      // Every refused step is counted, but at most 8 are listed, followed by "; ...".
      return parts.Count == 0 ? null
        : "mode=trial refused for this drawing plan (" + parts.Count.ToString(CultureInfo.InvariantCulture) + " step(s); nothing was done): " + string.Join("; ", parts.Take(8)) + (parts.Count > 8 ? "; ..." : string.Empty) + ". A drawing trial runs its steps for real with nobody asked and takes them back only by closing the drawing without saving, and that has not been checked against Tekla yet (live check " + DiscardCheck + "): until it passes, a trial runs only steps that add (marks, texts, graphics, dimensions, level marks, section and detail views), reads and selections. Check the plan with mode=dryRun, or run it with mode=run (it asks once).";
    }

    // What a finished drawing plan leaves: a dry run leaves the drawing as
    // found (closing it again when the plan opened it), a trial or a stopped
    // run discards its changes, a run that wrote nothing closes the drawing
    // unchanged, and a run that wrote saves with commit=true or else stays
    // open unsaved.
    public static DrawingPlanEnding DecideEnding(bool dryRun, bool trial, bool stopped, bool commit, bool wrote, bool openedByPlan)
      => dryRun ? (openedByPlan ? DrawingPlanEnding.CloseUnchanged : DrawingPlanEnding.KeepAsFound)
         : (trial || stopped) ? DrawingPlanEnding.Discard
         : !wrote ? DrawingPlanEnding.CloseUnchanged
         : !commit ? DrawingPlanEnding.LeaveOpen
         : DrawingPlanEnding.Save;

    // How a finished drawing plan's outcome reads. notOpen: the plan's drawing
    // is no longer the open one (a step closed or switched it). A failed save
    // or close is reported, not claimed to have worked.
    public static string EndSentence(DrawingPlanEnding ending, string drawing, bool notOpen, string error) {
      // This case is checked before the ending. Once the plan drawing is not the open one, no save
      // or close was done, whatever the ending said.
      if (notOpen)
        return "The drawing " + drawing + " is no longer the open one (a step closed or switched it), so the plan saved and closed nothing: check the drawing editor.";
      switch (ending) {
      case DrawingPlanEnding.Save:
        return error == null
          ? "Saved and closed the drawing " + drawing + ": every step's change is kept (one Tekla undo step per step)."
          : "The drawing " + drawing + " could NOT be saved (" + error + "): it is still open with the changes unsaved. Save it with obdedor_active_drawing action=save, or throw them away with action=close save=false.";
      case DrawingPlanEnding.LeaveOpen:
        return error == null
          ? "NOT saved yet: the drawing " + drawing + " stays open with the changes unsaved. Keep them with obdedor_active_drawing action=save, or throw them away with action=close save=false."
          : "NOT saved yet: the drawing " + drawing + " stays open with the changes unsaved (" + error + ").";
      case DrawingPlanEnding.Discard:
        return error == null
          ? "Closed the drawing " + drawing + " WITHOUT saving: the plan changes should be gone, but that Tekla drops changes already committed on such a close is not yet checked live (" + DiscardCheck + "), so check the drawing (obdedor_get_drawing_views, obdedor_get_drawing_objects) before relying on it."
          : "Closing the drawing " + drawing + " without saving FAILED (" + error + "): it is still open with the plan changes unsaved. Throw them away with obdedor_active_drawing action=close save=false.";
      case DrawingPlanEnding.CloseUnchanged:
        return error == null
          ? "The drawing " + drawing + " was opened for the plan and closed again without saving; nothing in it was changed."
          : "The drawing " + drawing + " was opened for the plan, and closing it again failed (" + error + "); nothing in it was changed.";
      // This covers KeepAsFound: a dry run on a drawing that was already open.
      default:
        return "The drawing " + drawing + " was already open and stays open as it was.";
      }
    }

    /// <summary>
    /// A one-word state of the drawing after the plan. A failed save or discard reads "unsaved",
    /// because the changes are still in the open drawing. CloseUnchanged and KeepAsFound read
    /// "unchanged" even when closing failed.
    /// </summary>
    public static string Kept(DrawingPlanEnding ending, bool notOpen, string error)
      => notOpen ? "unknown"
         : ending == DrawingPlanEnding.Save ? (error == null ? "saved" : "unsaved")
         : ending == DrawingPlanEnding.LeaveOpen ? "unsaved"
         : ending == DrawingPlanEnding.Discard ? (error == null ? "discarded" : "unsaved")
         : "unchanged";

    // A step's text without its note that the drawing was not saved: a
    // drawing plan saves or discards once at its end.
    public static string WithoutSaveHint(string text) {
      if (text == null)
        return null;
      // First the whole sentence is removed along with its leading whitespace. Then any remaining
      // lowercase mention inside a sentence is reworded, not removed.
      string cut = Regex.Replace(text, @"\s*The drawing was NOT saved \(save=false\)\.", string.Empty);
      cut = cut.Replace("the drawing was NOT saved (save=false)", "not saved yet: the drawing plan saves or discards it at its end");
      // If nothing but the note was left, the original text is returned so the step is never
      // reported as empty.
      return cut.Trim().Length > 0 ? cut.Trim() : text;
    }

    // Whether a step with these arguments works on the drawing's selection.
    public static bool UsesSelection(PlanToolInfo tool, IReadOnlyDictionary<string, JsonElement> args) {
      bool Given(string name) => args.TryGetValue(name, out JsonElement v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined;
      // A value that is given but is not a JSON boolean yields null. Checks of the form "!= false"
      // then treat it as true.
      bool? Flag(string name) => Given(name) ? (args[name].ValueKind == JsonValueKind.True ? true : args[name].ValueKind == JsonValueKind.False ? false : (bool?)null) : null;
      string action = PlanSteps.PlainAction(args)?.ToLowerInvariant();
      bool has_action = Given("action");
      switch (tool.Name) {
        case "obdedor_delete_drawing_objects":
          // The delete step uses the selection unless ids are given or onlySelected is explicitly
          // false.
          return !Given("ids") && Flag("onlySelected") != false;
        case "obdedor_drawing_display":
          // For action=bolts the selection is used only when onlySelected is given and not false.
          // Every other action uses it whenever no ids are given.
          return action switch { "bolts" => Given("onlySelected") && Flag("onlySelected") != false, _ => !Given("ids") };
        case "obdedor_drawing_text":
          // The text step uses the selection only with an explicit action other than add or
          // addGraphic, which are compared lowercased. With no action it does not use the
          // selection.
          return has_action && action != "add" && action != "addgraphic";
        case "obdedor_part_marks":
          // For a missing action or action=add, the selection is used unless parts are given or
          // wholeDrawing is true. Every other action always uses it.
          return !has_action || action == "add" ? !Given("parts") && Flag("wholeDrawing") != true : true;
        case "obdedor_resolve_mark_overlaps":
          return Flag("scanWholeDrawing") != true;
        case SelectTool:
          // only its drawing writes (inDrawing=true) read the selection
          return Given("inDrawing") && Flag("inDrawing") != false;
        default:
          // Tools not listed here fall back to the general plan rule. Failing that, they fall back
          // to their schema wording.
          return PlanSteps.UsesSelection(tool, args)
            || OmittedMeansSelected(tool, args);
      }
    }

    // A tool works on the drawing's selection when a property the step
    // leaves out is described in its schema with both 'omit' and 'selected'.
    static bool OmittedMeansSelected(PlanToolInfo tool, IReadOnlyDictionary<string, JsonElement> args) {
      // A schema without an object-valued "properties" never counts as using the selection.
      if (tool.InputSchema.ValueKind != JsonValueKind.Object || !tool.InputSchema.TryGetProperty("properties", out JsonElement properties) || properties.ValueKind != JsonValueKind.Object)
        return false;
      foreach (JsonProperty property in properties.EnumerateObject()) {
        // Properties the step sets to a non-null value are skipped. Only the ones left out can
        // mean "the selected objects".
        if (args.TryGetValue(property.Name, out JsonElement given) && given.ValueKind != JsonValueKind.Null && given.ValueKind != JsonValueKind.Undefined)
          continue;
        if (property.Value.ValueKind == JsonValueKind.Object && property.Value.TryGetProperty("description", out JsonElement text) && text.ValueKind == JsonValueKind.String) {
          string description = text.GetString();
          // Both words are searched without regard to case and in any order. The first left-out
          // property that matches decides.
          if (description != null && description.IndexOf("omit", StringComparison.OrdinalIgnoreCase) >= 0 && description.IndexOf("selected", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        }
      }
      return false;
    }

    // How a confirmed drawing plan asks.
    public static string Question(IReadOnlyList<PlanStep> steps, string drawing, int ranAsDryRun, int schemaOnly, bool commit, string firstPlanned)
      => QuestionCore(steps, drawing, ranAsDryRun, schemaOnly, commit, firstPlanned);

    /// <summary>
    /// Same question as above, followed by what the approved steps act on.
    /// </summary>
    public static string Question(IReadOnlyList<PlanStep> steps, string drawing, int ranAsDryRun, int schemaOnly, bool commit, string firstPlanned, IReadOnlyDictionary<string, PlanSteps.ApprovedStep> approved)
      => QuestionCore(steps, drawing, ranAsDryRun, schemaOnly, commit, firstPlanned) + PlanSteps.ActsOn(steps, approved);

    static string QuestionCore(IReadOnlyList<PlanStep> steps, string drawing, int ranAsDryRun, int schemaOnly, bool commit, string firstPlanned) {
      List<PlanStep> writes = steps.Where(s => s.Writes).ToList();
      StringBuilder question = new StringBuilder();
      question.Append(string.Format(CultureInfo.InvariantCulture, "Run this plan of {0} step(s) on the drawing {1}, {2} of them writing: ", steps.Count, drawing, writes.Count));
      // Writing steps are named by label, sampled down to at most 8.
      question.Append(TeklaMcpServer.Services.ConfirmedByUser.Sample(writes.Select(s => s.Label).ToList(), 8));
      // The question states the same ending that DecideEnding picks for a run that wrote: save
      // with commit, else left open.
      question.Append(commit ? ", then save and close the drawing" : ", left open unsaved");
      question.Append(" (a stop closes it without saving)? Dry run: ");
      question.Append(string.Format(CultureInfo.InvariantCulture, "{0} step(s) checked by their own dry run", ranAsDryRun));
      // Schema-only checks are mentioned only when there are any, so a full dry run reads without
      // them.
      if (schemaOnly > 0)
        question.Append(string.Format(CultureInfo.InvariantCulture, ", {0} checked by schema only", schemaOnly));
      question.Append('.');
      // The first planned step is added only when it has visible text.
      if (!string.IsNullOrWhiteSpace(firstPlanned))
        question.Append(" First: ").Append(firstPlanned).Append('.');
      return question.ToString();
    }

    // How obdedor_plan_drawing refuses while a drawing is open.
    public static string OpenDrawingRefusal(string openMark)
      => "Refused: a drawing (" + (openMark ?? "?") + ") is open in the drawing editor. A drawing plan opens its drawing itself, so that closing it without saving after a stop can never lose your own unsaved work: close or save it first with obdedor_active_drawing (action=close, or action=save then close). Nothing was run.";

    public static string OtherDrawingRefusal(string openMark, string drawing)
      => "Refused: another drawing (" + (openMark ?? "?") + ") is open in the drawing editor, and the dry run of a plan on " + drawing + " never switches it. Close it first with obdedor_active_drawing action=close. Nothing was run.";

    public static string StillOpenUnreadable(string stepLabel, string drawing, string error)
      => "after step " + stepLabel + " the drawing editor could not be read (" + error + "), so the plan cannot tell whether " + drawing + " is still the open drawing and stops.";

    public static string LostDrawing(string stepLabel, string drawing, string nowOpen)
      => "step " + stepLabel + " left the plan drawing " + drawing + " " + (nowOpen == null ? "closed (no drawing is open now)" : "switched to the drawing " + nowOpen) + "; the plan cannot go on in it.";

    // Tools a plan step cannot carry, with the reason shown to the caller.
    public static readonly IReadOnlyDictionary<string, string> ExcludedTools
      = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
        ["obdedor_active_drawing"] = "the plan opens, saves and closes its drawing itself",
        ["obdedor_create_drawing"] = "it makes or replaces a drawing, and a drawing plan works inside one existing drawing; create it first, then plan on its handle",
        ["obdedor_create_ga_drawing"] = "it makes drawings, and a drawing plan works inside one existing drawing; create it first, then plan on its handle",
        ["obdedor_delete_drawings"] = "it deletes drawings, which closing the plan drawing without saving cannot undo",
        ["obdedor_update_or_issue_drawings"] = "it updates or issues drawings outside the editor, which closing the plan drawing without saving cannot undo",
        ["obdedor_export_drawings_pdf"] = "its printer closes the drawing editor, and with it the plan drawing",
        ["obdedor_snapshot_drawing"] = "its printer closes the drawing editor, and with it the plan drawing; take the snapshot after the plan",
        ["obdedor_drawing_profile"] = "it reads drawings through the drawing list, not the drawing the plan holds open; call it directly",
      };

    // Actions of a tool that are refused while a drawing plan holds its
    // drawing open, with the reason shown to the caller.
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> ExcludedActions
      = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase) {
        ["obdedor_drawing_properties"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
          ["set"] = "it saves, closes and reopens the drawing to read its change back; call it before or after the plan",
        },
      };

    // A trial (mode=trial) applies a drawing plan's steps for real and takes
    // them back by closing the trial drawing without saving. A writing trial
    // step is allowed only with one of these adding actions (mark, text,
    // graphic, section or detail view); a missing action argument means the
    // tool's default action given here.
    public static readonly IReadOnlyDictionary<string, (string Default, IReadOnlyCollection<string> Adding)> TrialAddingActions
      = new Dictionary<string, (string, IReadOnlyCollection<string>)>(StringComparer.OrdinalIgnoreCase) {
        ["obdedor_part_marks"] = ("add", new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "add" }),
        ["obdedor_drawing_text"] = ("add", new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "add", "addGraphic" }),
        ["obdedor_edit_drawing_views"] = (null, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "addSection", "addDetail" }),
      };
  }
}
