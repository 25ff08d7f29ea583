using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Pure-text rendering of the hub status for the Monitor panel: no UI toolkit reference, so
    /// it can be unit-tested in isolation. A hub runs one child server per model; the instance
    /// cell shows what that child is bound to.
    /// </summary>
    internal static class HubText
    {
        /// <summary>
        /// The Tekla instances a new model server may be started for: bindable and not yet
        /// served by this hub.
        /// </summary>
        public static List<TeklaInstance> StartCandidates(HubStatus hub, InstanceSnapshot snapshot)
        {
            // A missing snapshot yields no candidates, so StartUnavailable then reports that every
            // instance is served or none runs.
            if (snapshot == null) return new List<TeklaInstance>();
            return snapshot.Instances
                .Where(i => i.Bindable && ChildOf(hub, i) == null)
                .ToList();
        }

        /// <summary>The hub's server bound to the instance, matched on pid and process start (pid reuse guard).</summary>
        public static HubChild ChildOf(HubStatus hub, TeklaInstance instance)
        {
            // A missing start time on either side still matches on pid alone; only two known start
            // times that differ reject the match.
            return hub.Children.FirstOrDefault(c =>
                c.TeklaPid != null &&
                c.TeklaPid == instance.Pid &&
                (c.TeklaStartUtc == null || instance.ProcessStartUtc == null ||
                 InstanceSelector.SameStart(instance.ProcessStartUtc, c.TeklaStartUtc)));
        }

        /// <summary>
        /// The live instance a child is bound to (its model server bound to a closed instance
        /// must not look attached): the same pid and, when known, the same process start time.
        /// </summary>
        public static TeklaInstance InstanceOf(HubChild child, InstanceSnapshot snapshot)
        {
            // An unbound child has no instance, which InstanceCell reports as "not bound" before
            // it gets here.
            if (child.TeklaPid == null) return null;
            return InstanceText.Find(snapshot, child.TeklaPid.Value, child.TeklaStartUtc);
        }

        /// <summary>The primary server first, then by model name (case-insensitive).</summary>
        public static List<HubChild> Ordered(HubStatus hub)
        {
            // OrderByDescending on a bool puts true first, so the primary server leads; a null
            // model sorts before named ones.
            return hub.Children
                .OrderByDescending(c => c.IsPrimary)
                .ThenBy(c => c.Model, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Model names of the running servers, in card order.</summary>
        public static List<string> RunningModels(HubStatus hub)
        {
            // State is compared case-insensitively, and children with a blank model are left out
            // even when running.
            return Ordered(hub)
                .Where(c => string.Equals(c.State, "running", StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(c.Model))
                .Select(c => c.Model)
                .ToList();
        }

        /// <summary>The Session strip values.</summary>
        public static string SessionModels(HubStatus hub) =>
            hub.Children.Count.ToString(CultureInfo.InvariantCulture) + " models";

        public static string SessionNow(HubStatus hub)
        {
            // The running part is omitted at zero, e.g. 3 children with 0 and 2 calls read "3
            // servers, 2 running".
            int inFlight = hub.Children.Sum(c => c.InFlight);
            return hub.Children.Count.ToString(CultureInfo.InvariantCulture) + " servers" +
                   (inFlight > 0 ? ", " + inFlight.ToString(CultureInfo.InvariantCulture) + " running" : string.Empty);
        }

        /// <summary>Distinct Tekla instances the children are bound to.</summary>
        public static string SessionInstances(HubStatus hub)
        {
            // Several children bound to one pid count once; unbound children are not counted, and
            // none bound reads "not bound".
            int count = hub.Children.Select(c => c.TeklaPid).Where(p => p != null).Distinct().Count();
            return count == 0
                ? "not bound"
                : count.ToString(CultureInfo.InvariantCulture) +
                  (count == 1 ? " Tekla instance" : " Tekla instances");
        }

        public static string SessionNames(HubStatus hub)
        {
            // A child without a model is named by its own process id, so the list never holds an
            // empty entry.
            return string.Join(", ", Ordered(hub).Select(c =>
                (string.IsNullOrWhiteSpace(c.Model) ? "process " + c.ChildPid.ToString(CultureInfo.InvariantCulture) : c.Model) +
                (c.Current ? " (current)" : string.Empty)));
        }

        /// <summary>
        /// The headline and the tooltip of a hub whose relay is connected to Tekla: the models
        /// of its children. The headline stays short (the row width): the models are named while
        /// they fit in 60 characters, otherwise it falls back to the count; the tooltip always
        /// carries the whole list.
        /// </summary>
        public static (string Headline, string Tooltip) ConnectedHeadline(IReadOnlyList<string> models)
        {
            // No tooltip for zero or one model: the headline already names everything.
            if (models.Count == 0) return ("Tekla connected", null);
            if (models.Count == 1) return ("Tekla connected, model " + models[0], null);
            const int headlineLimit = 60;
            string counted = "Tekla connected: " + models.Count.ToString(CultureInfo.InvariantCulture) + " models";
            string named = counted + ", " + string.Join(", ", models);
            // With models "A" and "B" the named form is "Tekla connected: 2 models, A, B" (31
            // characters), within 60; a longer one keeps only the count and the tooltip keeps
            // every name.
            return (named.Length <= headlineLimit ? named : counted, "Models: " + string.Join(", ", models));
        }

        /// <summary>The Model column of the card: the child's own model, never the instance title.</summary>
        public static string Title(HubChild child)
        {
            return string.IsNullOrWhiteSpace(child.Model) ? "(model not known)" : child.Model;
        }

        /// <summary>Primary or model server and the current flag, the card's second line.</summary>
        public static string RoleText(HubChild child)
        {
            return (child.IsPrimary ? "primary server" : "model server") +
                   (child.Current ? ", current" : string.Empty);
        }

        /// <summary>The Now column: running calls, then the idle time, then the state.</summary>
        public static string Now(HubChild child)
        {
            // A state other than running is shown first, with the call count appended when calls
            // are still in flight.
            if (!string.Equals(child.State, "running", StringComparison.OrdinalIgnoreCase))
                return child.State + (child.InFlight > 0
                    ? ", " + child.InFlight.ToString(CultureInfo.InvariantCulture) + " call(s) running" : string.Empty);
            if (child.InFlight > 0)
                return child.InFlight.ToString(CultureInfo.InvariantCulture) + " call(s) running";
            return child.LastCallUtc == null
                ? "idle, no call yet"
                : "idle, last call " + child.LastCallUtc.Value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>The health dot: 0 = ready, 1 = starting or stopping, 3 = attention.</summary>
        public static int Dot(HubChild child)
        {
            // Any state other than running, starting or stopping, including null, gives the
            // attention dot 3; 2 is never returned.
            if (!string.Equals(child.State, "running", StringComparison.OrdinalIgnoreCase))
                return (string.Equals(child.State, "starting", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(child.State, "stopping", StringComparison.OrdinalIgnoreCase)) ? 1 : 3;
            return 0;
        }

        /// <summary>
        /// The Instance column of a server card ("not bound", pid N, the live model name, and
        /// "(closed)" for a binding kept after the instance left). Without a snapshot there is
        /// no live instance, so the child's own model is named.
        /// </summary>
        public static string InstanceCell(HubChild child, InstanceSnapshot snapshot)
        {
            if (child.TeklaPid == null) return "not bound";
            string pid = "pid " + child.TeklaPid.Value.ToString(CultureInfo.InvariantCulture);
            TeklaInstance live = InstanceOf(child, snapshot);
            // With a snapshot, a binding whose pid is absent or whose instance is not live counts
            // as closed; without one there is nothing to check against.
            if (snapshot != null && (live == null || !live.Live))
                return pid + " (closed)" + (string.IsNullOrWhiteSpace(child.Model) ? string.Empty : ", was " + child.Model);
            string liveModel = live == null ? null : InstanceText.Model(live);
            // The live instance's model wins; the child's own model is the fallback when the live
            // one is empty.
            string model = string.IsNullOrEmpty(liveModel) ? child.Model : liveModel;
            return string.IsNullOrWhiteSpace(model) ? pid : pid + ", " + model;
        }

        /// <summary>
        /// Behind which hub server(s) a Tekla instance is served: the children of every hub
        /// bound to it, then the server pids the instance names that no hub child covers.
        /// </summary>
        public static string ServersFor(TeklaInstance instance, IReadOnlyList<HubStatus> hubs)
        {
            var parts = new List<string>();
            var covered = new HashSet<int>();
            foreach (var hub in hubs)
            {
                var child = ChildOf(hub, instance);
                if (child == null) continue;
                // Recorded so the instance's own server list below does not repeat pids already
                // described with their session.
                covered.Add(child.ChildPid);
                parts.Add(child.ChildPid.ToString(CultureInfo.InvariantCulture) +
                          " (session " + hub.RelayPid.ToString(CultureInfo.InvariantCulture) +
                          (child.IsPrimary ? ", primary" : ", model") +
                          (child.Current ? ", current" : string.Empty) + ")");
            }
            var pids = instance.BoundByServers;
            // Server pids the instance reports but no hub child covers are appended bare, without
            // session details.
            if (pids != null && pids.Count > 0)
                parts.AddRange(pids.Where(p => !covered.Contains(p))
                    .Select(p => p.ToString(CultureInfo.InvariantCulture)));
            return string.Join("; ", parts);
        }

        /// <summary>The hub a server belongs to (matched on its relay), if it knows one.</summary>
        public static HubStatus HubOf(InstanceStatusDto server, IReadOnlyList<HubStatus> hubs)
        {
            if (server.RelayPid == null) return null;
            int relay = server.RelayPid.Value;
            // Only hubs that run a server per model are matched, so a relay pid alone is not
            // enough.
            return hubs.FirstOrDefault(h => h.RelayPid == relay && h.ServerPerModel);
        }

        /// <summary>Why posting to a hub is refused, or null when it may be reached.</summary>
        public static string HubUnavailable(HubStatus hub, Func<int, bool> hubListens)
        {
            if (!hubListens(hub.RelayPid))
                return "The hub of this session (relay " + hub.RelayPid.ToString(CultureInfo.InvariantCulture) +
                       ") does not listen for requests: it is an older version. Restart the AI client (or turn " +
                       "the extension off and on) so the server starts behind a current relay.";
            return null;
        }

        /// <summary>Why a model server may not be started in this hub, or null when the action applies.</summary>
        public static string StartUnavailable(HubStatus hub, InstanceSnapshot snapshot,
                                              Func<int, bool> hubListens)
        {
            string reason = HubUnavailable(hub, hubListens);
            if (reason != null) return reason;
            return StartCandidates(hub, snapshot).Count == 0
                ? "Every running Tekla Structures 2026 instance already has a server in this session (or none runs)."
                : null;
        }

        /// <summary>Why the current server may not be switched, or null when the action applies.</summary>
        public static string MakeCurrentUnavailable(HubStatus hub, InstanceSnapshot snapshot,
                                                    Func<int, bool> hubListens)
        {
            string reason = HubUnavailable(hub, hubListens);
            if (reason != null) return reason;
            return snapshot != null && snapshot.LiveSupportedCount == 0
                ? "No Tekla Structures 2026 instance runs in this session."
                : null;
        }

        /// <summary>Why a child may not be made the current server, or null when the action applies.</summary>
        public static string ChildMakeCurrentUnavailable(HubStatus hub, HubChild child,
                                                         Func<int, bool> hubListens)
        {
            string reason = HubUnavailable(hub, hubListens);
            if (reason != null) return reason;
            if (child.Current)
                return "This is the current server already: calls without teklaModel go to it.";
            return string.Equals(child.State, "running", StringComparison.OrdinalIgnoreCase)
                ? null
                : "This server is " + child.State + ".";
        }

        /// <summary>Why a child server may not be restarted, or null when the action applies.</summary>
        public static string ChildRestartUnavailable(HubStatus hub, HubChild child,
                                                     Func<int, bool> hubListens,
                                                     Func<int, bool> relayListens)
        {
            // The primary is restarted through the relay, so only the relay's listener is checked
            // and the hub's is not consulted.
            if (child.IsPrimary)
                return relayListens(hub.RelayPid) ? null
                    : "The relay of this session does not listen for a restart: it is an older version.";
            string reason = HubUnavailable(hub, hubListens);
            if (reason != null) return reason;
            // Only stopping blocks a restart; a starting or failed child may still be restarted.
            return string.Equals(child.State, "stopping", StringComparison.OrdinalIgnoreCase)
                ? "This server is stopping."
                : null;
        }

        /// <summary>Why a child server may not be stopped, or null when the action applies.</summary>
        public static string ChildStopUnavailable(HubStatus hub, HubChild child, Func<int, bool> hubListens)
        {
            // Checked before the hub listener, so the primary always gets this reason whatever the
            // hub state.
            if (child.IsPrimary)
                return "The primary server is not stopped from here: it ends with the AI client's " +
                       "connection (Restart server restarts it).";
            string reason = HubUnavailable(hub, hubListens);
            if (reason != null) return reason;
            return string.Equals(child.State, "stopping", StringComparison.OrdinalIgnoreCase)
                ? "This server is stopping already."
                : null;
        }

        /// <summary>One-line text of a child's 'last' answer for the card.</summary>
        public static string LastRequestText(HubLastRequest last)
        {
            // A missing action reads "request" and a blank result reads "done".
            return (last.Action ?? "request") + ": " +
                   (string.IsNullOrWhiteSpace(last.Result) ? "done" : last.Result);
        }
    }
}
