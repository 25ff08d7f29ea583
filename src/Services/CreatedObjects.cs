using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services {

	/// <summary>
	/// Collects model objects (and weld identifiers) created by an operation.
	/// </summary>
	internal sealed class CreatedObjects : List<ModelObject> {
		public List<string> Untracked { get; } = new();
		public List<string> WeldGuids { get; } = new();
		/// <summary>
		/// Null rather than an empty list when no welds were recorded. Otherwise it is a snapshot
		/// copy, so later additions to WeldGuids do not show up in a list already handed out.
		/// </summary>
		public IReadOnlyList<string> WeldGuidsOrNull => WeldGuids.Count == 0 ? null : WeldGuids.ToList();
	}
}
