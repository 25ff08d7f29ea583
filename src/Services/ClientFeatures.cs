using System;
using System.Collections.Generic;
using System.Linq;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Services
{
	/// <summary>
	/// The negotiated client's capabilities, observed from the initialize handshake rather than
	/// assumed. Feature availability is a property of the CONNECTED client.
	///
	/// The server holds one instance for its lifetime; <see cref="Changed"/> fires when the client
	/// connects or re-negotiates. <see cref="Images"/> is the operator override on top: env
	/// TEKLA_MCP_IMAGES, else the config setting.
	/// </summary>
	public sealed class ClientFeatures
	{
		public ClientFeatures(bool imagesSetting, string imagesOverride)
		{
			// An override that is not a recognised switch word yields null and falls back to the
			// config setting, so a typo in the variable is ignored rather than forcing images off.
			Images = ParseSwitch(imagesOverride) ?? imagesSetting;
			ImagesSource = ParseSwitch(imagesOverride) is not null
				? "environment (" + ImagesVariable + ")"
				: "config (output.images)";
			// Starts as an unknown snapshot so the Can* properties report false until a session
			// has been observed.
			_current = new Snapshot(
				Known: false, ClientName: null, ClientVersion: null, ProtocolVersion: null,
				Elicitation: false, ElicitationForm: false, ElicitationUrl: false,
				Sampling: false, Roots: false, RootsListChanged: false,
				Experimental: Array.Empty<string>(), ObservedUtc: null);
		}

		public const string ImagesVariable = "TEKLA_MCP_IMAGES";

		private Snapshot _current;

		private readonly object _sync = new object();

		public event Action<Snapshot> Changed;

		public Snapshot Current
		{
			get { lock (_sync) { return _current; } }
		}

		/// <summary>
		/// Elicitation is usable when the client declares form mode, or no mode at all; a url-only
		/// declaration is left unused.
		/// </summary>
		public bool CanElicit =>
			Current is { Known: true, Elicitation: true } s && (s.ElicitationForm || !s.ElicitationUrl);

		public bool CanSample => Current is { Known: true, Sampling: true };

		public bool HasRoots => Current is { Known: true, Roots: true };

		/// <summary>Effective view_image switch after the override.</summary>
		public bool Images { get; }

		/// <summary>Where the effective switch came from, so callers can SAY state rather than hide it.</summary>
		public string ImagesSource { get; }

		/// <summary>
		/// Reads the negotiated session and publishes a change when it differs from the last
		/// snapshot. Returns whether anything changed. If reading the session fails, the previous
		/// snapshot is kept.
		/// </summary>
		public bool Observe(McpServer server)
		{
			if (server is null)
			{
				return false;
			}

			Snapshot next;
			try
			{
				ClientCapabilities capabilities = server.ClientCapabilities;
				Implementation client = server.ClientInfo;
				ElicitationCapability elicitation = capabilities?.Elicitation;
				// Keys are sorted ordinally so the SequenceEqual in Same does not see a reordered
				// dictionary as a change.
				List<string> experimental = capabilities?.Experimental is { } exp
					? exp.Keys.OrderBy(k => k, StringComparer.Ordinal).ToList()
					: new List<string>();

				next = new Snapshot(
					Known: true,
					ClientName: client?.Name,
					ClientVersion: client?.Version,
					ProtocolVersion: server.NegotiatedProtocolVersion,
					Elicitation: elicitation is not null,
					ElicitationForm: elicitation?.Form is not null,
					ElicitationUrl: elicitation?.Url is not null,
					Sampling: capabilities?.Sampling is not null,
					Roots: capabilities?.Roots is not null,
					RootsListChanged: capabilities?.Roots?.ListChanged == true,
					Experimental: experimental,
					ObservedUtc: DateTime.UtcNow);
			}
			catch (Exception)
			{
				return false;
			}

			lock (_sync)
			{
				// The first real observation is always published, even when its fields happen to
				// match the unknown placeholder.
				if (_current.Known && Same(_current, next))
				{
					return false;
				}

				_current = next;
			}

			// The handler runs outside the lock, so a subscriber that reads Current cannot
			// deadlock.
			try
			{
				Changed?.Invoke(next);
			}
			catch (Exception)
			{
				// A subscriber's failure must not look like a transport failure.
			}

			return true;
		}

		/// <summary>
		/// One-line human description for the startup log and the preflight evidence.
		/// </summary>
		public static string Describe(Snapshot s)
		{
			if (!s.Known)
			{
				return "not known yet (no request after initialize)";
			}

			var parts = new List<string>();
			if (s.Elicitation)
			{
				var modes = new List<string>();
				if (s.ElicitationForm)
				{
					modes.Add("form");
				}
				if (s.ElicitationUrl)
				{
					modes.Add("url");
				}

				parts.Add(modes.Count == 0 ? "elicitation" : $"elicitation ({string.Join(", ", modes)})");
			}

			if (s.Sampling)
			{
				parts.Add("sampling");
			}

			if (s.Roots)
			{
				parts.Add(s.RootsListChanged ? "roots (listChanged)" : "roots");
			}

			string text = parts.Count == 0 ? "none of elicitation, sampling, roots" : string.Join(", ", parts);
			if (s.Experimental.Count > 0)
			{
				text += "; experimental: " + string.Join(", ", s.Experimental);
			}

			return text;
		}

		public static bool? ParseSwitch(string value)
		{
			// Null or blank input, or any unlisted word, returns null, meaning "no override".
			switch ((value ?? string.Empty).Trim().ToLowerInvariant())
			{
				case "1" or "on" or "true" or "yes":
					return true;
				case "0" or "off" or "false" or "no":
					return false;
				default:
					return null;
			}
		}

		static bool Same(Snapshot a, Snapshot b)
		{
			// ObservedUtc and Known are left out on purpose of comparison, so a fresh timestamp
			// alone never raises Changed.
			return a.ClientName == b.ClientName
				&& a.ClientVersion == b.ClientVersion
				&& a.ProtocolVersion == b.ProtocolVersion
				&& a.Elicitation == b.Elicitation
				&& a.ElicitationForm == b.ElicitationForm
				&& a.ElicitationUrl == b.ElicitationUrl
				&& a.Sampling == b.Sampling
				&& a.Roots == b.Roots
				&& a.RootsListChanged == b.RootsListChanged
				&& a.Experimental.SequenceEqual(b.Experimental, StringComparer.Ordinal);
		}

		/// <summary>
		/// Immutable snapshot of the negotiated client (record).
		/// </summary>
		public sealed record Snapshot(
			bool Known,
			string ClientName,
			string ClientVersion,
			string ProtocolVersion,
			bool Elicitation,
			bool ElicitationForm,
			bool ElicitationUrl,
			bool Sampling,
			bool Roots,
			bool RootsListChanged,
			IReadOnlyList<string> Experimental,
			DateTime? ObservedUtc);
	}
}
