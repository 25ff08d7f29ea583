using System.Collections.Generic;
using System.Text.Json.Serialization;

using TeklaMcpServer.Services;

namespace TeklaMcpServer.Models;

/// <summary>
/// Snapshot of the Tekla-link connection, returned by the read-only <c>get_connection_status</c> tool.
/// </summary>
/// <remarks>
/// Read-only by design: answering "am I connected?" must never block a model, so there is no connect/disconnect
/// tool and this type carries no write verb. On success the informational fields are set: <see cref="Build"/>,
/// <see cref="Licence"/>, <see cref="Model"/> and the multi-session fields (<see cref="Instances"/>,
/// <see cref="RunningTekla"/>, <see cref="OtherServerCount"/>, <see cref="OtherServers"/>, <see cref="ServerPid"/>).
/// </remarks>
public sealed record ConnectionStatusDto(bool Connected, string Message)
{
	/// <summary>The status as <c>get_connection_status</c> builds it: the standing, the instance lists, then this process.</summary>
	public ConnectionStatusDto(bool Connected, string Message, ModelInfoDto? model, string? verdict, InstanceRestartDto? restart, UnboundStartDto? unbound,
		bool versionMismatch, BoundTeklaDto? bound, IReadOnlyList<TeklaInstanceDto>? instances, IReadOnlyList<RunningTeklaDto>? runningTekla,
		int serverPid, bool underHub, bool UnderRelay, IReadOnlyList<OtherServerDto>? OtherServers) : this(Connected, Message)
	{
		(Model, Verdict, Restart, Unbound, VersionMismatch, Bound, Instances, RunningTekla) = (model, verdict, restart, unbound, versionMismatch, bound, instances, runningTekla);
		(ServerPid, UnderHub, this.UnderRelay, this.OtherServers, OtherServerCount) = (serverPid, underHub, UnderRelay, OtherServers, OtherServers?.Count ?? 0);
	}

	/// <summary>The same status with the licence and what stands in the way of an online licence (null when nothing).</summary>
	public ConnectionStatusDto WithUpgradeState(LicenceSummaryDto licence, string? notes) => this with { Licence = licence, LicenceNote = notes };

	/// <summary>True when this server serves one model under the build hub.</summary>
	public bool UnderHub { get; init; }

	/// <summary>What stands in the way of an online licence (a hand-issued licence used first); left out when nothing.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? LicenceNote { get; init; }

	/// <summary>Why the assistant isn't answering, for a disconnected status: <c>unbound</c> (serving with nothing
	/// bound — the neutral first-run / multi-session state), <c>no-model</c> (a Tekla session is alive but its model
	/// isn't loaded), <c>model-restarting</c> (Tekla is relaunching it), or <c>Tekla-relaunching</c> (Tekla's own
	/// version re-exec). Null when connected or when there is no session at all.</summary>
	public string? Verdict { get; init; }

	/// <summary>What the assistant is doing about a restart, when it is: handing the tools back once the model
	/// reloads (<see cref="InstanceRestartDto.Autonomous"/>), or waiting for a one-time edit inside Tekla the user
	/// must make (<see cref="InstanceRestartDto.Attended"/>). Null when the server isn't acting on a restart.</summary>
	public InstanceRestartDto? Restart { get; init; }

	/// <summary>The launching context, when the assistant is serving with nothing bound — the state the first
	/// binding backfills with it. Null in every other state.</summary>
	public UnboundStartDto? Unbound { get; init; }

	/// <summary>True when this server was built for a different Tekla version/coverage than the one it is bound to,
	/// so its real tool surface differs from the full tool surface the connecting client may have cached.</summary>
	public bool VersionMismatch { get; init; }

	/// <summary>Which model we are bound to, and which Tekla it runs in, when bound; null otherwise.</summary>
	public BoundTeklaDto? Bound { get; init; }

	/// <summary>Every live <c>TeklaStructuresN.exe</c> on the station, keyed to the model it has open. Null when none
	/// is running.</summary>
	public IReadOnlyList<RunningTeklaDto>? RunningTekla { get; init; }

	/// <summary>The one-time edit that lets the assistant acting restart its own instance from its own tool — written
	/// by the installer — or absent when it can't, and a note of what to do instead. Null when not applicable.</summary>
	public string? SelfRestart { get; init; }

	/// <summary>This server's process id, so the relay and the client can see they hold the same instance (a shared
	/// pid) rather than two independent servers.</summary>
	public int ServerPid { get; init; }

	/// <summary>True when this instance is running in its same-process mode, spawned by the mandatory Tekla-MCP.exe
	/// relay (which sets <c>OBDEDOR_UNDER_RELAY=1</c>). The honest remaining advisory is <see cref="RelayPid"/> being
	/// absent; a fully-wired server on an up-to-date build reports no discrepancy.</summary>
	public bool UnderRelay { get; init; }

	/// <summary>The relay's process id, read from the same <c>OBDEDOR_UNDER_RELAY</c> context that gates this mode, so it
	/// names exactly the gate's parent. Absent when the server is not under the relay.</summary>
	public int? RelayPid { get; init; }

	/// <summary>The open model (name, path, file id, unit, revision), when connected; null otherwise.</summary>
	public ModelInfoDto? Model { get; init; }

	/// <summary>How many <i>other</i> MibeTia servers were live when this status was computed — every instance
	/// across all IDEs and CLIs, under the relay or not, excluding this one — even when <see cref="OtherServers"/>
	/// itself was omitted (omitted for every caller but the human admin).</summary>
	public int OtherServerCount { get; init; }

	/// <summary>The other live MibeTia servers — under this checkout's server identity, or a legacy one —
	/// with their own bound model, Tekla, identity tag and build. Null when none, or when the caller is not the
	/// human admin: the tag exists for the human to tell instances apart, and every model can already see that
	/// something is serving (<see cref="OtherServerCount"/>), but not what it is doing.</summary>
	public IReadOnlyList<OtherServerDto>? OtherServers { get; init; }

	/// <summary>Every MibeTia instance fronting a live <c>TeklaStructures.exe</c>, each identified by its own
	/// port, listing model or nothing open: the one whose server lists it accepts a stdio client and fronts that port;
	/// the rest are standing by. Present only after a connect probe — the unbound / dev-attached flow.</summary>
	/// <remarks>Those are different things: the port identifies the <i>detailer</i>, so two detailers on one model
	/// are two distinct rows, and a port is never a Tekla session. The Tekla process id is the number that names the
	/// session — and because a process id can be re-dealt to a new session, a row is confirmed by the stamp rather
	/// than by the number alone.</remarks>
	public IReadOnlyList<TeklaInstanceDto>? Instances { get; init; }

	/// <summary>The Tekla-Structures build this server was compiled against (from the connect probe), e.g.
	/// <c>2025.0.0.99999 Build 16</c>; null until a probe runs.</summary>
	public string? Build { get; init; }

	/// <summary>The in-use licence, including the last-known standing when the live licence manager has crashed (a
	/// crashdump on disk); null until a probe reads it.</summary>
	public LicenceSummaryDto? Licence { get; init; }

	/// <summary>The <i>effective</i> edition this server is bound to, from what it has open when it can reach
	/// Tekla — file facts only, so no application switch — else the launched folder and its config files; null until
	/// resolved. A switch carried by the Tekla.exe shortcut never reaches Tekla's command line, so where file facts
	/// are available they are the one honest source. Informational: shown, never per-tool enforced. Left out of the
	/// JSON when null.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public TeklaConfigurationDto? Edition { get; init; }
}
