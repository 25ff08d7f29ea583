using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// The connection as obdedor_get_connection_status reports it: one probe through the model service
/// (<see cref="TeklaModelService.CheckStatus"/>), the open model when it answers
/// (<see cref="TeklaModelService.TryGetModelInfo"/>), and otherwise why not, from the probe's diagnosis.
/// </summary>
public sealed class ConnectionState
{
    public bool Connected { get; private init; }

    /// <summary>The open model, what obdedor_get_model_info returns; null when not connected or unreadable.</summary>
    public ModelInfoDto? Connection { get; private init; }

    public string Message { get; private init; } = string.Empty;

    /// <summary>Why not connected: the diagnosis's verdict kind (<see cref="VersionVerdict"/>: match, mismatch, not-running, ...); null when connected.</summary>
    public string? Verdict { get; private init; }

    /// <summary>Whether this server recorded the Tekla Structures it is bound to (its channel).</summary>
    public bool PinnedToTekla { get; private init; }

    /// <summary>The TeklaStructures.exe processes the diagnosis found.</summary>
    public IReadOnlyList<RunningTekla> RunningTekla { get; private init; } = new List<RunningTekla>();

    /// <summary>Probes the connection now.</summary>
    public static ConnectionState Read(TeklaModelService modelService)
    {
        (bool connected, TeklaSelfRestart.Diagnosis diagnosis) = modelService.CheckStatus();
        ModelInfoDto? model = connected ? modelService.TryGetModelInfo() : null;
        string? problem = TeklaConnectionState.Current.Problem;
        string message = connected
            ? "Connected to Tekla Structures" + (model == null ? ", but the open model could not be read." : ", model " + model.ModelName + " (" + model.ModelPath + ").")
            : "Not connected to Tekla Structures" + (problem == null ? "." : ": " + problem.TrimEnd('.') + ".")
                + (diagnosis.Message == null || diagnosis.Message == problem ? string.Empty : " " + diagnosis.Message);
        return new ConnectionState
        {
            Connected = connected,
            Connection = model,
            Message = message,
            Verdict = connected ? null : diagnosis.Verdict.Kind,
            PinnedToTekla = TeklaVersionBinding.Bound.Channel != null,
            RunningTekla = diagnosis.Running,
        };
    }
}
