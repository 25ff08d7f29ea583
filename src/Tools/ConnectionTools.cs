/*
 * Reports and changes which Tekla Structures instance this MCP server works with, and exposes the
 * basic model-info, selection and commit tools. GetConnectionStatus gathers the connection state,
 * instance snapshot, version binding, edition and licence into one DTO. BindInstance wraps Bind in
 * a confirmation step and the output runner. Bind checks the selector and resolves the target from
 * a fresh snapshot, then takes one of three paths: a host that took over the channel, the hub
 * (switching the current model), or a restart through the relay. IsBound is the shared test for
 * which instance is pinned, and RepinnedText is the shared re-pin wording. The model-info,
 * selection and commit tools delegate their work to the injected TeklaModelService.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Licensing;

namespace TeklaMcpServer.Tools
{
	/// <summary>
	/// Server-level connection tools: binding this session to another Tekla instance.
	/// </summary>
	[McpServerToolType]
	public sealed class ConnectionTools
	{
		/// <summary>
		/// Injected service behind the status, model-info, reference-model, selection and commit
		/// tools; the bind path never touches it.
		/// </summary>
		private readonly TeklaModelService modelService;
		/// <summary>
		/// Only handed to ConfirmQuestion.Run, so that BindInstance can put its confirmation
		/// question to the user.
		/// </summary>
		private readonly UserQuestions questions;
		private readonly ILogger<ConnectionTools> logger;
		/// <summary>
		/// Passed as the tool name to the confirm and output runners and to every RequestRebind
		/// call. The McpServerTool attribute on BindInstance spells the same text as a literal, so
		/// a rename must change both.
		/// </summary>
		private const string BindToolName = "obdedor_bind_instance";

		public ConnectionTools(TeklaModelService modelService, UserQuestions questions, ILogger<ConnectionTools> logger)
		{
			this.modelService = modelService;
			this.questions = questions;
			this.logger = logger;
		}

		[McpServerTool(Name = "obdedor_get_connection_status", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
		[Description("Checks whether this server is connected to a running Tekla Structures with a model open, and why not: " +
			"{connected, message, model (when connected: name, path, north direction, current phase, sharing: what obdedor_get_model_info returns), " +
			"verdict (match, mismatch, not-running, other-session, instance-closed, instance-restarted, unbound, stale, unknown), " +
			"restart (a Tekla restarted onto this server's channel: action restarting/refused/pending, closedPid, hostPid, both models), " +
			"unbound (started with no Tekla running: action waiting/pending/restarting/refused), versionMismatch, " +
			"bound (the Tekla version and instance pid this server bound to at start), " +
			"instances (every Tekla Structures instance in this session: pid, version, session, model from its window title, bound), runningTekla, " +
			"selfRestart, serverPid, underRelay, otherServers, " +
			"edition (Diamond, Graphite, Carbon, Trial or unknown, version, what it lacks: those tools are refused)}. " +
			"A server bound to another version restarts itself when it can; then call again in a few seconds. " +
			"obdedor_bind_instance switches to another instance.")]
		public ConnectionStatusDto GetConnectionStatus(
			[Description("Also ask each instance which model it has open (one short probe process each, up to 10 s); the window title is a guess.")] bool verify = false)
			=> OutputToolRunner.Run(logger, "obdedor_get_connection_status", () =>
			{
				// Read once, so that the message, the model and PinnedToTekla in the result all
				// come from the same reading.
				ConnectionState state = ConnectionState.Read(modelService);
				TeklaConfigurationInfo edition = modelService.TryReadConfiguration();
				// The relay pid being present means the server can restart itself; the result
				// reports this as UnderRelay.
				bool restartable = InstanceGuard.RelayPid != null;
				RestartVerdict bindRestart = InstanceGuard.CurrentRestart();
				UnboundVerdict unboundStart = InstanceGuard.CurrentUnboundRestart();
				BoundTekla bound = TeklaVersionBinding.Bound;
				// Taken with no argument here, whereas Bind passes TimeSpan.Zero. The verify step
				// and the instance list below both work on this same snapshot's list.
				InstanceSnapshot probe = InstanceGuard.Snapshot();
				// The Verified* and VerifyError fields copied into each instance DTO below are
				// read from these same entries after this call. Without verify, WindowTitle is
				// left out of the result.
				if (verify) InstanceProbe.VerifyAll(probe.Instances, TeklaVersionBinding.Bound.BinPath);
				IReadOnlyList<TeklaInstance> instances = probe.Instances;
				string verdict;
				// The InstanceStanding's own Verdict, Restart and Unbound take precedence, through
				// ??, over the out verdict and the VerdictMessages fallbacks used in the
				// constructor call.
				InstanceStanding standing = InstanceGuard.Describe(state, out verdict);
				string versionMismatchMessage = VersionBindingMessage.Tool(bound, instances, InstanceGuard.Opaque(probe));
				LicenceSummaryDto licence = LicenceSummary(Licence.Current);
				string licenceNotes = Licence.HandIssuedWins();
				ModelInfoDto model = state.Connection;
				// The running-Tekla list is only reported when the state is pinned to Tekla;
				// otherwise that field of the result is null.
				IReadOnlyList<RunningTekla> running = state.PinnedToTekla ? state.RunningTekla : null;
				// In each instance DTO, the channel version is preferred over the exe version.
				// MatchedBy appears only when the host is unknown, and BoundByServers is null
				// rather than an empty list. WithUpgradeState then adds the licence, and the
				// with-expression adds the edition and relay pid.
				return new ConnectionStatusDto(
					standing.Connected,
					state.Message,
					model,
					standing.Verdict ?? verdict,
					standing.Restart ?? VerdictMessages.RestartStatus(bindRestart, unboundStart),
					standing.Unbound ?? VerdictMessages.UnboundStatus(unboundStart),
					InstanceGuard.VersionMismatch(bound, instances, InstanceGuard.Opaque(probe)),
					VerdictMessages.Bound(bound),
					instances.Select(i => new TeklaInstanceDto(
							i.Pid, i.ChannelVersion ?? i.ExeVersion, i.ChannelSession,
							i.ModelName, i.ModelPath,
							IsBound(i, bound), i.Supported, i.Stale)
						{
							VerifiedModel = i.VerifiedModelName,
							VerifiedModelPath = i.VerifiedModelPath,
							VerifyError = i.VerifyError,
							WindowTitle = verify ? i.WindowTitle : null,
							PidSuffixed = i.PidSuffixed,
							MixedFamilies = i.MixedFamilies,
							MatchedBy = i.HostUnknown ? i.HostMatchedBy : null,
							HostReadFailure = i.HostReadFailure,
							BoundByServers = i.BoundByServers is { Count: > 0 } claims ? claims : null
						})
						.ToList(),
					running == null ? null : running.Select(r =>
							new RunningTeklaDto(r.Pid, r.SessionId, r.SameSession, r.Version, r.Path))
						.ToList(),
					Process.GetCurrentProcess().Id,
					HubChildMode.Active,
					UnderRelay: restartable,
					OtherServers: standing.OtherServers).WithUpgradeState(licence, licenceNotes) with { Edition = TeklaConfiguration.Dto(edition), RelayPid = InstanceGuard.RelayPid };
			});

		/// <summary>The licence as the connection status reports it.</summary>
		private static LicenceSummaryDto LicenceSummary(LicenceStatus licence)
		{
			// The licence standing is worked out against the current UTC time. An empty standing
			// text becomes a null Standing. With no payload, kind, company, updates date, expiry
			// and account are all null. Expires is written as an invariant-culture UTC timestamp
			// ending in Z.
			LicenceStanding standing = LicenceStanding.Of(licence, DateTime.UtcNow);
			return new LicenceSummaryDto(licence.Payload?.Kind, licence.Payload?.Company,
					licence.Payload == null ? null : LicenceDates.Text(licence.Payload.UpdatesUntil),
					licence.Valid, licence.Reason)
				{ Standing = standing.Text.Length > 0 ? standing.Text : null, DaysLeft = standing.DaysLeft,
					Expires = licence.Payload?.ExpiresUtc?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
					Account = licence.Payload?.Account, AccountState = standing.AccountState };
		}

		/// <summary>Is this list entry the pinned instance?</summary>
		private static bool IsBound(TeklaInstance instance, BoundTekla bound)
		{
			// The pid must match, and so must the process start time, so a later process that
			// reuses the pid does not count. Sessions are compared only when both are known. A
			// null HostPid is never bound. Example: bound pid 4711 with the same start and an
			// instance session of null gives true; pid 4711 started later gives false.
			return bound.HostPid != null && bound.HostPid == instance.Pid && InstanceSelector.SameStart(instance.ProcessStartUtc, bound.HostStartUtc)
				&& (instance.ChannelSession == null || bound.ChannelSession == null || instance.ChannelSession == bound.ChannelSession);
		}

		/// <summary>
		/// ConfirmQuestion.Run is the outermost wrapper. The ConfirmRequiredException that Bind
		/// throws carries the key "bindInstance", the count 1, a title and the question text.
		/// </summary>
		[ToolSearchTerms("two Tekla instances, switch to the other Tekla, work in the other model, which Tekla is this server connected to, connect to the second Tekla Structures, choose the Tekla instance")]
		[McpServerTool(Name = "obdedor_bind_instance", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
		[Description("Binds this server to another Tekla Structures instance running in this Windows session (two can run side by side): " +
			"give ONE of pid, model, path or session (obdedor_get_connection_status lists the instances). The server answers, then restarts bound " +
			"to it (the restart relay; a few seconds): ids and GUIDs from the old model do not apply, uncommitted changes stay pending there. " +
			"Two instances with the same model name: give pid or path. The same instance: no restart. With one server per model (teklaModel offered " +
			"on the tools) nothing restarts: it becomes the current model, the one calls without teklaModel go to. " +
			"A process that took this server's channel after its Tekla closed: this server restarts bound to it (also under the hub). " +
			"Returns {changed, dryRun, from, to, targetPid, selector, message}.")]
		public BindInstanceResultDto BindInstance(
			[Description("Process id of the TeklaStructures.exe to bind to.")] int? pid = null,
			[Description("Model name open in it (follows that model across restarts).")] string model = null,
			[Description("Model folder open in it (follows that model).")] string path = null,
			[Description("Channel session (\"Console-4711\").")] string session = null,
			[Description("Only say what would happen.")] bool dryRun = false,
			[Description("Required to switch; else a client that can ask asks the user.")] bool confirm = false)
			=> ConfirmQuestion.Run(questions, logger, ConnectionTools.BindToolName,
				() => OutputToolRunner.Run(logger, ConnectionTools.BindToolName,
					() => Bind(pid, model, path, session, dryRun, confirm)));

		/// <summary>Selector validity first, so a typo says so instead of asking about a switch.</summary>
		internal static BindInstanceResultDto Bind(int? pid, string model, string path, string session, bool dryRun, bool confirm)
		{
			// Keeps only the non-blank selectors, with the pid formatted in the invariant culture.
			// Example: pid=4711 with model="" gives one entry, "pid"; pid=4711 with model="Tower"
			// gives two, and the call throws.
			var given = new[]
				{
					(key: "pid", value: pid == null ? null : pid.Value.ToString(CultureInfo.InvariantCulture)),
					(key: "model", value: model), (key: "path", value: path), (key: "session", value: session)
				}
				.Where(g => !string.IsNullOrWhiteSpace(g.value))
				.ToList();
			// Zero or several selectors fail here, before any snapshot is taken or anything
			// changes.
			if (given.Count != 1)
			{
				throw new ArgumentException("Give exactly one of pid, model, path or session (obdedor_get_connection_status lists the instances). Nothing was changed.");
			}
			// Builds text such as "model:Tower" from the single selector, with its value trimmed.
			// A null spec reports the parser's problem, or a generic text when the parser gives
			// none.
			InstanceSelectorSpec spec = InstanceSelector.Parse(given[0].key + ":" + given[0].value.Trim(), out string spec_problem);
			if (spec == null)
			{
				throw new ArgumentException((spec_problem ?? "Unreadable selector.") + " Nothing was changed.");
			}
			// A fresh snapshot (TimeSpan.Zero), so the target is resolved against the instances
			// running now.
			InstanceSnapshot snapshot = InstanceGuard.Snapshot(TimeSpan.Zero);
			IReadOnlyList<TeklaInstance> running = snapshot.Instances;
			InstanceResolution resolution = InstanceSelector.Resolve(spec, running);
			TeklaInstance target = resolution.Instance;
			if (target == null)
			{
				throw new ArgumentException(resolution.Problem + " Nothing was changed.");
			}
			// The instance was found through a published channel session, but it has no process
			// id, so there is nothing to bind to by process. The message points to the
			// configuration setting and lists what is running.
			if (target.Pid == null)
			{
				throw new ArgumentException("Channel session " + target.ChannelSession + " is published, but its host process could not be read and no running Tekla Structures could be matched to it, so this tool cannot bind to it. Set teklaInstance to session:" + target.ChannelSession +
					" in config.json (or TEKLA_MCP_TEKLA_INSTANCE) and restart the MCP server." +
					InstanceSelector.Running(running) + " Nothing was changed.");
			}
			BoundTekla bound = TeklaVersionBinding.Bound;
			// The takeover case comes before the hub and relay paths. It applies only when the
			// current restart verdict says Restarted and its host pid and start time match the
			// target.
			if (InstanceGuard.CurrentRestart() is { Restarted: true } took_over && took_over.HostPid == target.Pid
				&& InstanceSelector.SameStart(took_over.HostStartUtc, target.ProcessStartUtc))
			{
				return ConnectionTools.BindToRestartedHost(spec, target, bound, dryRun, confirm);
			}
			// The hub path needs both hub child mode and a relay pid; with only one of them, the
			// plain restart path below runs.
			if (HubChildMode.Active && InstanceGuard.RelayPid != null)
			{
				return BindUnderHub(spec, target, snapshot, bound, dryRun, confirm);
			}
			TeklaInstance currentInstance = running.FirstOrDefault(i => ConnectionTools.IsBound(i, bound));
			// The "from" text is the bound instance, if one is still in the list; otherwise "no
			// instance" when nothing was pinned, or the pinned pid marked as not running.
			string from = currentInstance?.Describe()
				?? (bound.HostPid == null ? "no instance" : "pid " + bound.HostPid + " (not running now)");
			// The selector is kept only when the spec names a model, so that the rebind follows
			// that model. Pid and session binds report "pid:N" instead and pass a null selector to
			// RequestRebind.
			string selector = spec.NamesModel ? spec.Text : null;
			// Already bound: the result has changed=false and nothing restarts. The pin is
			// refreshed only on a real call, and the reply reports the spec text as its selector.
			if (ConnectionTools.IsBound(target, bound))
			{
				if (!dryRun)
				{
					// Same instance again (possibly re-picked by pid): make the pin take.
					InstanceGuard.Repin(spec);
				}
				return new BindInstanceResultDto(false, dryRun, from, target.Describe(),
						"Already bound to " + target.Describe() + "; nothing restarts." + RepinnedText(target, spec, dryRun))
					{ TargetPid = target.Pid, Selector = spec.Text };
			}
			// One consequence text is shared by the dry-run answer, the confirmation question and
			// the success message.
			string restartConsequence = "Ids and GUIDs read from " + (currentInstance?.ModelName ?? "the current model") +
				" do not apply there, and changes not committed stay pending in " +
				(currentInstance != null ? "pid " + currentInstance.Pid : "the old instance") + ".";
			// The dry run answers before the relay and confirmation checks. It still warns when
			// the real call would be refused for lack of a relay.
			if (dryRun)
			{
				return new BindInstanceResultDto(false, true, from, target.Describe(),
						"Would restart this server bound to " + target.Describe() + " (now " + from + "). " + restartConsequence +
						(InstanceGuard.RelayPid == null ? " This server runs without the restart relay, so the real call is refused: set teklaInstance and restart the client." : string.Empty))
					{ TargetPid = target.Pid, Selector = selector ?? ("pid:" + target.Pid) };
			}
			// Without a relay the server cannot restart itself, so the call is refused, with the
			// setting to use instead.
			if (InstanceGuard.RelayPid == null)
			{
				throw new ArgumentException("This server runs without the restart relay (monitor.restartableServers or TEKLA_MCP_RELAY is off), so it cannot switch while it runs. Set teklaInstance to pid:" + target.Pid +
					" (or model:/path:) in config.json, or TEKLA_MCP_TEKLA_INSTANCE, and restart the MCP client. Nothing was changed.");
			}
			// Either confirm=true or an earlier user confirmation covered by
			// ConfirmedByUser.Covers("bindInstance", 1) lets the call through. The same key and
			// count go into the exception.
			if (!confirm && !ConfirmedByUser.Covers("bindInstance", 1))
			{
				throw new ConfirmRequiredException("Switching the Tekla Structures instance needs confirm=true (the server restarts bound to " + target.Describe() + "). Nothing was changed.",
					"bindInstance", 1,
					"Switch Tekla instance", "Switch this session from " + from + " to " + target.Describe() + "? The server restarts; " + restartConsequence);
			}
			// The restart is requested only after every check has passed. If the request fails,
			// nothing has changed; if it succeeds, the reply has changed=true and tells the client
			// to call again.
			if (!InstanceGuard.RequestRebind(target, selector, ConnectionTools.BindToolName, "obdedor_bind_instance " + spec.Text, out string error))
			{
				throw new InvalidOperationException("The restart could not be asked for: " + error + ". Nothing was changed.");
			}
			return new BindInstanceResultDto(true, false, from, target.Describe(),
					"The server restarts now bound to " + target.Describe() + "; call again in a few seconds (the calls running now finish first). " + restartConsequence)
				{ TargetPid = target.Pid, Selector = selector ?? ("pid:" + target.Pid) };
		}

		/// <summary>
		/// The bind for a server whose host Tekla closed: it restarts bound to the Tekla
		/// that took the channel.
		/// </summary>
		private static BindInstanceResultDto BindToRestartedHost(InstanceSelectorSpec spec, TeklaInstance target, BoundTekla bound, bool dryRun, bool confirm)
		{
			// The takeover path runs the same steps in the same order as Bind: dry run, relay
			// check, confirmation, restart request. Its texts name the closed pid.
			string from = "pid " + bound.HostPid + " (closed)";
			string selector = spec.NamesModel ? spec.Text : null;
			// One reason text is shared by the dry-run answer, the refusal and the success
			// message.
			string reason = "it took this server's channel when pid " + bound.HostPid + " closed, and a server cannot work with a new Tekla Structures process in place";
			string consequence = "Ids and GUIDs read from the model of pid " + bound.HostPid + " do not apply there.";
			if (dryRun)
			{
				return new BindInstanceResultDto(false, true, from, target.Describe(),
						"Would restart this server bound to " + target.Describe() + " (" + reason + "). " + consequence +
						(InstanceGuard.RelayPid == null ? " This server runs without the restart relay, so the real call is refused: set teklaInstance and restart the client." : string.Empty))
					{ TargetPid = target.Pid, Selector = selector ?? ("pid:" + target.Pid) };
			}
			if (InstanceGuard.RelayPid == null)
			{
				throw new ArgumentException("This server runs without the restart relay (monitor.restartableServers or TEKLA_MCP_RELAY is off), so it cannot switch to " + target.Describe() + " while it runs (" + reason + "). Set teklaInstance to pid:" + target.Pid +
					" (or model:/path:) in config.json, or TEKLA_MCP_TEKLA_INSTANCE, and restart the MCP client. Nothing was changed.");
			}
			if (!confirm && !ConfirmedByUser.Covers("bindInstance", 1))
			{
				throw new ConfirmRequiredException("Working with " + target.Describe() + " needs confirm=true (this server was bound to pid " + bound.HostPid + ", which has closed; it restarts bound to the new process). Nothing was changed.",
					"bindInstance", 1,
					"Switch Tekla instance", "Work with " + target.Describe() + " from now on? This server was bound to pid " + bound.HostPid + ", which has closed; it restarts bound to the new process. " + consequence);
			}
			// The request note adds the closed pid to the spec text. A failed request throws, as
			// in Bind.
			if (!InstanceGuard.RequestRebind(target, selector, ConnectionTools.BindToolName, "obdedor_bind_instance " + spec.Text + " (pid " + bound.HostPid + " closed; it took the channel)", out string error))
			{
				throw new InvalidOperationException("The restart could not be asked for: " + error + ". Nothing was changed.");
			}
			return new BindInstanceResultDto(true, false, from, target.Describe(),
					"This server restarts now bound to " + target.Describe() + " (" + reason + "): call again in a few seconds. " + consequence)
				{ TargetPid = target.Pid, Selector = selector ?? ("pid:" + target.Pid) };
		}

		/// <summary>
		/// The bind under the build hub: switching the current model, with both servers
		/// kept running and reachable per call via teklaModel.
		/// </summary>
		private static BindInstanceResultDto BindUnderHub(InstanceSelectorSpec spec, TeklaInstance target, InstanceSnapshot snapshot, BoundTekla bound, bool dryRun, bool confirm)
		{
			// The hub status can be null. The current pid then falls back to the bound host pid
			// instead of the hub's CurrentTeklaPid.
			HubStatusDto hub = HubChildMode.HubStatus();
			int? currentPid = hub == null ? (int?)bound.HostPid : hub.CurrentTeklaPid;
			TeklaInstance currentInstance = currentPid == null ? null : snapshot.Instances.FirstOrDefault(i => i.Pid == currentPid);
			// When there is no current pid, the hub's CurrentGone note, if any, goes into the
			// "from" text.
			string from = currentInstance?.Describe()
				?? (currentPid == null ? (hub?.CurrentGone is { } gone ? "none (" + gone + ")" : "no instance") : "pid " + currentPid + " (not running now)");
			string selector = spec.NamesModel ? spec.Text : null;
			// A hub child already serving the target, matched by Tekla pid and process start time.
			// It decides both the server-limit check and the wording.
			HubChildDto serving = hub == null ? null : hub.Children.FirstOrDefault(c => c.TeklaPid == target.Pid
				&& InstanceSelector.SameStart(c.TeklaStartUtc, target.ProcessStartUtc));
			// The re-pin happens before the confirmation check. A call that then throws
			// ConfirmRequiredException has already re-pinned, which is why its message starts with
			// the re-pin text.
			bool pinned = ConnectionTools.IsBound(target, bound);
			if (pinned && !dryRun)
			{
				InstanceGuard.Repin(spec);
			}
			string repinned = pinned ? RepinnedText(target, spec, dryRun) : string.Empty;
			// The target is already current: changed=false. If it is not pinned, the reply says
			// the current model is unchanged and how to reach its server.
			if (currentPid != null && currentPid == target.Pid)
			{
				return new BindInstanceResultDto(false, dryRun, from, target.Describe(),
						"Already current: calls without teklaModel go to " + target.Describe() + "." +
						(pinned ? repinned : " The current model does not change." + (serving != null ? " Its server (process " + serving.ChildPid + ") was not re-pinned by this call: pass teklaModel=" + target.Pid + " to reach it." : string.Empty)))
					{ TargetPid = target.Pid, Selector = spec.Text };
			}
			// The limit applies only when no child serves the target yet. Children in the
			// "stopping" state are not counted, though the message gives the total. Example: a
			// maximum of 2 with two running children and one stopping gives 2 >= 2, so the call
			// throws.
			if (hub != null && serving == null && hub.Children.Count(c => c.State != "stopping") >= hub.MaxModelServers)
			{
				throw new ArgumentException(hub.Children.Count.ToString(CultureInfo.InvariantCulture) + " servers run already, the most instances.maxModelServers allows: " +
					"stop one in the monitor or raise instances.maxModelServers. Nothing was changed.");
			}
			// Under the hub both servers stay running, so this note says how to reach either one,
			// and that ids do not carry across.
			string stayNote = "The server for " + from + " keeps running; pass teklaModel to reach either. Ids and GUIDs read from " + (currentInstance?.ModelName ?? "the current model") +
				" do not apply in " + (target.ModelName ?? "the other model") + ".";
			// Says whether the target gets a server started now or reuses the serving child's
			// process.
			string serverDetail = serving == null ? "its own server, started now" : "its own server, process " + serving.ChildPid;
			if (dryRun)
			{
				return new BindInstanceResultDto(false, true, from, target.Describe(),
						"Would make " + target.Describe() + " the current model: calls without teklaModel would go to it (" + serverDetail + "). " + stayNote + repinned)
					{ TargetPid = target.Pid, Selector = selector ?? ("pid:" + target.Pid) };
			}
			// This is the same confirmation gate as in the other two paths, using the same key and
			// count.
			if (!confirm && !ConfirmedByUser.Covers("bindInstance", 1))
			{
				throw new ConfirmRequiredException(
					(pinned && !dryRun ? repinned.TrimStart() + " " : string.Empty) + "Making another Tekla Structures instance the current model needs confirm=true (calls without teklaModel would go to " + target.Describe() + ")." +
					(pinned ? " The current model did not change." : " Nothing was changed."),
					"bindInstance", 1,
					"Switch the current Tekla model", "Make " + target.Describe() + " the current model (now " + from + ")? Calls without teklaModel go to it; " + stayNote);
			}
			// Passes an extra true argument that the other two RequestRebind calls omit.
			if (!InstanceGuard.RequestRebind(target, selector, ConnectionTools.BindToolName, "obdedor_bind_instance " + spec.Text, out string error, true))
			{
				throw new InvalidOperationException("The switch could not be asked for: " + error + ". Nothing was changed.");
			}
			return new BindInstanceResultDto(true, false, from, target.Describe(),
					"Calls without teklaModel now go to " + target.Describe() + " (" + serverDetail + "). " + stayNote + repinned)
				{ TargetPid = target.Pid, Selector = selector ?? ("pid:" + target.Pid) };
		}

		/// <summary>
		/// The re-pin part of the outcomes above: one place for the two
		/// branches so they cannot drift apart.
		/// </summary>
		internal static string RepinnedText(TeklaInstance target, InstanceSelectorSpec spec, bool dryRun)
		{
			// The name comes from the spec when it names a model; otherwise the verified model
			// name, then the model name from the window title. A path is kept as given, while
			// other names are normalized.
			string name = spec.NamesModel ? spec.Value : (target.VerifiedModelName ?? target.ModelName);
			string expected = spec.Kind == "path" ? name : TeklaInstances.NormalizeModelName(name);
			// A blank name gives a generic holder. The leading space in both returned texts lets
			// callers append them directly.
			string holder = string.IsNullOrWhiteSpace(expected) ? "the model open in it now" : "the model open in it now (" + expected + ")";
			return dryRun
				? " Would re-pin this server: writes would be checked against " + holder + "."
				: " Re-pinned: this server now checks writes against " + holder + ", so writes are allowed there now (a write refused because another model was open runs when sent again).";
		}

		[ToolSearchTerms("model name and path, which model is open, north direction, current phase, project properties, project name and number, project address, designer and builder, title block project fields, reference models, IFC reference model revisions and objects")]
		[McpServerTool(Name = "obdedor_get_model_info", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
		[Description("Gets information about the currently open Tekla Structures model: name, file path, north direction, current phase, and sharing mode. " +
			"project=true instead returns the project properties (File menu, Project properties: name, number, description, designer, builder, object, location, " +
			"address, postal box and code, town, region, country, start and end date, info1, info2); change them with obdedor_set_project_info. " +
			"referenceModels=true lists the reference models (file, title, revisions, position, object count); referenceModel plus objects=true lists some " +
			"of its objects with profile and material checked against the catalog. Read only.")]
		public object GetModelInfo(
			[Description("true returns the project properties instead of the model information.")] bool project = false,
			[Description("true lists the reference models instead.")] bool referenceModels = false,
			[Description("One reference model: GUID, Tekla id or file name.")] string referenceModel = null,
			[Description("true lists objects of referenceModel.")] bool objects = false,
			[Description("Objects to list, 1-500 (default 50).")] int? maxObjects = null)
			=> OutputToolRunner.Run(logger, "obdedor_get_model_info", () =>
			{
				// Runs before any branch, so a bad mix of flags fails even when project=true. It
				// returns the object limit used for reference models.
				int limit = ReferenceModelValidation.Check(project, referenceModels, referenceModel, objects, maxObjects);
				// Project properties take precedence over the reference-model arguments.
				if (project)
				{
					return (object)modelService.GetProjectInfo();
				}
				// Neither referenceModels nor a referenceModel was given, so the call returns the
				// plain model information.
				if (!referenceModels && string.IsNullOrWhiteSpace(referenceModel))
				{
					return modelService.GetModelInfo();
				}
				return ReadReferenceModels(referenceModel, objects, limit);
			});

		/// <summary>
		/// The reference-model read runs through modelService.Execute under its own label, with the
		/// model it supplies.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private ReferenceModelsResultDto ReadReferenceModels(string which, bool objects, int limit)
			=> modelService.Execute("obdedor_get_model_info(referenceModels)", model =>
				ReferenceModelOperations.Read(model, which, objects, limit));

		[ToolSearchTerms("what have I selected, the selected parts, the selected beam and column, current selection, picked objects")]
		[McpServerTool(Name = "obdedor_get_selected_objects", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
		[Description("Gets the objects currently selected by the user in the Tekla Structures model view: GUID, Tekla ID, type, name, " +
			"class, profile, material (parts), name (assemblies), name and number (components such as connections, details and custom components; " +
			"use obdedor_get_component for their inputs and attributes). Use this whenever the user says 'the selected ...' or 'these parts'. " +
			"Returns {totalSelected, count, offset, nextOffset, truncated, objects}: " +
			"The list is paged (maxResults per page, ordered by object ID); truncated=true means more matched: call again with offset=nextOffset.")]
		public SelectedObjectsResultDto GetSelectedObjects(
			[Description("Maximum number of objects per page, 1-1000 (clamped).")] int maxResults = 200,
			[Description("Objects to skip, in ID order: pass the previous nextOffset.")] int offset = 0)
			=> OutputToolRunner.Run(logger, "obdedor_get_selected_objects", () => modelService.GetSelectedObjects(maxResults, offset < 0 ? 0 : offset));

		[ToolSearchTerms("save my changes to the model, save the model, persist edits, write changes to disk")]
		[McpServerTool(Name = "obdedor_commit_changes", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
		[Description("Commits (saves) pending changes made through the Open API to the Tekla Structures model, as one undo step. " +
			"Returns {committed, commitMessage, message}: committed=false means Tekla refused the commit and the changes may still be pending.")]
		public CommitChangesResultDto CommitChanges(
			[Description("Optional commit message to record with the change.")] string message = null,
			[Description("Alias of message, the name every write tool uses. Give one of the two.")] string commitMessage = null)
			=> OutputToolRunner.Run(logger, "obdedor_commit_changes", () =>
			{
				// A non-blank message takes precedence over commitMessage. The two may both be
				// given only if they match exactly: "a" and "A" differ under the ordinal
				// comparison and throw.
				string text = string.IsNullOrWhiteSpace(message) ? commitMessage : message;
				if (!string.IsNullOrWhiteSpace(message) && !string.IsNullOrWhiteSpace(commitMessage) &&
					!string.Equals(message, commitMessage, StringComparison.Ordinal))
				{
					throw new ArgumentException("message and commitMessage are the same thing and differ; give only one of them.");
				}
				// The committed flag is reported as returned. A blank text is reported as a null
				// commit message, and the reply then names no message.
				bool committed = modelService.CommitChanges(text);
				string noted = string.IsNullOrWhiteSpace(text) ? string.Empty : " with the message '" + text + "'";
				return new CommitChangesResultDto(committed, string.IsNullOrWhiteSpace(text) ? null : text,
					committed
					? "Committed the pending changes" + noted + "."
					: "Tekla's CommitChanges returned false: nothing was committed and the changes may still be pending. Retry, or check Tekla.");
			});
	}
}
