using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

/// <summary>
/// Asking the user the ONE format decision a tool keeps stopping over (a member
/// that is not a concrete part, which argument tier to use, which file to add to
/// a connection) — so the same answer is given once and ACTED ON, and the
/// session's ask-cap is there for genuinely new situations.
/// </summary>
internal static class DecisionQuestions
{
    public const string RememberedNote =
        " Your answer is kept for this model and used again in the same situation"
        + " (obdedor_memory action=forgetDecision to change it).";

    public static DecisionAsk Ask(
        UserQuestions questions,
        Microsoft.Extensions.Logging.ILogger logger,
        string tool,
        DecisionScope scope,
        IReadOnlyList<PendingDecision> pending,
        string question,
        IReadOnlyList<string> options,
        IReadOnlyList<string> labels,
        string title,
        Func<string, bool> remember = null)
        => AskAsync(questions, logger, tool, scope, pending, question, options, labels,
            title, remember).GetAwaiter().GetResult();

    public static Task<DecisionAsk> AskAsync(
        UserQuestions questions,
        Microsoft.Extensions.Logging.ILogger logger,
        string tool,
        DecisionScope scope,
        IReadOnlyList<PendingDecision> pending,
        string question,
        IReadOnlyList<string> options,
        IReadOnlyList<string> labels,
        string title,
        Func<string, bool> remember = null)
        => AskCoreAsync(Asker(questions, options), logger, tool, scope, pending,
            question, options, labels, title, remember);

    /// <summary>Exactly two options in exactly "yes"/"no" order is a yes/no
    /// question the client's panel can show as buttons; anything else is a
    /// choice among N. Each maps the panel's single answer straight back to the
    /// option id the caller compares against.</summary>
    private static Func<string, string, Task<QuestionAnswer<string>>> Asker(
        UserQuestions questions, IReadOnlyList<string> options)
    {
        // Only the exact ordered pair "yes","no" gets the yes/no panel; "no","yes" or different
        // casing is asked as a plain choice, so a caller must list the options in this order to
        // get buttons.
        bool yesNo = options.Count == 2 && options[0] == "yes" && options[1] == "no";
        return async (question, title) =>
        {
            if (yesNo)
            {
                var yn = await questions.AskYesNoAsync(question, title, null).ConfigureAwait(false);
                // Any answer the panel did not accept carries a null value, which the engine then
                // treats as no answer rather than as "no".
                return new QuestionAnswer<string>(
                    yn.Outcome,
                    yn.IsAccepted ? (yn.Value ? "yes" : "no") : null,
                    yn.Note,
                    yn.TimedOut);
            }
            return await questions.AskChoiceAsync(
                    question, options, null, title, null, null)
                .ConfigureAwait(false);
        };
    }

    /// <summary>The engine the surface above runs on, with the reply
    /// abstracted away: the surface decides how a question is put to the
    /// user and maps the reply to the option id; everything from there on —
    /// phrasing with the human labels, the ask-cap, the decline fallback,
    /// keeping the answer — is the same for every surface.</summary>
    internal static async Task<DecisionAsk> AskCoreAsync(
        Func<string, string, Task<QuestionAnswer<string>>> ask,
        Microsoft.Extensions.Logging.ILogger logger,
        string tool,
        DecisionScope scope,
        IReadOnlyList<PendingDecision> pending,
        string question,
        IReadOnlyList<string> options,
        IReadOnlyList<string> labels,
        string title,
        Func<string, bool> remember = null)
    {
        // With nothing pending or fewer than two options there is no decision to put to the user,
        // so the user is not asked at all.
        if (pending.Count == 0 || options.Count < 2) return DecisionAsk.None;

        // For a yes/no question the buttons already say yes and no; for more
        // than two answers say which is which plainly (but never surface the
        // bare ids the caller still needs).
        var phrased = question;
        // Labels are appended only when there is exactly one label per option; a shorter or longer
        // list is ignored rather than pairing the wrong label with an id.
        if (labels.Count == options.Count && !(options.Count == 2 && options[0] == "yes" && options[1] == "no"))
        {
            phrased += " Answers: " + string.Join(
                "; ", options.Select((o, i) => $"{o} = {labels[i]}")) + ".";
        }
        phrased += RememberedNote;

        QuestionAnswer<string> answered;
        try
        {
            // The surface is expected to return an option id; an id outside the option list is
            // refused below, never used.
            answered = await ask(phrased, title).ConfigureAwait(false);
        }
        catch (InvalidOperationException e)
        {
            // The question could not be asked: behave exactly as though the
            // user declined, and say so once.
            logger.LogInformation(
                "{Tool}: the {Kind} question was not asked: {Reason}", tool, scope.Kind, e.Message);
            return DecisionAsk.None;
        }
        // A client that could not put the question to the user is treated
        // exactly as "the user was not available": nothing was answered, so
        // nothing is decided and nothing is remembered. Either way the tool
        // keeps the refusal semantics and the report explains what happened.
        if (answered.Outcome == QuestionOutcome.Unavailable)
            return DecisionAsk.None;
        // An accepted reply still counts as no answer when its value is blank or not one of the
        // option ids (compared ordinally, so case matters), and in that case nothing is marked or
        // kept.
        if (!answered.IsAccepted || string.IsNullOrWhiteSpace(answered.Value)
            || !options.Contains(answered.Value, StringComparer.Ordinal))
        {
            // The panel's note is appended only to the "gave no answer" wording, not to an
            // explicit decline.
            var why = answered.Outcome == QuestionOutcome.Declined
                ? "The user was asked and declined to answer"
                : "The user was asked and gave no answer"
                    + (string.IsNullOrEmpty(answered.Note) ? string.Empty : $" ({answered.Note})");
            return new DecisionAsk(DecisionOutcome.NoAnswer, null, null,
                Array.Empty<DecisionRecord>(), $"{why}, so nothing was decided for them.");
        }

        var value = answered.Value;
        // Because the value was checked against options, the index is found here; it still guards
        // against a labels list shorter than the options.
        var index = options.ToList().IndexOf(value);
        var label = index >= 0 && index < labels.Count ? labels[index] : null;
        // One answer settles every pending situation at once, so each key is marked and stored
        // under the same value.
        var decided = pending.Select(p => p.Key).ToList();

        // Mark the pending situations as answered with this value.
        scope.Answered(decided, value);

        // Keep the answer for the open model, unless the caller says it is
        // for this call only.
        var stored = new List<DecisionRecord>();
        string note = null;
        // Only an explicit false from the callback keeps the answer to this call; a null callback
        // or true means it is kept for the model.
        if (remember?.Invoke(value) == false)
        {
            note = "This answer is used for this call only.";
        }
        else
        {
            // The out value is what the log line below reports as the model.
            var model = DecisionMemory.CurrentFile(out var modelError);
            if (model is null)
            {
                note = DecisionMemory.Enabled
                    ? "It could not be kept for later (no open model could be read), so a later call asks again."
                    : "It is not kept for later: the memory is off on this server (memory.enabled).";
            }
            else
            {
                try
                {
                    // If a later Remember call throws, records stored before it stay in the list,
                    // so the result can report some keys as kept while the note says keeping
                    // failed.
                    foreach (var key in decided)
                    {
                        stored.Add(DecisionMemory.Remember(model, scope.Kind, key, value, label, question, "asked", tool));
                    }
                    logger.LogInformation(
                        "{Tool}: the user answered '{Answer}' for {Count} {Kind} situation(s); kept for model {Model}.",
                        tool, value, decided.Count, scope.Kind, modelError);
                }
                catch (Exception e) when (
                    e is ArgumentException or InvalidOperationException
                        or System.IO.IOException or UnauthorizedAccessException)
                {
                    logger.LogWarning("{Tool}: the answer could not be kept: {Message}", tool, e.Message);
                    note = $"It could not be kept for later ({e.Message}), so a later call asks again.";
                }
            }
        }

        return new DecisionAsk(DecisionOutcome.Answered, value, label, stored, note);
    }

    /// <summary>What to say the answer is: the "kept for later" sentence, or the
    /// reason it is not kept — produced by the one place that holds the
    /// memory-enabled switch and the open-model lookup (the engine), so the
    /// reports cannot drift from what it did.</summary>
    public static string KeptText(DecisionAsk asked)
    {
        // Nothing stored means the engine's note explains why, or an empty string when it set
        // none.
        if (asked.Stored.Count == 0) return asked.Note ?? string.Empty;

        // Several keys may map to the same decision id, so ids are deduplicated; at most five are
        // listed, e.g. seven ids print five and then "...".
        var ids = asked.Stored.Select(d => $"'{d.Id}'").Distinct().ToList();
        return "Kept for this model as decision" + (ids.Count == 1 ? string.Empty : "s") + " "
               + string.Join(", ", ids.Take(5)) + (ids.Count > 5 ? ", ..." : string.Empty)
               + ": the same situation is not asked about again (obdedor_memory action=forgetDecision to ask again).";
    }
}
