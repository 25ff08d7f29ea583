using System;
using System.Collections.Generic;
using System.Globalization;

namespace TeklaMcpServer.Services
{
    // The English phrasing of a decision put to the user, in two forms: the question asked for a
    // decision (`kind` plus the identity `key`), and the sentence a chosen answer is recorded
    // under. Both are plain strings built from plain strings.
    internal static class DecisionWording
    {
        // A decision's key rendered as a human question. `key` is the decision's stable identity,
        // its parts joined by `|` in a fixed order per `kind`. A shape this does not know yet:
        // return `key` unchanged.
        public static string Situation(string kind, string key)
        {
            // key must not be null. A key without '|' splits into a single part, so any three-part
            // case below falls through to returning key unchanged.
            string[] source = key.Split('|');
            // Kinds are matched exactly and case-sensitively. A wrong case falls back to the key.
            switch (kind)
            {
                case "ambiguousMain":
                    // <typeA> and <typeB> <meeting kind>: which one is the main member
                    if (source.Length == 3)
                    {
                        return string.Format(CultureInfo.InvariantCulture, "{0} and {1} {2}: which one is the main member", source[0], source[1], MeetingWords(source[2]));
                    }
                    break;
                case "boltLines":
                    // view kind, dimension chain, bolt line description
                    if (source.Length == 3)
                    {
                        // The placeholders are out of order on purpose: the chain ({1}) comes
                        // first in the sentence, though the key holds the view kind first.
                        return string.Format(CultureInfo.InvariantCulture, "Dimension chain {1} in the {0} view: which points are the {2} bolt line(s)", source[0], source[1], source[2]);
                    }
                    break;
                case "applyProfiles":
                    // signature, primary profile, secondary profile
                    if (source.Length == 3)
                    {
                        return string.Format(CultureInfo.InvariantCulture, "Saved connection {0} on other profiles: primary {1}, secondary {2}", source[0], source[1], source[2]);
                    }
                    break;
                case "repeatedConnection":
                    // key is the signature itself, nothing further to split
                    return "A connection built the same way several times in this model (signature " + key + "): whether to save it";
                case "executionStandard":
                    return "Which execution standard this project follows (EN 1090-2 or AISC 303), when the model only suggests one";
            }
            return key;
        }

        // One answer rendered as the sentence it is recorded under, in terms of `kind`. A pair
        // this does not know yet: `answerText` when there is one, else `answer` unchanged.
        public static string Answer(string kind, string answer, string answerText)
        {
            switch (kind)
            {
                case "ambiguousMain":
                    switch (answer)
                    {
                        case "rule":
                            return "Take the column, else the deeper section (at a corner of two equal sections: the one that runs on past the other, else the longer), as the main member";
                        case "ambiguous":
                            return "List them as ambiguous";
                        case "perPair":
                            return "Choose the main member per pair";
                    }
                    break;
                case "boltLines":
                    if (answer == "none")
                    {
                        return "None of the readings";
                    }
                    // Every answer except "none" is read as points joined by '/', so answerText is
                    // never used here. For example, "120/240" becomes "Bolt lines at 120, 240".
                    return "Bolt lines at " + answer.Replace("/", ", ");
                case "applyProfiles":
                    switch (answer)
                    {
                        case "yes":
                            return "Apply it to those joints";
                        case "no":
                            return "Skip those joints";
                    }
                    break;
                case "repeatedConnection":
                    if (answer == "no")
                    {
                        return "Do not save it, and do not ask again";
                    }
                    // Any answer except exactly "no", including an empty one, records "Save it".
                    return "Save it";
                case "executionStandard":
                    switch (answer)
                    {
                        case "en1090-2":
                            return "EN 1090-2";
                        case "aisc303":
                            return "AISC 303";
                        // Every other value, null included, lands here, so answerText is never
                        // used for this kind.
                        default:
                            return "Not now: do not ask again for this model";
                    }
            }
            // This is reached only for unknown kinds or for ambiguousMain and applyProfiles
            // answers that match no case. It can return a null answer as it is.
            if (!string.IsNullOrWhiteSpace(answerText))
            {
                return answerText;
            }
            return answer;
        }

        private static string MeetingWords(string kind)
        {
            switch (kind)
            {
                case "column-top":
                    return "meeting on a column top";
                case "end-to-end":
                    return "meeting end to end";
                case "corner":
                    return "meeting at a corner";
                default:
                    // An unknown meeting kind is still shown, in parentheses, so the question
                    // stays readable.
                    return "(" + kind + ")";
            }
        }
    }
}
