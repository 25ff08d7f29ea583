using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Services;

/// <summary>
/// Asks the person a structured question mid-run, through the client's own
/// dialog, and brings the answer back as a value the tool branches on.
///
/// <para>Server initiated elicitation: the server sends elicitation/create
/// with a flat schema and the client renders its UI: tickboxes, dropdowns, a
/// number field. The person does not type a reply into the chat, so there is
/// nothing to parse and nothing to misread.</para>
/// <para>Every refusal to answer is a normal return value rather than an
/// exception: the person may decline, cancel, or the client may not offer
/// elicitation at all. The caller is expected to pick the conservative branch
/// on anything but an accepted answer.</para>
/// </summary>
public sealed class UserQuestions
{
    /// <summary>Quiet time before an unanswered question gives up.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

    private const string Field = "answer";

    private readonly TeklaGate gate;
    private readonly ClientFeatures features;
    private readonly ILogger<UserQuestions> logger;

    /// <summary>Builds the surface directly; tools receive it from DI.</summary>
    /// <param name="gate">Lets a question refuse to be asked while the calling
    /// thread holds the model: waiting for a person there would serialise
    /// every other tool behind the person.</param>
    /// <param name="features">The client's declared capabilities.</param>
    /// <param name="logger">Carries the audit trail.</param>
    public UserQuestions(TeklaGate gate, ClientFeatures features, ILogger<UserQuestions> logger)
    {
        this.gate = gate;
        this.features = features;
        this.logger = logger;
    }

    /// <summary>Whether a question could be asked right now: a session exists,
    /// the client declared elicitation, and nothing holds the model.</summary>
    public bool CanAsk
    {
        get
        {
            // Outside a tool call Current is null, so CanAsk is false rather than throwing.
            McpServer server = ToolCallContext.Current?.Server;
            features.Observe(server);
            // A true result can still end as Unavailable or Cancelled when asked; callers must
            // handle every outcome anyway.
            return server is not null && features.CanElicit && !gate.IsHeldByCurrentThread;
        }
    }

    /// <summary>Asks for one of two answers. Unchecked is a definite no, which
    /// the tools use as their old default; declining, cancelling and no answer
    /// all come back as the matching outcome instead.</summary>
    public Task<QuestionAnswer<bool>> AskYesNoAsync(
        string question,
        string title = null,
        bool? defaultAnswer = null,
        McpServer server = null,
        CancellationToken cancellationToken = default)
    {
        ElicitRequestParams.BooleanSchema schema = new ElicitRequestParams.BooleanSchema
        {
            Title = title ?? "Answer",
            Description = "Yes (ticked) or no.",
            Default = defaultAnswer,
        };
        return AskAsync(question, "yesNo", schema, server, cancellationToken, value =>
        {
            // Only a JSON true or false is accepted; a string such as "true" or a number is
            // treated as no usable answer.
            if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return (false, false, null);
            return (true, value.GetBoolean(), value.GetBoolean() ? "yes" : "no");
        });
    }

    /// <summary>Asks for one of a short list of concrete choices. Returns the
    /// chosen name, which is one the tool knows rather than free text it has
    /// to interpret. The value is always the option string, and an option the
    /// tool did not offer is rejected.</summary>
    public Task<QuestionAnswer<string>> AskChoiceAsync(
        string question,
        IReadOnlyList<string> options,
        IReadOnlyList<string> labels = null,
        string title = null,
        string defaultOption = null,
        McpServer server = null,
        CancellationToken cancellationToken = default)
    {
        // The 2..50 bound is checked before anything is sent; one option would not be a choice.
        if (options is null || options.Count < 2 || options.Count > 50)
            throw new ArgumentException("A choice needs 2 to 50 options.");
        if (labels is not null && labels.Count != options.Count)
            throw new ArgumentException("labels must have one entry per option.");

        // With labels, each option goes out as Const with its label as Title; the reply still
        // carries the option string, which is what the reader checks.
        ElicitRequestParams.PrimitiveSchemaDefinition schema = labels is null
            ? new ElicitRequestParams.UntitledSingleSelectEnumSchema
            {
                Title = title ?? "Choice",
                Enum = options.ToList(),
                Default = defaultOption,
            }
            : new ElicitRequestParams.TitledSingleSelectEnumSchema
            {
                Title = title ?? "Choice",
                OneOf = options.Select((o, i) => new ElicitRequestParams.EnumSchemaOption
                {
                    Const = o,
                    Title = labels[i],
                }).ToList(),
                Default = defaultOption,
            };

        return AskAsync(question, "choice", schema, server, cancellationToken, value =>
        {
            string picked = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            // Ordinal comparison, so a reply differing only in case from an offered option is
            // rejected.
            if (picked is null || !options.Contains(picked, StringComparer.Ordinal))
                return (false, null, null);
            return (true, picked, picked);
        });
    }

    /// <summary>Asks for a number.</summary>
    public Task<QuestionAnswer<double>> AskNumberAsync(
        string question,
        double? minimum = null,
        double? maximum = null,
        double? defaultValue = null,
        string title = null,
        string unit = null,
        McpServer server = null,
        CancellationToken cancellationToken = default)
    {
        ElicitRequestParams.NumberSchema schema = new ElicitRequestParams.NumberSchema
        {
            Title = title ?? "Value",
            Description = unit is null ? null : $"In {unit}.",
            Minimum = minimum,
            Maximum = maximum,
            Default = defaultValue,
        };
        return AskAsync(question, "number", schema, server, cancellationToken, value =>
        {
            // Range checks are repeated here because the client's honouring of Minimum and Maximum
            // is not relied on; NaN and infinities are rejected outright.
            if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double number)
                || double.IsNaN(number) || double.IsInfinity(number))
                return (false, 0d, null);
            if (minimum is { } low && number < low)
                return (false, 0d, null);
            if (maximum is { } high && number > high)
                return (false, 0d, null);
            // "R" with the invariant culture writes a value that parses back to the same double,
            // for example 2.5 stays "2.5" under any locale.
            return (true, number, number.ToString("R", CultureInfo.InvariantCulture));
        });
    }

    /// <summary>Sends one question to the client and turns its reply into an
    /// answer through <paramref name="read"/>.</summary>
    private async Task<QuestionAnswer<T>> AskAsync<T>(
        string question,
        string kind,
        ElicitRequestParams.PrimitiveSchemaDefinition schema,
        McpServer server,
        CancellationToken cancellationToken,
        Func<JsonElement, (bool ok, T value, string text)> read)
    {
        if (string.IsNullOrWhiteSpace(question))
            throw new ArgumentException("The question is empty.");
        // Checked before anything is sent, so a misuse fails loudly at once instead of blocking
        // other tool calls for up to the full Timeout.
        if (gate.IsHeldByCurrentThread)
            throw new InvalidOperationException("A question to the user was asked while holding the Tekla gate (inside Execute or TeklaGate.Run). Leave the gate first, ask, then enter it again and re-check before acting: waiting for a person while holding it blocks every other tool call.");

        ToolCallContext context = ToolCallContext.Current;
        server ??= context?.Server;
        // Observe runs before CanElicit is read, and again when a server is passed in explicitly,
        // so the capability check reflects the session actually used.
        features.Observe(server);

        Stopwatch clock = Stopwatch.StartNew();
        // No session or no declared elicitation is returned as Unavailable rather than thrown, and
        // is still recorded, so the audit shows questions that could not be put.
        if (server is null || !features.CanElicit)
            return Record(question, kind, new QuestionAnswer<T>(QuestionOutcome.Unavailable, default,
                server is null ? "No client session to ask through." : "The client did not declare elicitation."), null, clock);

        // The schema is flat with one required property named Field; the reply is read back under
        // the same key, so both places must use the same constant.
        ElicitRequestParams request = new ElicitRequestParams
        {
            Message = question,
            RequestedSchema = new ElicitRequestParams.RequestSchema
            {
                Properties = new Dictionary<string, ElicitRequestParams.PrimitiveSchemaDefinition>
                {
                    [Field] = schema,
                },
                Required = new List<string> { Field },
            },
        };

        InstanceGuard.NoteAsked();

        // Two tokens: one for shutdown and the call being cancelled, one for
        // the quiet timeout, so a timeout is reported as such instead of as a
        // cancellation.
        using CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timer counts from here and covers only the wait for the client, not building the
        // request.
        limit.CancelAfter(Timeout);

        ElicitResult result;
        using (ParallelCalls.WaitingForUser())
        {
            try
            {
                // Two catches below tell the timeouts apart. If limit fired but the caller's token
                // did not, the CancelAfter timer ran out, so the answer carries TimedOut; if the
                // caller's token fired, it is an ordinary cancellation.
                result = await server.ElicitAsync(request, limit.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return Record(question, kind, new QuestionAnswer<T>(QuestionOutcome.Cancelled, default,
                    FormattableString.Invariant($"No answer within {Timeout.TotalSeconds:0} s."), TimedOut: true), null, clock);
            }
            catch (OperationCanceledException)
            {
                return Record(question, kind, new QuestionAnswer<T>(QuestionOutcome.Cancelled, default, "The call was cancelled."), null, clock);
            }
            catch (Exception ex)
            {
                // Any other failure from the client becomes Unavailable, so the tool takes its
                // fallback instead of failing the whole call.
                logger.LogWarning("Elicitation failed ({Type}: {Message}); the tool falls back to its usual question.",
                    ex.GetType().Name, ex.Message);
                return Record(question, kind, new QuestionAnswer<T>(QuestionOutcome.Unavailable, default,
                    "The client failed the question: " + ex.Message), null, clock);
            }
        }

        // Client action strings are compared after trimming and lower-casing, so "Accept" or "
        // decline " still count; a null action falls through to Cancelled below.
        string action = result.Action?.Trim().ToLowerInvariant();
        if (action == "accept" &&
            result.Content is not null && result.Content.TryGetValue(Field, out JsonElement value))
        {
            (bool ok, T parsed, string text) = read(value);
            if (ok)
                return Record(question, kind, new QuestionAnswer<T>(QuestionOutcome.Accepted, parsed), text, clock);
        }

        // Reached only when the answer was not accepted with a usable value. An "accept" whose
        // field is absent or rejected by read lands here as Cancelled, so a malformed reply never
        // looks like a real answer or a deliberate decline.
        QuestionOutcome outcome = action switch
        {
            "accept" => QuestionOutcome.Cancelled, // accepted but no usable value: treat as no answer
            "decline" => QuestionOutcome.Declined,
            _ => QuestionOutcome.Cancelled,
        };
        return Record(question, kind, new QuestionAnswer<T>(outcome, default, outcome == QuestionOutcome.Declined
            ? "The user declined to answer." : outcome == QuestionOutcome.Cancelled && action == "accept"
                ? "The answer was missing or not valid." : "The user dismissed the question."), null, clock);
    }

    /// <summary>Writes one question into the call's audit. Never throws.</summary>
    private QuestionAnswer<T> Record<T>(string question, string kind,
        QuestionAnswer<T> answer, string text, Stopwatch clock)
    {
        // Recording must not turn an answer into an exception; any failure here is swallowed and
        // the answer is returned unchanged.
        try
        {
            // A timeout is logged as "timedOut" although its Outcome is Cancelled, so the audit
            // keeps the two apart.
            string outcome = answer.TimedOut ? "timedOut" : answer.Outcome.ToString().ToLowerInvariant();
            // Questions longer than 300 characters are cut to their first 300 plus "...", keeping
            // audit and log entries bounded.
            string shown = question.Length > 300 ? question.Substring(0, 300) + "..." : question;
            ToolCallContext.Current?.Call?.AddElicited(new ElicitedEntry(shown, kind, outcome, text, clock.ElapsedMilliseconds));
            if (answer.Outcome == QuestionOutcome.Declined)
                logger.LogWarning("The user declined a question ({Kind}): {Question}", kind, shown);
            else
                logger.LogInformation("Asked the user ({Kind}, {Ms} ms): {Question} -> {Outcome}{Answer}",
                    kind, clock.ElapsedMilliseconds, shown, outcome, text is null ? string.Empty : ": " + text);
        }
        catch (Exception)
        {
        }
        return answer;
    }
}
