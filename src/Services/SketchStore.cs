using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.AI;
using ModelContextProtocol;

namespace TeklaMcpServer.Services
{
	/// <summary>
	/// Sketches a mutation returned by value, kept for a few minutes behind an id so the picture can be fetched again or written to a file instead of carrying it in the chat context. Keyed by id: a mutation returns once and is done, so there is nothing to replace.
	/// </summary>
	public sealed class SketchStore
	{
		public sealed record StoredSketch(string Id, byte[] Data, string MimeType, string Caption, int Width, int Height, string Tool, DateTime CreatedUtc)
		{
			public string Uri
			{
				get { return UriPrefix + Id; }
			}
		}

		public const string UriPrefix = "tekla://sketch/";

		public const int MaxItems = 20;

		public static readonly TimeSpan KeepFor = TimeSpan.FromMinutes(10);

		private readonly object _sync = new object();
		private readonly List<StoredSketch> _items = new List<StoredSketch>();

		/// <summary>The folder a sketch can be written to: the configured one, environment variables expanded, when it is a rooted local path (no network share), else null. IgnoredOutputFolder hands back what was configured and turned out unusable, for the tools' messages.</summary>
		public SketchStore(string outputFolder = null)
		{
			var folder = string.IsNullOrWhiteSpace(outputFolder) ? null : Environment.ExpandEnvironmentVariables(outputFolder.Trim());
			// Relative paths and UNC paths (\\ or //) are refused, leaving only rooted local
			// folders.
			OutputFolder = string.IsNullOrEmpty(folder) || !Path.IsPathRooted(folder) || folder.StartsWith(@"\\", StringComparison.Ordinal) || folder.StartsWith("//", StringComparison.Ordinal)
				? null
				: folder;
			// Set only when something was configured and then refused, so the tools can say why no
			// folder is in use.
			IgnoredOutputFolder = OutputFolder == null && !string.IsNullOrEmpty(folder) ? folder : null;
		}

		public string OutputFolder { get; }
		public string IgnoredOutputFolder { get; }

		/// <summary>Keeps the picture and returns its record; beyond MaxItems the oldest are dropped.</summary>
		public StoredSketch Add(byte[] data, string mimeType, string caption, int width, int height, string tool)
		{
			var stored = new StoredSketch(NewId(), data, mimeType, caption, width, height, tool, DateTime.UtcNow);
			lock (_sync)
			{
				// Aged entries go first, so the count cap below removes live sketches only when
				// more than MaxItems are fresh.
				Prune();
				_items.Add(stored);
				// Items are added at the end, so index 0 is always the oldest.
				while (_items.Count > MaxItems)
					_items.RemoveAt(0);
			}

			return stored;
		}

		/// <summary>Null when it was never taken or has aged out.</summary>
		public StoredSketch Find(string id)
		{
			if (string.IsNullOrWhiteSpace(id))
				return null;
			var key = id.Trim();
			lock (_sync)
			{
				Prune();
				// The lookup ignores case, so an id given back in upper case still matches the
				// lower-case hex.
				return _items.FirstOrDefault(i => string.Equals(i.Id, key, StringComparison.OrdinalIgnoreCase));
			}
		}

		/// <summary>Newest first.</summary>
		public IReadOnlyList<StoredSketch> List()
		{
			lock (_sync)
			{
				Prune();
				// A copy made under the lock, so callers can walk it while sketches are being
				// added.
				return _items.AsEnumerable().Reverse().ToList();
			}
		}

		private void Prune()
		{
			var limit = DateTime.UtcNow - KeepFor;
			// Age is checked only when the store is used; nothing runs in the background, so an
			// expired sketch stays in memory until the next call.
			_items.RemoveAll(i => i.CreatedUtc < limit);
		}

		private static string NewId()
		{
			// Six random bytes give a 12-character hex id.
			var b = new byte[6];
			using (var rng = RandomNumberGenerator.Create())
				rng.GetBytes(b);
			return string.Concat(b.Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
		}
	}
}
