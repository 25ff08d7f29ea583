using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.SavedTools
{
    public static partial class SavedToolValidation
    {
        /// <summary>What makes a definition unusable, one sentence a problem; empty when it is valid.</summary>
        public static List<string> Validate(SavedToolDefinition definition)
        {
            // Every rule is checked and each failure adds its own sentence, so a caller sees all
            // problems at once rather than only the first.
            var problems = new List<string>();
            if (definition.Name == null || !NamePattern.IsMatch(definition.Name))
            {
                problems.Add("The name '" + definition.Name + "' must start with a lowercase letter, then 2 to 39 lowercase letters, digits or underscores.");
            }
            // Script length is checked only when the script is not blank, so a blank script gives
            // one problem, not two.
            if (string.IsNullOrWhiteSpace(definition.Script))
            {
                problems.Add("The script is empty.");
            }
            else if (definition.Script.Length > MaxScriptLength)
            {
                problems.Add("The script has " + definition.Script.Length + " characters; at most " + MaxScriptLength + " are allowed.");
            }
            if (!Categories.Contains(definition.Category))
            {
                problems.Add("The category '" + definition.Category + "' is not one of " + string.Join(", ", Categories) + ".");
            }
            foreach (var (field, text) in new[] { ("name", definition.Name), ("title", definition.Title), ("description", definition.Description), ("script", definition.Script) })
            {
                if (HiddenCharacter(text) is int at)
                {
                    problems.Add("The " + field + " holds an invisible or text-direction character at position " + at + ".");
                }
            }
            // A missing parameter list counts as no parameters.
            var parameters = definition.Parameters ?? new List<SavedToolParameter>();
            if (parameters.Count > MaxParameters)
            {
                problems.Add("The tool declares " + parameters.Count + " parameters; at most " + MaxParameters + " are allowed.");
            }
            // Names are compared ignoring case, so "Width" and "width" count as a duplicate.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in parameters)
            {
                if (string.IsNullOrWhiteSpace(parameter.Name) || HiddenCharacter(parameter.Name) != null)
                {
                    problems.Add("A parameter has no usable name.");
                    // A parameter without a usable name gets no further checks and is not counted
                    // as seen.
                    continue;
                }
                if (!seen.Add(parameter.Name))
                {
                    problems.Add("The parameter '" + parameter.Name + "' is declared twice.");
                }
                if (!ParameterTypes.Contains(parameter.Type))
                {
                    problems.Add("The parameter '" + parameter.Name + "' has the type '" + parameter.Type + "', not one of " + string.Join(", ", ParameterTypes) + ".");
                }
                // Bounds are compared only when both are given; equal bounds pass.
                if (parameter.Minimum.HasValue && parameter.Maximum.HasValue && parameter.Minimum.Value > parameter.Maximum.Value)
                {
                    problems.Add("The parameter '" + parameter.Name + "' has a minimum above its maximum.");
                }
            }
            return problems;
        }
    }
}
