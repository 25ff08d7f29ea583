using System;
using System.Threading.Tasks;
using ModelContextProtocol;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools {
  /// <summary>
  /// What a model edit reported as one yes/no question to the user.
  /// </summary>
  internal sealed record ConfirmPending(string Kind, int Count, string Title, string Question,
                                        string Targets) {
    /// <summary>
    /// A pending built this way has null Targets, and that null is what ConfirmedByUser.Use
    /// receives on a yes.
    /// </summary>
    public ConfirmPending(string kind, int count, string title, string question)
      : this(kind, count, title, question, null) {
    }
  }

  /// <summary>
  /// The pause a model edit names before it changes anything. The question is asked once,
  /// and a yes runs the edit again with the user's consent behind it. When the channel
  /// has no way to ask, the edit's own refusal goes out exactly as it stood.
  ///
  /// The first run is held inside a ToolProgress.HoldFinal scope, which is dropped once
  /// the edit has asked its question.
  ///
  /// Two ways of asking. Run takes an inspect step too: a result that names a question
  /// is asked about, and a refusal goes back through refused when given. RunAsync is for
  /// a handler that is awaited and that reports every failure by exception; what it does
  /// not call ConfirmRequired is thrown through with its original stack.
  /// </summary>
  internal static class ConfirmQuestion {
    /// <summary>Said where nothing was done because the user did not confirm.</summary>
    private const string NothingChanged = "Nothing was changed.";

    /// <summary>
    /// One handler's edit block with the question inside it, for the edits that report
    /// with a return value of their own. inspect reads what the block returned and says
    /// what it found to ask about.
    /// </summary>
    public static T Run<T>(UserQuestions questions, ILogger logger, string toolName,
                           Func<T> attempt, Func<T, ConfirmPending> inspect = null,
                           Func<T, string, T> refused = null) {
      return RunCore(
        (question, title) => questions.AskYesNoAsync(question, title, false),
        logger, toolName, attempt, inspect, refused);
    }

    /// <summary>
    /// The guard with the channel made explicit: the exception leaves the block, ask
    /// answers in its place, the outcome is read, and the consent is in ConfirmedByUser
    /// while the block runs again.
    /// </summary>
    internal static T RunCore<T>(Func<string, string, Task<QuestionAnswer<bool>>> ask,
                                 ILogger logger, string toolName,
                                 Func<T> attempt, Func<T, ConfirmPending> inspect = null,
                                 Func<T, string, T> refused = null) {
      ConfirmRequiredException asked;
      ConfirmPending pending;
      McpException refusal = null;
      // On the exception path target stays at its default and is never returned, because refusal
      // is set and is always thrown instead.
      var target = default(T);
      using (var progress = ToolProgress.HoldFinal()) {
        try {
          target = attempt();
          var asking = inspect == null ? null : inspect(target);
          // With no inspect, or an inspect that finds nothing to ask, the first result is final
          // and no question is asked.
          if (asking == null) return target;
          pending = asking;
          progress.Drop();
        } catch (McpException thrown) when (
            (asked = thrown.InnerException as ConfirmRequiredException) != null) {
          pending = new ConfirmPending(asked.Kind, asked.Count, asked.Title, asked.Question,
                                       asked.Targets);
          refusal = thrown;
          progress.Drop();
        }
      }

      QuestionAnswer<bool> answer;
      try {
        // GetAwaiter().GetResult() blocks this thread until the answer arrives. It rethrows the
        // task's own exception rather than an AggregateException, so the InvalidOperationException
        // below is caught directly.
        answer = ask(pending.Question, pending.Title).GetAwaiter().GetResult();
      } catch (InvalidOperationException thrown) {
        logger.LogInformation("{Tool}: the confirmation was not asked for: {Reason}",
                              toolName, thrown.Message);
        return Fallback(target, refusal);
      }
      if (answer.Outcome == QuestionOutcome.Unavailable) return Fallback(target, refusal);

      var why = Why(answer);
      if (why != null) {
        logger.LogWarning("{Tool}: not confirmed by the user ({Kind}, {Count}): {Why}",
                          toolName, pending.Kind, pending.Count, why);
        // An edit that refused by exception keeps its own words, followed by why nothing
        // went ahead.
        if (refusal != null)
          throw new McpException(NotConfirmed(refusal.Message, why), refusal.InnerException);
        // The closure returned rather than threw: the block's own refusal rides in its
        // result, so the answer is carried onto it whole.
        if (refused != null) return refused(target, why + " " + NothingChanged);
        // With no refused, the result the block returned is handed back unchanged.
        return target;
      }

      logger.LogInformation(
        "{Tool}: running again with the user's yes to {Kind} ({Count}).",
        toolName, pending.Kind, pending.Count);
      // The second pass assembles the final answer itself.
      using (ToolProgress.ContinueAfterSent()) {
        // The consent scope is nested inside ContinueAfterSent, so it is disposed first, as soon
        // as the rerun ends or throws.
        using (ConfirmedByUser.Use(pending.Kind, pending.Count, pending.Targets)) {
          try {
            return attempt();
          } catch (McpException thrown) when (IsSameQuestion(thrown, pending)) {
            throw TargetsChanged(thrown, pending, logger, toolName);
          }
        }
      }
    }

    /// <summary>
    /// The guard for a handler that is awaited and that reports every failure by
    /// McpException the way its edit does.
    ///
    /// attempt runs until the edit asks to stop, the question is asked once, and a yes
    /// reruns attempt with the user's consent behind it. Whatever the edit does not ask
    /// with leaves the block untouched. When the channel cannot ask, the edit's own
    /// refusal leaves as it stood. A run that reports its change in a value rather than
    /// over an exception is the synchronous Run above.
    /// </summary>
    public static Task<T> RunAsync<T>(UserQuestions questions, ILogger logger,
                                      string toolName, Func<Task<T>> attempt) {
      return RunCoreAsync<T>(
        (question, title) => questions.AskYesNoAsync(question, title, false),
        logger, toolName, attempt);
    }

    internal static async Task<T> RunCoreAsync<T>(Func<string, string, Task<QuestionAnswer<bool>>> ask,
                                                  ILogger logger, string toolName,
                                                  Func<Task<T>> attempt) {
      ConfirmRequiredException asked;
      ConfirmPending pending;
      McpException refusal;
      using (var hold = ToolProgress.HoldFinal()) {
        try {
          // A first run that does not ask returns straight away, and the hold is disposed on the
          // way out.
          return await attempt().ConfigureAwait(false);
        } catch (McpException thrown) when (
            (asked = thrown.InnerException as ConfirmRequiredException) != null) {
          pending = new ConfirmPending(asked.Kind, asked.Count, asked.Title, asked.Question,
                                       asked.Targets);
          refusal = thrown;
          hold.Drop();
        }
      }

      QuestionAnswer<bool> answer;
      try {
        answer = await ask(pending.Question, pending.Title).ConfigureAwait(false);
      } catch (InvalidOperationException thrown) {
        // The question could not be asked; this counts as Unavailable.
        logger.LogInformation("{Tool}: the confirmation was not asked for: {Reason}",
                              toolName, thrown.Message);
        // Treating a failed ask as Unavailable lets one path below send the edit's own refusal
        // back out.
        answer = new QuestionAnswer<bool>(QuestionOutcome.Unavailable, false, null, false);
      }
      if (answer.Outcome == QuestionOutcome.Unavailable) {
        // The edit's McpException leaves through as it stood, exactly as the synchronous
        // Run passes it.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(refusal).Throw();
      }

      var why = Why(answer);
      if (why != null) {
        logger.LogWarning("{Tool}: not confirmed by the user ({Kind}, {Count}): {Why}",
                          toolName, pending.Kind, pending.Count, why);
        // refusal is always set here, because the only way past the first block is its catch.
        throw new McpException(NotConfirmed(refusal.Message, why), refusal.InnerException);
      }

      logger.LogInformation(
        "{Tool}: running again with the user's yes to {Kind} ({Count}).",
        toolName, pending.Kind, pending.Count);
      // The second pass assembles the final answer itself.
      using (ToolProgress.ContinueAfterSent()) {
        using (ConfirmedByUser.Use(pending.Kind, pending.Count, pending.Targets)) {
          try {
            return await attempt().ConfigureAwait(false);
          } catch (McpException thrown) when (IsSameQuestion(thrown, pending)) {
            throw TargetsChanged(thrown, pending, logger, toolName);
          }
        }
      }
    }

    /// <summary>
    /// A refusal that asks the same question the one that was answered did, decided by
    /// its kind rather than its text.
    /// </summary>
    private static bool IsSameQuestion(McpException ex, ConfirmPending pending) {
      var asked = ex.InnerException as ConfirmRequiredException;
      return asked != null && string.Equals(asked.Kind, pending.Kind, System.StringComparison.Ordinal);
    }
    /// <summary>
    /// The yes asked about a different set than the one running now (component
    /// ConfirmTargets): nothing was done, and the refusal says the targets changed.
    /// </summary>
    internal static McpException TargetsChanged(McpException ex, ConfirmPending pending,
                                                ILogger logger, string toolName) {
      // IsSameQuestion has already confirmed that the inner exception is a
      // ConfirmRequiredException, so this cast holds.
      var asked = (ConfirmRequiredException)ex.InnerException;
      logger.LogWarning(
        "{Tool}: the targets changed while the question was open ({Kind}: asked about {Asked}, now {Now}); nothing was done.",
        toolName, pending.Kind, pending.Count, asked.Count);
      // Into the prefix rather than the value, so the refusal stays one block and every
      // caller's unwrap still finds the exception under it.
      var prefix = ex.Message.EndsWith(asked.Message, System.StringComparison.Ordinal)
        ? ex.Message.Substring(0, ex.Message.Length - asked.Message.Length)
        : toolName + ": ";
      // pending.Count is what the user said yes to, and asked.Count is what the rerun found.
      var reworded = ConfirmTargets.ChangedRefusal(pending.Count, asked.Count);
      return new McpException(prefix + reworded,
                              new ModelEditValidationException(reworded));
    }

    /// <summary>
    /// The block's refusal followed by why nothing was done, ending with a single
    /// "Nothing was changed."
    /// </summary>
    internal static string NotConfirmed(string refusal, string why) {
      // For example, "Would delete 3 parts. Nothing was changed. " with "The user was asked and
      // declined." gives "Would delete 3 parts. The user was asked and declined. Nothing was
      // changed.", so the closing sentence never appears twice.
      var head = refusal.TrimEnd();
      if (head.EndsWith(NothingChanged, System.StringComparison.Ordinal))
        head = head.Substring(0, head.Length - NothingChanged.Length).TrimEnd();
      return head + " " + why + " " + NothingChanged;
    }

    /// <summary>Why the answer counts as no, or null where it counts as yes.</summary>
    private static string Why(QuestionAnswer<bool> answer) {
      // Only an accepted yes counts as consent. Accepted with a false value is a plain no.
      if (answer.IsAccepted && answer.Value) return null;
      switch (answer.Outcome) {
        case QuestionOutcome.Accepted:
          return "The user was asked and answered no.";
        case QuestionOutcome.Declined:
          return "The user was asked and declined.";
        // Unavailable never reaches this method, because both callers return or throw before it.
        // This branch covers any other outcome.
        default:
          return "The user was asked and gave no answer" +
                 (string.IsNullOrEmpty(answer.Note) ? "." : " (" + answer.Note + ").");
      }
    }

    /// <summary>
    /// The first attempt's own refusal leaves the handler unchanged: nothing waited behind
    /// the edit and nothing was asked.
    /// </summary>
    private static T Fallback<T>(T first, McpException refusal) {
      // A refusal taken from an exception is rethrown as it stood. Otherwise the first run's
      // returned value stands as the answer.
      if (refusal != null)
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(refusal).Throw();
      return first;
    }
  }
}
