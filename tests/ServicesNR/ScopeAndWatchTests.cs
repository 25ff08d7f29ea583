using System;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesNR
{
    /// <summary>The parent-process watch the start sets up, the post-write scope of a call, and the
    /// outside-scope probe the structure reading asks.</summary>
    [Collection("process environment")]
    public sealed class ScopeAndWatchTests
    {
        [Fact]
        public void TheParentWatchIsOffWhenTheSettingSaysSoAndNeverCallsBack()
        {
            // Restored in finally, because the variable is shared across the process.
            string before = Environment.GetEnvironmentVariable(ParentProcessWatch.EnabledVariable);
            Environment.SetEnvironmentVariable(ParentProcessWatch.EnabledVariable, "Off");
            try
            {
                ParentProcessWatch watch = ParentProcessWatch.Start();
                Assert.False(watch.Watching);
                Assert.Null(watch.ParentPid);
                // The note repeats the setting as it was given.
                Assert.Contains(ParentProcessWatch.EnabledVariable + "=Off", watch.Note);
                bool called = false;
                watch.OnGone(() => called = true);
                // Gone is not signalled within 50 ms and the callback never runs.
                Assert.False(watch.Gone.WaitOne(50));
                Assert.False(called);
            }
            finally
            {
                Environment.SetEnvironmentVariable(ParentProcessWatch.EnabledVariable, before);
            }
        }

        [Fact]
        public void NestedScopesRestoreTheOuterOneAndTheObjectBudgetRunsOut()
        {
            using PostWriteScope outer = PostWriteScope.Begin("obdedor_run_plan", "1");
            // Begin makes the new scope Current. Disposing it brings the outer scope back.
            using (PostWriteScope inner = PostWriteScope.Begin("obdedor_create_beam", "2"))
            {
                Assert.Same(inner, PostWriteScope.Current);
                inner.NoteTagged(new[] { "A" });
                Assert.True(inner.WasTagged("A"));
                // Reading past the budget leaves 0 objects, not a negative count.
                inner.NoteRead(PostWriteScope.MaxObjects + 5);
                Assert.Equal(0, inner.ObjectsLeft);
                Assert.Contains(PostWriteScope.MaxObjects + " objects", inner.BudgetSpent);
            }
            Assert.Same(outer, PostWriteScope.Current);
            // The budget and the tags belong to the scope they were noted in; the outer scope has
            // neither.
            Assert.Null(outer.BudgetSpent);
            Assert.False(outer.WasTagged("A"));
        }

        [Fact]
        public void TheProbeSeesOnlyPartsOutsideTheScopeNearThePoint()
        {
            var model = new Model();
            // Placed far from the origin, so parts that other tests insert into the same model are
            // not near the probed points.
            var beam = new Beam(new Point(5e6, 0, 0), new Point(5e6 + 6000, 0, 0));
            beam.Profile.ProfileString = "HEA200";
            beam.Material.MaterialString = "S355";
            Assert.True(beam.Insert());

            var outside = new OutsideScopeProbe(model, new List<int>());
            // 200 off the beam axis is found with radius 100; 20000 off is not.
            Assert.True(outside.Probe(new[] { 5e6 + 3000, 200, 0 }, 100));
            Assert.False(outside.Probe(new[] { 5e6 + 3000, 20000, 0 }, 100));

            // Listing the beam's ID as part of the scope hides it from the probe.
            var inside = new OutsideScopeProbe(model, new[] { beam.Identifier.ID });
            Assert.False(inside.Probe(new[] { 5e6 + 3000, 200, 0 }, 100));
        }
    }
}
