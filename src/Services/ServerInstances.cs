using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Snapshot of one Tekla MCP server or relay process other than this one. <see cref="Role"/> is a heuristic: relay processes are told apart by their status file, which only exists for instances that
    /// answer query tools. <c>server (no status file)</c> means the installed build predates status files or the instance has not served a query yet.
    /// </summary>
    public sealed class OtherServerDto
    {
        public int Pid { get; set; }
        public string Role { get; set; } = "unknown";
        /// <summary>PID of the process that launched this one; absent when it is not known.</summary>
        public int? ParentPid { get; set; }
        public string? BoundTeklaVersion { get; set; }
        public string? Channel { get; set; }
        public string? Client { get; set; }
        public int? SessionId { get; set; }
    }

    public static class ServerInstances
    {
        /// <summary>
        /// Other Tekla MCP server and relay processes, ordered by PID. When this server's own folder is known, only processes whose executable lives next to it are returned.
        /// </summary>
        public static List<OtherServerDto> Others(string instancesFolder, int? ownRelayPid)
        {
            List<OtherServerDto> result = new List<OtherServerDto>();
            try
            {
                using Process me = Process.GetCurrentProcess();
                string? myDir = me.MainModule?.FileName is { } exe ? Path.GetDirectoryName(exe) : null;
                Dictionary<int, ProcessSnapshot.Entry> all = ProcessSnapshot.Take();
                Dictionary<int, InstanceStatusDto> statuses = ReadStatuses(instancesFolder);
                foreach (KeyValuePair<int, ProcessSnapshot.Entry> candidate in all)
                {
                    int pid = candidate.Key;
                    if (pid == me.Id || !ProgramNames.IsProgramExe(candidate.Value.ExeName))
                        continue;
                    string? imagePath = ProcessSnapshot.ImagePath(pid);
                    // When this server's own folder is known, a process whose image path cannot be
                    // read is dropped rather than kept, so only copies installed beside this one
                    // are listed.
                    if (myDir != null && (imagePath == null
                        || !string.Equals(Path.GetDirectoryName(imagePath), myDir, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    // A parent PID of zero or below is stored as absent, and a process whose
                    // session cannot be read gets a null session.
                    OtherServerDto other = new OtherServerDto { Pid = pid, ParentPid = candidate.Value.ParentPid > 0 ? (int?)candidate.Value.ParentPid : null, SessionId = SessionOf(pid) };
                    if (statuses.TryGetValue(pid, out InstanceStatusDto own))
                    {
                        other.Role = "server";
                        Fill(other, own);
                    }
                    else
                    {
                        // A PID with no status file of its own is matched against the relay PID
                        // recorded in every live status file; the first match supplies the
                        // version, channel and client of the server it relays for.
                        InstanceStatusDto? relay = statuses.Values.FirstOrDefault(s => s.RelayPid == pid);
                        if (relay != null)
                        {
                            other.Role = pid == ownRelayPid ? "relay of this server" : "relay";
                            Fill(other, relay);
                        }
                        else if (pid == ownRelayPid)
                        {
                            other.Role = "relay of this server";
                        }
                        else if (all.TryGetValue(candidate.Value.ParentPid, out ProcessSnapshot.Entry parent) && ProgramNames.IsProgramExe(parent.ExeName))
                        {
                            other.Role = "server (no status file)";
                        }
                    }
                    result.Add(other);
                }
            }
            catch (Exception)
            {
            }
            // The snapshot is a dictionary with no set order, so sorting by PID keeps the output
            // stable between calls.
            return result.OrderBy(o => o.Pid).ToList();
        }

        /// <summary>Human-readable one-liner for the diagnose output.</summary>
        public static string Describe(IReadOnlyList<OtherServerDto> others)
        {
            if (others.Count == 0)
                return "none";
            return others.Count.ToString(CultureInfo.InvariantCulture) + " (" + string.Join("; ", others.Select(o => o.Role + " " + o.Pid.ToString(CultureInfo.InvariantCulture)
                + (o.BoundTeklaVersion == null ? string.Empty : (o.Role.StartsWith("relay", StringComparison.Ordinal) ? ", its server bound to " : " bound to ") + o.BoundTeklaVersion)
                + (o.Client == null ? string.Empty : " for " + o.Client))) + ")";
        }

        private static void Fill(OtherServerDto other, InstanceStatusDto status)
        {
            // When the status file names no version, it is derived from the channel instead.
            other.BoundTeklaVersion = status.BoundTeklaVersion ?? TeklaVersionBinding.ChannelVersion(status.Channel);
            other.Channel = status.Channel;
            other.Client = status.Client;
        }

        /// <summary>Live status files keyed by server PID; missing or malformed files are skipped.</summary>
        public static Dictionary<int, InstanceStatusDto> ReadStatuses(string folder)
        {
            Dictionary<int, InstanceStatusDto> result = new Dictionary<int, InstanceStatusDto>();
            if (!Directory.Exists(folder))
                return result;
            foreach (string file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    InstanceStatusDto? status = JsonSerializer.Deserialize<InstanceStatusDto>(InstanceStatus.ReadShared(file), ActivityJournal.Json);
                    if (status != null && InstanceStatus.IsAlive(status))
                        result[status.Pid] = status;
                }
                catch (Exception)
                {
                }
            }
            return result;
        }

        private static int? SessionOf(int pid)
        {
            try
            {
                using Process process = Process.GetProcessById(pid);
                return process.SessionId;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
