/*
 * Turns raw phase-tool arguments into a PhaseRequest, or throws ModelEditValidationException with
 * a message that names the offending argument. Validate checks the arguments in a fixed order: the
 * action, the lower bound on the phase number, the name and comment text, parameters that do not
 * fit the action, and then what each action requires. Name and comment share CheckText, which
 * enforces the length and control-character limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A validated phase operation, as the workers apply it.
    /// </summary>
    public sealed record PhaseRequest(
        string Action,
        int? Number,
        string Name,
        string Comment,
        int? MoveTo = null,
        bool Confirm = false);

    /// <summary>
    /// Hard limits for obdedor_manage_phase; splitting out the pure validation lets it be
    /// unit tested.
    /// </summary>
    public static class PhaseValidation
    {
        public const int MaxNameLength = 100;
        public const int MaxCommentLength = 250;

        public static readonly string[] Actions = { "create", "rename", "delete", "setCurrent" };

        public static PhaseRequest Validate(
            string action, int? number, string name, string comment, int? moveTo = null, bool confirm = false)
        {
            // The check below treats an empty result as no action given and replies with the full
            // list of actions.
            string act = ModelEditValidation.ParseEnum(action?.Trim(), Actions, string.Empty, "action");
            if (act.Length == 0)
            {
                throw new ModelEditValidationException("action is required: one of " + string.Join(", ", Actions) + ".");
            }
            // This runs for every action, so create with number 0 is refused even though create
            // does not need a number.
            if (number.HasValue && number.Value < 1)
            {
                throw new ModelEditValidationException(string.Format(
                    "number must be 1 or more (got {0}); phase numbers start at 1.", number));
            }

            string trimmedName = ModelEditValidation.OptionalText(name);
            // A name that was passed but is blank is refused rather than treated as omitted; a
            // null name is still allowed here.
            if (name != null && trimmedName == null)
            {
                throw new ModelEditValidationException("name must not be empty or blank.");
            }
            CheckText(trimmedName, "name", MaxNameLength);
            // The comment is only trimmed, never turned into null, so a blank comment becomes the
            // empty string; it passes CheckText and, on rename, counts as a change by itself.
            string storedComment = comment?.Trim();
            CheckText(storedComment, "comment", MaxCommentLength);

            // Parameters that do not belong to the action are named explicitly rather
            // than silently ignored.
            var stray = new List<string>();
            // These checks look at the raw arguments, so even a blank comment passed to delete is
            // reported. For example, create with moveTo 2 and confirm true fails with "moveTo,
            // confirm do not apply to action=create."
            if (act == "delete" || act == "setCurrent")
            {
                if (name != null) stray.Add("name");
                if (comment != null) stray.Add("comment");
            }
            if (act != "delete")
            {
                if (moveTo.HasValue) stray.Add("moveTo");
                if (confirm) stray.Add("confirm");
            }
            if (stray.Count > 0)
            {
                throw new ModelEditValidationException(
                    string.Join(", ", stray) + " " + (stray.Count == 1 ? "does" : "do") + " not apply to action=" + act + ".");
            }

            switch (act)
            {
                case "create":
                    if (trimmedName == null) throw new ModelEditValidationException("name is required to create a phase.");
                    break;
                case "rename":
                    if (!number.HasValue) throw new ModelEditValidationException("number is required to rename a phase (see obdedor_list_phases).");
                    if (trimmedName == null && storedComment == null)
                    {
                        throw new ModelEditValidationException("Give a new name and/or comment to change.");
                    }
                    break;
                case "delete":
                    // moveTo naming the deleted phase would "move" its parts onto the
                    // phase being removed, so it is refused up front.
                    if (!number.HasValue) throw new ModelEditValidationException("number is required to delete a phase (see obdedor_list_phases).");
                    if (moveTo.HasValue && moveTo.Value < 1)
                    {
                        throw new ModelEditValidationException(string.Format(
                            "moveTo must be 1 or more (got {0}); phase numbers start at 1.", moveTo));
                    }
                    // number is known to be set at this point, so a missing moveTo never equals
                    // it; moveTo 3 with number 3 is refused.
                    if (moveTo == number)
                    {
                        throw new ModelEditValidationException(string.Format(
                            "moveTo is the phase being deleted ({0}); name another phase to take its parts.", number));
                    }
                    break;
                default: // setCurrent
                    if (!number.HasValue) throw new ModelEditValidationException("number is required to make a phase current (see obdedor_list_phases).");
                    break;
            }
            return new PhaseRequest(act, number, trimmedName, storedComment, moveTo, confirm);
        }

        private static void CheckText(string value, string field, int max)
        {
            if (value == null) return;
            // The length is counted on the value after trimming, so "  abc  " counts as 3
            // characters.
            if (value.Length > max)
            {
                throw new ModelEditValidationException(string.Format(
                    "{0} is {1} characters; at most {2}.", field, value.Length, max));
            }
            // char.IsControl matches tab, carriage return and line feed, so a multi-line name or
            // comment is refused.
            if (value.Any(char.IsControl))
            {
                throw new ModelEditValidationException(field + " must not contain control characters.");
            }
        }
    }
}
