using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace TeklaMcpServer.Memory
{
	/// <summary>What a read of a memory file found: its notes, the ones that must not be trusted, and why the file could not be used.</summary>
	public sealed class MemoryLoadResult
	{
		public MemoryLoadResult(string path, bool exists, List<MemoryEntry> entries, string error, IReadOnlyCollection<MemoryEntry> invalid)
		{
			Path = path;
			Exists = exists;
			Entries = entries;
			Error = error;
			Invalid = invalid;
		}

		public string Path { get; }
		public bool Exists { get; }
		public List<MemoryEntry> Entries { get; }
		public string Error { get; }
		public IReadOnlyCollection<MemoryEntry> Invalid { get; }

		/// <summary>The notes that passed validation.</summary>
		public IEnumerable<MemoryEntry> Valid
		{
			get { return Entries.Where(e => !Invalid.Contains(e)); }
		}

		/// <summary>The valid notes that are live.</summary>
		public IEnumerable<MemoryEntry> Live
		{
			get { return Valid.Where(e => e.IsLive); }
		}
	}

	/// <summary>A project's memory file: the folder under projects and the path of its memory.json.</summary>
	public sealed record MemoryProjectFile(string Folder, string Path);

	/// <summary>Memory file transaction failure.</summary>
	public sealed class MemoryFileException : InvalidOperationException
	{
		public MemoryFileException(string message) : base(message) { }
	}

	/// <summary>A memory write was refused because an entry or a modification failed validation.</summary>
	public sealed class MemoryValidationException : ArgumentException
	{
		public MemoryValidationException(string message) : base(message) { }
	}

	/// <summary>
	/// Reads and writes the memory files: formatVersion 1, whole-file transactions under one
	/// <c>Local\TeklaMcpServerMemory</c> mutex, atomic replacement and full validation before every write. A file with
	/// an unknown format is left untouched and reported.
	/// </summary>
	public static class MemoryStore
	{
		/// <summary>The single lock of the memory files; one name everyone uses.</summary>
		public const string MutexName = @"Local\TeklaMcpServerMemory";

		static readonly object Sync = new object();
		static readonly Random IdRandom = new Random();

		/// <summary>The file format options: camelCase, relaxed escaping, indented, nulls omitted, comments and
		/// trailing commas allowed on reading.</summary>
		public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
			PropertyNameCaseInsensitive = true,
			WriteIndented = true,
			ReadCommentHandling = JsonCommentHandling.Skip,
			AllowTrailingCommas = true
		};

		/// <summary>"user" for the user file, "project" for anything under a projects folder.</summary>
		public static string ScopeOf(string path)
		{
			return string.Equals(Path.GetFileName(path), Path.GetFileName(MemoryPaths.UserFile),
				StringComparison.OrdinalIgnoreCase) ? "user" : "project";
		}

		/// <summary>Reads a memory file: what is valid, what must not be written back, and why the file stops being one.</summary>
		public static MemoryLoadResult Load(string path)
		{
			if (!File.Exists(path)) return new MemoryLoadResult(path, false, new List<MemoryEntry>(), null, Array.Empty<MemoryEntry>());
			string text;
			try { text = ReadShared(path); }
			catch (Exception ex) { return new MemoryLoadResult(path, true, new List<MemoryEntry>(), "could not be read: " + ex.Message, Array.Empty<MemoryEntry>()); }

			MemoryFile file;
			try { file = JsonSerializer.Deserialize<MemoryFile>(text, Json); }
			catch (Exception ex) { return new MemoryLoadResult(path, true, new List<MemoryEntry>(), "is not a valid memory file (" + ex.Message + "); it was left untouched", Array.Empty<MemoryEntry>()); }
			if (file == null) return new MemoryLoadResult(path, true, new List<MemoryEntry>(), "is empty or null; it was left untouched", Array.Empty<MemoryEntry>());
			// Any version other than 1 refuses the file with an error, and Modify then throws
			// before writing, so a newer format is never overwritten.
			if (file.FormatVersion > 1 || file.FormatVersion < 1)
				return new MemoryLoadResult(path, true, new List<MemoryEntry>(),
					string.Format("has formatVersion {0}, which this server does not know (it writes {1}); it was left untouched", file.FormatVersion, 1),
					Array.Empty<MemoryEntry>());

			// Null array items are dropped here, so later passes never meet a null entry from the
			// file.
			List<MemoryEntry> entries = (file.Entries ?? new List<MemoryEntry>()).Where(e => e != null).ToList();
			foreach (MemoryEntry entry in entries)
			{
				// Missing lists and text are filled in before validation, so a note that only
				// omits them still passes.
				if (entry.Tags == null) entry.Tags = new List<string>();
				if (entry.Text == null) entry.Text = string.Empty;
				if (entry.Evidence != null)
				{
					if (entry.Evidence.CallIds == null) entry.Evidence.CallIds = new List<string>();
					if (entry.Evidence.Objects == null) entry.Evidence.Objects = new List<string>();
					if (entry.Evidence.Refs == null) entry.Evidence.Refs = new List<string>();
				}
			}
			string scope = ScopeOf(path);
			// Reference equality keeps two notes with the same content apart, so only the later
			// duplicate of an id is marked invalid and not both.
			HashSet<MemoryEntry> invalid = new HashSet<MemoryEntry>(ReferenceEqualityComparer.Instance);
			HashSet<string> seenIds = new HashSet<string>(StringComparer.Ordinal);
			foreach (MemoryEntry entry in entries)
			{
				// A note is invalid when it fails validation, carries the other scope, or repeats
				// an id already seen earlier in file order.
				if (MemoryValidation.Validate(entry).Count > 0 || entry.Scope != scope || !seenIds.Add(entry.Id))
					invalid.Add(entry);
			}
			return new MemoryLoadResult(path, true, entries, null, invalid);
		}

		/// <summary>
		/// One transaction: lock, read, apply the change and rewrite the whole file atomically. A structural error refuses
		/// the transaction before anything is written; the file is never changed by a write that ends in an exception.
		/// </summary>
		public static T Modify<T>(string path, Func<List<MemoryEntry>, T> change)
		{
			return Exclusive(() =>
			{
			MemoryLoadResult loaded = Load(path);
			if (loaded.Error != null)
				throw new MemoryFileException("The memory file " + path + " " + loaded.Error + ". Nothing was written; fix or delete the file (the monitor's Memory tab shows it).");

			string scope = ScopeOf(path);
			List<MemoryEntry> list = loaded.Entries;
			// The count is taken before expired notes are removed, so the cap compares against
			// what the file held.
			int existing = list.Count;
			HashSet<MemoryEntry> invalidBefore = new HashSet<MemoryEntry>(loaded.Invalid, ReferenceEqualityComparer.Instance);
			// The serialized form of every note is taken before the change, so an invalid note can
			// be recognised later as untouched.
			Dictionary<MemoryEntry, string> kept = list.ToDictionary(e => e, e => JsonSerializer.Serialize(e, Json), ReferenceEqualityComparer.Instance);

			// Expired notes are removed on the way without being the caller's change; a note that was already invalid
			// is left in place.
			list.RemoveAll(e => e.IsExpired && !invalidBefore.Contains(e));

			// The change works on the loaded list in place; anything it throws ends the
			// transaction before the write.
			T result = change(list);

			List<string> problems = new List<string>();
			HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
			foreach (MemoryEntry entry in list)
			{
				if (entry == null) { problems.Add("an empty note cannot be stored."); continue; }
				// A note that was invalid on load and serializes the same as before is written
				// back as it was; once the change edits it, it must pass full validation.
				if (invalidBefore.Contains(entry) && kept.TryGetValue(entry, out string old) && old == JsonSerializer.Serialize(entry, Json))
					continue;
				problems.AddRange(MemoryValidation.Validate(entry));
				if (entry.Scope != scope) problems.Add("note " + entry.Id + ": a " + entry.Scope + " note cannot be stored in the " + scope + " file " + Path.GetFileName(path) + ".");
				if (!ids.Add(entry.Id)) problems.Add("note " + entry.Id + ": the id is used twice.");
			}
			if (problems.Count > 0)
				throw new MemoryValidationException("Nothing was written: " + string.Join(" ", problems.Distinct()));

			int cap = MemoryValidation.CapFor(scope);
			// The cap only refuses writes that grow the list; a file already over the cap can
			// still be edited or shrunk.
			if (list.Count > cap && list.Count > existing)
				throw new MemoryValidationException(string.Format(
					"The {0} memory holds {1} notes and the most allowed is {2} (archived notes count too). ",
					scope == "user" ? "user" : "model's", existing, cap)
					+ "Nothing was written: forget notes that no longer matter (obdedor_memory action=forget, or the monitor's Memory tab), or archive and then forget them.");

			MemoryFile file = new MemoryFile { FormatVersion = 1, Entries = list };
			WriteAtomically(path, JsonSerializer.Serialize(file, Json));
			return result;
			});
		}

		/// <summary>Adds a note; an empty id gets a new one, a duplicate id refuses the whole write. Returns a copy.</summary>
		public static MemoryEntry Add(string path, MemoryEntry entry)
		{
			return Modify(path, list =>
			{
				DateTime now = DateTime.UtcNow;
				MemoryEntry stored = entry.Clone();
				// The id is generated against the list after expired notes were removed, so an
				// expired note's id can be reused.
				if (string.IsNullOrEmpty(stored.Id)) stored.Id = NewId(list);
				else if (list.Any(e => e.Id == stored.Id)) throw new MemoryValidationException("Nothing was written: a note with id " + stored.Id + " already exists.");
				// A caller-given creation time is kept, and the updated time defaults to it, so a
				// new note starts with both equal.
				if (stored.CreatedUtc == default(DateTime)) stored.CreatedUtc = now;
				if (stored.UpdatedUtc == default(DateTime)) stored.UpdatedUtc = stored.CreatedUtc;
				list.Add(stored);
				// A copy is returned so the caller cannot change the stored note after the write.
				return stored.Clone();
			});
		}

		/// <summary>
		/// Edits the note with that id, stamping its updated time; removal is <see cref="Delete"/>.
		/// Returns a copy of the updated note, or null when the id is unknown.
		/// </summary>
		public static MemoryEntry Update(string path, string id, Action<MemoryEntry> change)
		{
			return Modify(path, list =>
			{
				MemoryEntry entry = list.FirstOrDefault(e => e.Id == id);
				// An unknown id returns null but still rewrites the file, which also drops expired
				// notes.
				if (entry == null) return null;
				change(entry);
				entry.UpdatedUtc = DateTime.UtcNow;
				return entry.Clone();
			});
		}

		/// <summary>Removes the listed notes that are there; returns the ids that were (already absent ids are ignored).</summary>
		public static List<string> Delete(string path, IEnumerable<string> ids)
		{
			HashSet<string> wanted = new HashSet<string>(ids, StringComparer.Ordinal);
			// With no file or no ids, nothing is locked or written and the result is empty.
			if (!File.Exists(path) || wanted.Count == 0) return new List<string>();
			return Modify(path, list =>
			{
				List<string> removed = list.Where(e => wanted.Contains(e.Id)).Select(e => e.Id).ToList();
				list.RemoveAll(e => wanted.Contains(e.Id));
				return removed;
			});
		}

		/// <summary>An identifier that is not used in any of the given entries (eight hexadecimal characters).</summary>
		public static string NewId(IEnumerable<MemoryEntry> existing)
		{
			HashSet<string> used = new HashSet<string>(existing.Where(e => e != null).Select(e => e.Id), StringComparer.Ordinal);
			string candidate;
			do
			{
				// Random is not thread-safe, so it is locked. Next stays below int.MaxValue, so
				// "x8" always gives exactly eight digits.
				lock (IdRandom) candidate = IdRandom.Next(0, int.MaxValue).ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
				candidate = candidate.Length > 8 ? candidate.Substring(candidate.Length - 8) : candidate;
			} while (used.Contains(candidate));
			return candidate;
		}

		/// <summary>The project memory files (projects\&lt;folder&gt;\memory.json under the memory folder), only those that
		/// exist, in folder-name order.</summary>
		public static IReadOnlyList<MemoryProjectFile> ProjectFiles()
		{
			string root = Path.Combine(TeklaMcpServer.Config.ServerPaths.Memory, "projects");
			if (!Directory.Exists(root)) return Array.Empty<MemoryProjectFile>();
			try
			{
				return Directory.GetDirectories(root)
					.Select(d => new MemoryProjectFile(Path.GetFileName(d), Path.Combine(d, "memory.json")))
					.Where(p => File.Exists(p.Path))
					.OrderBy(p => p.Folder, StringComparer.OrdinalIgnoreCase)
					.ToList();
			}
			catch (Exception) { return Array.Empty<MemoryProjectFile>(); }
		}

		/// <summary>
		/// Sync serialises the threads of this process. The named mutex has thread affinity, so it
		/// is waited on and released on the same thread inside the lock.
		/// </summary>
		internal static T Exclusive<T>(Func<T> action)
		{
			lock (Sync)
			using (Mutex mutex = new Mutex(false, MemoryStore.MutexName))
			{
				bool owned = false;
				try
				{
					// After ten seconds without the mutex the caller gets an error instead of
					// waiting for ever.
					try { owned = mutex.WaitOne(TimeSpan.FromSeconds(10)); }
					catch (AbandonedMutexException) { owned = true; }
					if (!owned) throw new MemoryFileException("The memory files are busy (another server or the monitor is writing them); try again.");
					return action();
				}
				finally { if (owned) mutex.ReleaseMutex(); }
			}
		}

		/// <summary>Writes through a temporary file in the same directory, then replaces the file without keeping a backup.</summary>
		internal static void WriteAtomically(string path, string json)
		{
			string directory = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
			// The process id and a random suffix keep concurrent writers from sharing a temporary
			// file. It stays in the same directory because File.Replace and File.Move need the
			// same volume.
			string temp = path + "."
				+ Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + "."
				+ Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
			try
			{
				File.WriteAllText(temp, json, new UTF8Encoding(false));
				// File.Replace needs an existing target, so the first write of a file moves the
				// temporary file instead.
				if (File.Exists(path)) File.Replace(temp, path, destinationBackupFileName: null);
				else File.Move(temp, path);
			}
			finally
			{
				// This cleans up the temporary file only when the replacement did not consume it;
				// a failed delete is ignored so it cannot hide the original exception.
				try { if (File.Exists(temp)) File.Delete(temp); } catch (Exception) { }
			}
		}

		/// <summary>Reads a file shared with writers, retrying a few times on an I/O error.</summary>
		internal static string ReadShared(string path)
		{
			for (int attempt = 0;; attempt++)
			{
				try
				{
					// Sharing ReadWrite and Delete lets another reader or writer keep the file
					// open while this read runs.
					using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
					using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
						return reader.ReadToEnd();
				}
				catch (IOException) when (attempt < 3 && File.Exists(path)) { Thread.Sleep(50); }
			}
		}
	}

	/// <summary>
	/// This compares notes by reference, so separate notes with equal values remain separate keys.
	/// </summary>
	sealed class ReferenceEqualityComparer : IEqualityComparer<object>, IEqualityComparer<MemoryEntry>
	{
		public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
		bool IEqualityComparer<object>.Equals(object x, object y) { return ReferenceEquals(x, y); }
		int IEqualityComparer<object>.GetHashCode(object obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
		public bool Equals(MemoryEntry x, MemoryEntry y) { return ReferenceEquals(x, y); }
		public int GetHashCode(MemoryEntry obj) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj); }
	}
}
