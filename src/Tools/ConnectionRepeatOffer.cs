using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
  /// <summary>
  /// Finds out whether what a tool just built already exists in the connection library,
  /// says so in the tool's answer, and counts how often the same connection is built in a
  /// model, so it can be offered for saving, or saved, once it has been built often enough.
  /// </summary>
  internal static class ConnectionRepeatOffer
  {
    /// <summary>The key this puts on a tool's answer: what is saved with the same settings
    /// here or elsewhere, and what exists under the same profiles.</summary>
    public const string ResultKey = "savedConnections";

    /// <summary>No more of each kind than this flows back into one read: the point is to
    /// show that something exists and how it is used, not to list a library.</summary>
    public const int MaxListed = 3;

    /// <summary>No more kinds of build in one plan are looked at than this.</summary>
    public const int MaxGroups = 10;

    /// <summary>
    /// Ambient state for the call currently being served, so a plan's builds, which do
    /// not run as tool calls, are looked at too: Begin opens a scope, NoteStep records
    /// into it, and AfterCallAsync reads it.
    /// </summary>
    private static readonly AsyncLocal<Scope> CurrentScope = new AsyncLocal<Scope>();

    /// <summary>Opens a scope for this call when it is worth looking at: the repeat check
    /// is not off, and the call is a plan or a build that counts.</summary>
    public static Scope Begin(
        IServiceProvider services,
        string tool,
        IDictionary<string, JsonElement> arguments)
    {
      // Any failure here only means no scope, so the call itself runs on unaffected.
      try
      {
        if (tool == null)
          return null;
        var settings = services?.GetService<ConnectionReuseSettings>();
        // When the repeat check is "off", no scope is opened, so NoteStep finds none and nothing
        // is recorded.
        if (settings == null || settings.RepeatSave == "off")
          return null;
        // A plan always opens a scope, because its builds are only known once its steps run. Any
        // other tool opens one only when ConnectionRepeats.Counts accepts it and its arguments.
        if (tool != "obdedor_run_plan" &&
            !(ConnectionRepeats.Counts(tool, ToReadOnly(arguments))))
          return null;
        // The scopes nest. The new scope keeps the one already open, and Dispose puts that one
        // back, so a plan run inside a plan records into its own scope and the outer plan's scope
        // returns when it ends.
        var outer = CurrentScope.Value;
        var scope = new Scope(outer);
        CurrentScope.Value = scope;
        return scope;
      }
      catch (Exception) { return null; }
    }

    /// <summary>What one build of a plan did, for the offer done when the plan returns.</summary>
    public static void NoteStep(string tool, IReadOnlyDictionary<string, JsonElement> arguments)
    {
      try
      {
        var scope = CurrentScope.Value;
        // Steps outside a plan's scope, steps without arguments and steps that do not count are
        // not recorded.
        if (scope == null || arguments == null || !ConnectionRepeats.Counts(tool, arguments))
          return;
        // The arguments are copied into a new dictionary with ordinal keys, so the recorded step
        // keeps the keys and values it had when it ran.
        scope.Steps.Add(
            (tool, (arguments ?? new Dictionary<string, JsonElement>())
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)));
      }
      catch (Exception) { }
    }

    public static async Task<CallToolResult> AfterCallAsync(
        IServiceProvider services,
        Scope scope,
        string tool,
        McpServerTool target,
        IDictionary<string, JsonElement> arguments,
        CallToolResult result)
    {
      var logger = services?.GetService<ILoggerFactory>()?.CreateLogger("ConnectionRepeatOffer");
      try
      {
        var settings = services?.GetService<ConnectionReuseSettings>();
        var library = services?.GetService<ConnectionLibrarySettings>();
        var modelService = services?.GetService<TeklaModelService>();
        if (settings == null || library == null || modelService == null)
          return result;
        var answer = PlanDispatch.FirstObject(result);
        if (answer == null)
          return result;
        var text = result.Content?.OfType<TextContentBlock>().Select(t => t.Text)
                      .FirstOrDefault(t => !string.IsNullOrWhiteSpace(t));
        var summary = PlanSteps.Classify(result.IsError ?? false, text, answer);
        // The answer is left as it was when the call did not classify as "ok" or reports
        // "rolledBack": true, since nothing it built stayed in the model.
        var refused = summary.Item1 != "ok" ||
                      answer.TryGetPropertyValue("rolledBack", out var rb) &&
                      rb is JsonValue jv && jv.TryGetValue(out bool b) && b;
        if (refused)
          return result;
        // Only a single tool call can be a dry run. A plan is always judged as a real build.
        var isDry = tool != "obdedor_run_plan" && target != null &&
                    ModelChangingCalls.EffectiveBool(target, arguments, "dryRun") == true;
        // A plan is judged by the steps its scope recorded. Any other call is one build made of
        // its own arguments.
        var builds = string.Equals(tool, "obdedor_run_plan", StringComparison.Ordinal)
            ? scope.Steps
            : new List<(string Tool, Dictionary<string, JsonElement> Arguments)>
            {
              (tool, arguments?.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal) ??
                     new Dictionary<string, JsonElement>(StringComparer.Ordinal))
            };
        // A plan whose steps recorded nothing leaves the answer as it was.
        if (builds.Count == 0)
          return result;
        var read = ExecuteRead(modelService, library, builds);
        var everything = ConnectionLibraryIndex.ReadAll(library);
        var rows = new JsonArray();
        // The builds are grouped by signature and each group yields at most one block. Groups past
        // the first MaxGroups (10) are not looked at.
        foreach (var group in read.Builds.GroupBy(b => b.Signature).Take(MaxGroups))
        {
          var block = await JudgeAsync(
              services, settings, modelService, library, read,
              group.ToList(), everything, isDry, logger)
            .ConfigureAwait(false);
          if (block != null)
            rows.Add(block);
        }
        if (rows.Count == 0)
          return result;
        // A single block is put on the answer as an object, not as a one-item array. It is cloned
        // because it already belongs to rows, and a JSON node can only have one parent.
        answer[ResultKey] = rows.Count == 1 ? (JsonNode)rows[0].DeepClone() : rows;
        return PostWriteCheck.ReplaceAnswer(result, answer);
      }
      catch (Exception exc)
      {
        // Whatever goes wrong in the check, the tool's own result is returned unchanged. The check
        // only adds to it.
        logger?.LogInformation(
            "The saved-connection check of {Tool} did not run: {Message}",
            tool, exc.Message);
        return result;
      }
    }

    #region the read

    /// <summary>
    /// The library: every store in reach, and what each build was made of. It runs through
    /// the model service, since it reads the model.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static ReadResult ExecuteRead(
        TeklaModelService modelService,
        ConnectionLibrarySettings library,
        List<(string Tool, Dictionary<string, JsonElement> Arguments)> builds)
    {
      return modelService.Execute("saved connections check", model =>
      {
        var scopes = ConnectionLibraryOperations.Scopes(model, library);
        var open = new List<(ConnectionLibraryEntry Entry, ConnectionStoreLocation Where)>();
        // A store that fails to load is left out, and the stores that do load are still compared.
        foreach (var where in scopes.InOrder)
          try
          {
            open.AddRange(ConnectionStore.Load(where)
              .Select(e => (e, where)));
          }
          catch (Exception) { }
        var groups = new List<ReadBuild>();
        foreach (var (tool, arguments) in builds)
        {
          var part = MembersOf(tool, arguments);
          string primaryId = part.Primary;
          var secondaryIds = part.Secondaries;
          // A tool opens its selection when it is given no members: the preset is made of
          // profiles, so these are the members the selection resolves to, as many as the
          // rule allows.
          if (primaryId == null)
          {
            // The rule's MaxSecondaries caps how many selected members become secondaries.
            var rule = ConnectionLibrary.RuleFor(tool);
            var picked = ConnectionLibraryOperations.TryResolveSelection(
                model, rule.MaxSecondaries);
            if (picked != null)
            {
              primaryId = picked.Primary.Guid;
              secondaryIds = picked.Secondaries.Select(s => s.Guid).ToList();
            }
          }
          var primaryProfile = ProfileOf(model, primaryId);
          // A build whose primary member or profile cannot be found is dropped. It is neither
          // counted nor compared.
          if (primaryProfile == null)
            continue;
          // An unresolved secondary gives an empty profile. Equal profiles are merged ignoring
          // case, so two "HEA200" members give one entry.
          var secondaryProfile = ConnectionRepeats.JoinProfiles(
              secondaryIds.Select(s => ProfileOf(model, s) ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase));
          groups.Add(new ReadBuild(
              tool, arguments,
              ConnectionRepeats.Signature(tool, arguments, primaryProfile, secondaryProfile),
              primaryProfile, secondaryProfile,
              primaryId, secondaryIds.FirstOrDefault()));
        }
        return new ReadResult(
            ConnectionLibraryIndex.ModelWords(scopes.ModelName),
            scopes.Folders.LocalFolder, scopes.Project.Path, scopes.InOrder,
            open, groups, scopes.Office);
      });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string ProfileOf(Tekla.Structures.Model.Model model, string id)
    {
      if (string.IsNullOrWhiteSpace(id))
        return null;
      var part = ModelEditOperations.Resolve(model, id, out var failure)
                 as Tekla.Structures.Model.Part;
      if (part == null)
        return null;
      return part.Profile.ProfileString;
    }

    /// <summary>
    /// Which members a tool was pointed at, read from its arguments: a list of ids or a
    /// single id, as text or as a number. The member keys of the tool's library rule say
    /// where they are; the first id under a primary key is the primary member.
    /// </summary>
    internal static (string Primary, List<string> Secondaries) MembersOf(
        string tool, IReadOnlyDictionary<string, JsonElement> arguments)
    {
      var rule = ConnectionLibrary.RuleFor(tool);
      var keys = rule.MemberKeys;
      string primary = null;
      var secondaries = new List<string>();
      foreach (var key in keys)
      {
        if (!(arguments.TryGetValue(key, out var value)) ||
            value.ValueKind == JsonValueKind.Undefined || value.ValueKind == JsonValueKind.Null)
          continue;
        // These keys do not hold member ids.
        if (key == "referencePoint" || key == "inputs" || key == "detailType")
          continue;
        // A number id is kept as its raw text, so 123 becomes "123". Ids of any other kind are
        // dropped.
        var ids = value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Select(Id).Where(i => i != null).Select(i => i).ToList()
            : (Id(value) == null ? new List<string>() : new List<string>(1) { Id(value) });
        // Only the first id under the first primary key that has one becomes the primary, and the
        // other ids in that value are not used. Ids under later primary keys count as secondaries.
        if (primary == null && (key == "primary" || key == "column" || key == "first" ||
                                key == "primaryGuid" || key == "primaryGuids"))
          primary = ids.FirstOrDefault();
        else
          secondaries.AddRange(ids);
      }
      return (primary, secondaries);
    }

    private static string Id(JsonElement value)
    {
      return value.ValueKind == JsonValueKind.Number ? value.GetRawText() :
             value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    #endregion the read

    #region the judgement

    /// <summary>The block for one tool's builds: what the library holds, how often the
    /// build was made in this model, and what follows from the settings.</summary>
    private static async Task<JsonObject> JudgeAsync(
        IServiceProvider services,
        ConnectionReuseSettings settings,
        TeklaModelService modelService,
        ConnectionLibrarySettings library,
        ReadResult read,
        List<ReadBuild> builds,
        List<IndexedConnection> everything,
        bool isDry,
        ILogger logger)
    {
      var first = builds[0];
      // Matches in the stores read for this model count as the saved connection itself.
      var sameInProject = read.Open.Where(o => ConnectionRepeats.SignatureOf(o.Entry) == first.Signature).ToList();
      // Elsewhere: every indexed connection except the scopes already in view, which are
      // where a match counts as a saved connection and must not be listed twice.
      var sameElsewhere = everything
        .Where(c => !read.Scopes.Any(s => string.Equals(
          s.Path, c.Location.Path, StringComparison.OrdinalIgnoreCase)) &&
                      ConnectionRepeats.SignatureOf(c.Entry) == first.Signature).ToList();
      // Same profiles, other numbers: listed for a dry run.
      var sameProfiles = !isDry
          ? new List<IndexedConnection>()
          : everything.Where(c => c.Entry.Tool == first.Tool &&
                       ProfilesEqual(c.Entry.PrimaryProfile, first.PrimaryProfile) &&
                       ProfilesEqual(c.Entry.SecondaryProfile, first.SecondaryProfile) &&
                       ConnectionRepeats.SignatureOf(c.Entry) != first.Signature).ToList();
      var row = new JsonObject();
      var sentences = new List<string>();
      if (sameInProject.Count > 0)
      {
        // A project-scope match is shown under the words naming the model. Other scopes show their
        // scope name.
        row["sameInThisProject"] = Names(sameInProject.Select(o => (o.Entry.Name,
            o.Where.Scope == "project" ? read.Model : o.Where.Scope)));
        sentences.Add("This is the saved connection '" + sameInProject[0].Entry.Name + "': " +
                      "obdedor_apply_connection name=" + sameInProject[0].Entry.Name +
                      " builds it, on many joints too.");
      }
      if (sameElsewhere.Count > 0)
      {
        row["sameInOtherProjects"] = Names(sameElsewhere.Select(c => (c.Entry.Name, c.Project)));
        if (sameInProject.Count == 0)
          sentences.Add("The same connection is saved in " + sameElsewhere[0].Project +
                        " as '" + sameElsewhere[0].Entry.Name + "': obdedor_save_connection " +
                        "fromLibrary=\"" + sameElsewhere[0].Project + ":" +
                        sameElsewhere[0].Entry.Name + "\" brings it here.");
      }
      if (sameProfiles.Count > 0)
      {
        row["sameProfilesOtherNumbers"] = Names(sameProfiles.Select(c => (c.Entry.Name, c.Project)));
        sentences.Add(sameProfiles.Count + " saved connection(s) are for the same profiles " +
                      "with other numbers: obdedor_list_connections scope=everywhere query=" +
                      first.PrimaryProfile + " shows them.");
      }
      // Dry runs are never counted and never lead to an offer or a save.
      if (!isDry)
      {
        // The count is kept per signature in the project folder. builds.Count adds every identical
        // build of this call at once, so a plan with three equal builds adds 3.
        var record = ConnectionRepeats.Note(
            read.ProjectFolder, first.Signature, first.Tool,
            first.PrimaryProfile, first.SecondaryProfile, builds.Count);
        row["builtInThisModel"] = record.Count;
        var decisions = DecisionScope.ForCall("repeatedConnection");
        // A "no" given earlier in this call's decisions is passed on, so Decide can hold back the
        // offer.
        var refused = decisions.Answer(first.Signature, out _) == "no";
        var action = ConnectionRepeats.Decide(
            settings.RepeatSave, settings.RepeatSaveAfter, record.Count,
            record.AskedAtCount, sameInProject.Count > 0 || record.SavedAs != null, refused);
        if (action == RepeatAction.Ask)
          await AskAsync(services, settings, modelService, read, first, record, decisions,
                         first.Signature, row, sentences, logger).ConfigureAwait(false);
        else if (action == RepeatAction.AutoSave)
          Save(services, modelService, read, first, settings.RepeatSaveScope,
               record.Count, row, sentences, automatically: true, logger);
      }
      // A block holding only the count says nothing new, so no block is returned.
      if (row.Count == 0 || (row.Count == 1 && row.ContainsKey("builtInThisModel")))
        return null;
      row["message"] = string.Join(" ", sentences);
      return row;
    }

    private static bool ProfilesEqual(string a, string b)
    {
      return ConnectionRepeats.NormalizeProfile(a) == ConnectionRepeats.NormalizeProfile(b);
    }

    private static JsonArray Names(IEnumerable<(string Name, string Project)> names)
    {
      var array = new JsonArray();
      foreach (var (name, project) in names.Take(MaxListed))
        array.Add(new JsonObject { ["name"] = name, ["project"] = project });
      return array;
    }

    /// <summary>
    /// The user is asked through the question service when there is one: a yes saves, a no
    /// is remembered, and without an answer the agent is told how to ask and save.
    /// </summary>
    private static async Task AskAsync(
        IServiceProvider services,
        ConnectionReuseSettings settings,
        TeklaModelService modelService,
        ReadResult read,
        ReadBuild build,
        ConnectionRepeatRecord record,
        DecisionScope decisions,
        string key,
        JsonObject row,
        List<string> sentences,
        ILogger logger)
    {
      var name = SuggestedName(read, build, settings.RepeatSaveScope);
      var kind = ConnectionRepeats.KindWords(build.Tool, null) + " " +
                 (build.SecondaryProfile == null ? string.Empty : build.SecondaryProfile + " into ") +
                 build.PrimaryProfile;
      var question = string.Format(
          "The same connection ({0}) has now been built {1} times in this model. " +
          "Save it as '{2}', so it can be applied by name and found from other projects?",
          kind, record.Count, name);
      var outcome = DecisionAsk.None;
      var questions = services.GetService<UserQuestions>();
      if (questions != null)
        outcome = await DecisionQuestions.AskAsync(
            questions,
            logger ?? NullLogger.Instance,
            build.Tool,
            decisions,
            new[] { new PendingDecision(key, kind, record.Count) },
            question,
            read.Office != null
                ? new[] { "project", "office", "no" }
                : new[] { "yes", "no" },
            read.Office != null
                ? new[] { "save it for this project", "save it in the office library", "do not save it" }
                : new[] { "save it", "do not save it" },
            "Save this connection?",
            answer => answer == "no")
          .ConfigureAwait(false);
      switch (outcome.Outcome)
      {
        case DecisionOutcome.Answered:
          // "yes" is offered only when there is no office store, and then it saves to the project.
          if (outcome.Answer is "project" or "office" or "yes")
            Save(services, modelService, read, build, scope: outcome.Answer == "office" ? "office" : "project",
                 count: record.Count, row, sentences, automatically: false, logger);
          else
          {
            row["offer"] = "declined";
            sentences.Add("Not saved, as the user asked; this model will not ask about this " +
                          "connection again.");
          }
          break;
        case DecisionOutcome.NoAnswer:
          // The count at which the question was asked is recorded, and Decide receives it later as
          // AskedAtCount.
          ConnectionRepeats.NoteAsked(read.ProjectFolder, key, record.Count);
          row["offer"] = "unanswered";
          sentences.Add(outcome.Note ?? "The user was asked and gave no answer, so nothing was saved.");
          break;
        default:
          // Without a question service the agent is asked to put the question itself. The count is
          // recorded as asked here too.
          ConnectionRepeats.NoteAsked(read.ProjectFolder, key, record.Count);
          row["offer"] = new JsonObject { ["askUser"] = true, ["suggestedName"] = name, ["tool"] = build.Tool };
          sentences.Add("Ask the user: " + question + " On yes: obdedor_save_connection name=" +
                        name + " tool=" + build.Tool + " with this call's arguments without " +
                        "its members and run flags.");
          break;
      }
    }

    private static string SuggestedName(ReadResult read, ReadBuild build, string scope)
    {
      var taken = read.Open.Select(o => o.Entry.Name);
      return ConnectionRepeats.SuggestName(
          build.Tool, build.PrimaryProfile, build.SecondaryProfile, taken);
    }

    private static void Save(
        IServiceProvider services,
        TeklaModelService modelService,
        ReadResult read,
        ReadBuild build,
        string scope,
        int count,
        JsonObject row,
        List<string> sentences,
        bool automatically,
        ILogger logger)
    {
      try
      {
        // The office store is used only when one is set. Otherwise the entry goes to the project
        // scope, and when there is none, First throws and the catch below reports the connection
        // as not saved.
        var target = scope == "office" && read.Office != null
            ? read.Office
            : read.Scopes.First(s => s.Scope == "project");
        var entry = new ConnectionLibraryEntry
        {
          Name = SuggestedName(read, build, scope),
          Tool = ConnectionLibrary.CurrentTool(build.Tool),
          PrimaryProfile = build.PrimaryProfile,
          SecondaryProfile = build.SecondaryProfile,
          Description = ConnectionRepeats.KindWords(build.Tool, null) + ", " +
              (build.SecondaryProfile == null ? string.Empty : build.SecondaryProfile + " into ") +
              build.PrimaryProfile,
          Source = string.Format("{0} after {1} identical builds in {2}",
              automatically ? "Saved automatically" : "Saved on request", count, read.Model),
          SavedUtc = DateTime.UtcNow
        };
        var registry = services.GetRequiredService<ToolGroupRegistry>();
        // Only the portable part of the arguments is stored, and it is checked against the tool's
        // rule before it is saved.
        var portable = JsonSerializer.SerializeToElement(
            ConnectionRepeats.PortableArguments(build.Tool, build.Arguments));
        entry.Arguments = ConnectionLibraryTools.CheckArguments(
            registry, ConnectionLibrary.RuleFor(entry), portable);
        var saved = ConnectionStore.Save(target, entry);
        ConnectionRepeats.NoteSaved(read.ProjectFolder, build.Signature, saved.Entry.Name);
        // The picture is taken now, while the joint and its members are still in the model.
        if (services.GetService<ConnectionReuseSettings>()?.Pictures ?? true)
          if (build.Primary != null && build.Secondary != null)
            ConnectionPictureCapture.FromJoint(
                modelService, target, saved.Entry, build.Primary, build.Secondary, read.Model, logger);
        row["saved"] = new JsonObject
        {
          ["name"] = saved.Entry.Name,
          ["scope"] = target.Scope,
          ["automatically"] = automatically
        };
        sentences.Add(string.Format(
            "Built {0} times the same way, so {1} as '{2}' ({3} library): ",
            count, automatically ? "it was saved automatically" : "it was saved as the user asked",
            saved.Entry.Name, target.Scope) +
            "obdedor_apply_connection name=" + saved.Entry.Name +
            " builds the rest; obdedor_edit_connection renames or changes it.");
        logger?.LogInformation(
            "Connection library {Path}: saved repeated connection '{Name}' ({Tool}) after {Count} builds, automatically={Auto}.",
            saved.Path, saved.Entry.Name, saved.Entry.Tool, count, automatically);
      }
      catch (Exception exc)
      {
        // A failed save leaves the offer marked "notSaved" and puts the reason in the message. The
        // call's answer still goes back.
        row["offer"] = "notSaved";
        sentences.Add("It could not be saved: " + exc.Message);
        logger?.LogInformation("The repeated connection was not saved: {Message}", exc.Message);
      }
    }

    private static IReadOnlyDictionary<string, JsonElement> ToReadOnly(
        IDictionary<string, JsonElement> arguments)
    {
      // null stays null, and a copy with ordinal keys is made otherwise.
      return arguments == null ? null :
          (IReadOnlyDictionary<string, JsonElement>)
          arguments.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
    }

    #endregion the judgement

    #region types

    /// <summary>One tool's build as read: its arguments, signature, profiles and members.</summary>
    private sealed record ReadBuild(
        string Tool, Dictionary<string, JsonElement> Arguments, string Signature,
        string PrimaryProfile, string SecondaryProfile, string Primary, string Secondary);

    /// <summary>
    /// What the library says: words naming the model, the folder next to it, every open
    /// connection with where it was read, and what each build in the plan had in it too.
    /// Office is the office store, when one is set, so a write can say which one it targets.
    /// </summary>
    private sealed record ReadResult(
        string Model,
        string ProjectFolder,
        string ProjectPath,
        IReadOnlyList<ConnectionStoreLocation> Scopes,
        List<(ConnectionLibraryEntry Entry, ConnectionStoreLocation Where)> Open,
        List<ReadBuild> Builds,
        ConnectionStoreLocation Office);

    /// <summary>
    /// The builds of a plan, recorded as they run: a plan's steps do not run as tool calls,
    /// so the call carries a scope while obdedor_run_plan serves it. Dispose restores the scope
    /// that was open before.
    /// </summary>
    internal sealed class Scope : IDisposable
    {
      private readonly Scope _previous;

      public Scope(Scope previous)
      {
        _previous = previous;
        Steps = new List<(string Tool, Dictionary<string, JsonElement> Arguments)>();
      }

      public List<(string Tool, Dictionary<string, JsonElement> Arguments)> Steps { get; }

      public void Dispose()
      {
        // This sets the scope back to the previous one and does not check which scope is current,
        // so scopes have to be disposed in the reverse order they were opened.
        CurrentScope.Value = _previous;
      }
    }

    #endregion
  }
}
