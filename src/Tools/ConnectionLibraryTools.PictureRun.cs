/*
 * Declares the nested data types ConnectionLibraryTools uses for library lookups, bulk plans,
 * found saved joints and picture runs. A PictureRun keeps one run's fixed entry, location and
 * model alongside mutable progress state. PictureRunScope holds the CurrentPictureRun value from
 * before a run and writes it back when disposed, so nested scopes must be disposed innermost
 * first.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TB = Tekla.Structures.Model.Task;

namespace TeklaMcpServer.Tools;

public sealed partial class ConnectionLibraryTools
{
    internal sealed record LibraryLookup(ConnectionLibraryEntry Entry, string Path, IReadOnlyList<string> Saved, string Missing, string Note);

    internal sealed record BulkPlanView(IReadOnlyList<FoundJointDto> ToRun, IReadOnlyList<BulkSkippedJointDto> Skipped, int Left, bool LeftByTime, double? Sized);

    /// <summary>
    /// Entry, Location and Model are fixed at construction, while Attempts, Done, Primary and
    /// Secondary stay settable so the run's progress can be updated as it goes.
    /// </summary>
    private sealed class PictureRun
    {
        public PictureRun(ConnectionLibraryEntry entry, ConnectionStoreLocation location, string model)
        {
            Entry = entry;
            Location = location;
            Model = model;
        }

        public ConnectionLibraryEntry Entry { get; }

        public ConnectionStoreLocation Location { get; }

        public string Model { get; }

        public int Attempts { get; set; }

        public bool Done { get; set; }

        public string Primary { get; set; }

        public string Secondary { get; set; }
    }

    private sealed class PictureRunScope : IDisposable
    {
        private PictureRun _previous;

        public PictureRunScope(PictureRun previous)
        {
            _previous = previous;
        }

        /// <summary>
        /// Writes back the saved run rather than clearing the value, so an outer run becomes
        /// current again when an inner scope ends; a null previous leaves no current run.
        /// </summary>
        public void Dispose()
        {
            CurrentPictureRun.Value = _previous;
        }
    }

    private sealed record FoundSaved(ConnectionLibraryEntry Entry, ConnectionStoreLocation Location, string Model, LibraryJoint Joint);
}
