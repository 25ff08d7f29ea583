using System;
using System.Collections.Generic;
using Tekla.Structures.Model;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The context of one listing of object summaries: the model whose grid names where each member
    /// sits (read once, on the first member), at most a given number of places, and the roles the
    /// listing has learned on the way. Begin opens it on this thread; disposing it restores the one
    /// before.
    /// </summary>
    internal sealed class SummaryContext : IDisposable
    {
        [ThreadStatic]
        private static SummaryContext? _current;

        private readonly SummaryContext? _previous;
        private readonly Model _model;
        private readonly int _limit;
        private readonly Dictionary<int, string> _roles = new Dictionary<int, string>();
        private GridLocator? _grid;
        private bool _gridRead;
        private int _placed;

        private SummaryContext(Model model, int limit, SummaryContext? previous)
        {
            _model = model;
            _limit = limit;
            _previous = previous;
        }

        /// <summary>The context open on this thread, or null.</summary>
        public static SummaryContext? Current => _current;

        /// <summary>Opens a context on this thread; at most <paramref name="limit"/> summaries get a place.</summary>
        public static SummaryContext Begin(Model model, int limit)
        {
            return _current = new SummaryContext(model, limit, _current);
        }

        /// <summary>Remembers the role a member was named under in this listing.</summary>
        public void Remember(int id, string role)
        {
            if (!string.IsNullOrWhiteSpace(role)) _roles[id] = role;
        }

        /// <summary>The role remembered for the id in this listing, or null.</summary>
        public string? RememberedRole(int id) => _roles.TryGetValue(id, out var role) ? role : null;

        /// <summary>
        /// Where a member runs, in grid words, between the two points; null past the limit, or when the
        /// model has neither grid nor levels.
        /// </summary>
        public string? At(double[] start, double[] end)
        {
            if (_placed >= _limit) return null;
            if (!_gridRead)
            {
                _gridRead = true;
                try
                {
                    var grid = StructureLocation.TryLocator(_model);
                    _grid = grid != null && (grid.HasGrid || grid.Levels.Count > 0) ? grid : null;
                }
                catch (Exception ex) when (ex is not WorkPlaneRestoreException)
                {
                    // The place is a label only: a grid that cannot be read leaves it out.
                    _grid = null;
                }
            }
            if (_grid == null) return null;
            _placed++;
            return SummaryRoles.MemberAt(_grid, start, end);
        }

        /// <summary>Where a bolt group sits, in grid words, between its first and second position (as <see cref="At"/>).</summary>
        public string? Locate(BoltGroup group)
            => At(new[] { group.FirstPosition.X, group.FirstPosition.Y, group.FirstPosition.Z },
                new[] { group.SecondPosition.X, group.SecondPosition.Y, group.SecondPosition.Z });

        public void Dispose()
        {
            if (ReferenceEquals(_current, this)) _current = _previous;
        }
    }
}
