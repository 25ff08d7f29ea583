using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;
using TeklaMcpServer.Services;
using Xunit;
using Model = Tekla.Structures.Model.Model;
using Beam = Tekla.Structures.Model.Beam;

namespace TeklaMcpServer.Tests.ServicesDH
{
    /// <summary>Orphan drawings: the model lookup and the verdict over the drawings' object lists.</summary>
    public sealed class OrphanDrawingTests
    {
        [Fact]
        public void OnlyADrawingWhoseObjectsAreAllDeletedAndFullyReadIsAnOrphan()
        {
            // Two beams are inserted and one is deleted, which gives one id known to be alive and
            // one known to be deleted.
            var model = new Model();
            var kept = new Beam(new Point(0, 0, 0), new Point(6000, 0, 0)) { Profile = { ProfileString = "HEA200" } };
            var gone = new Beam(new Point(0, 3000, 0), new Point(6000, 3000, 0)) { Profile = { ProfileString = "HEA200" } };
            Assert.True(kept.Insert());
            Assert.True(gone.Insert());
            int keptId = kept.Identifier.ID, goneId = gone.Identifier.ID;
            Assert.True(gone.Delete());

            var collection = new OrphanCollection(new List<DrawingModelObjects>
            {
                new DrawingModelObjects("1", "A1", "gone", "A", "UpToDate", false, false, new List<int> { goneId }),
                new DrawingModelObjects("2", "A2", "mixed", "A", "UpToDate", false, false, new List<int> { goneId, keptId }),
                new DrawingModelObjects("3", "A3", "partly read", "A", "UpToDate", false, false, new List<int> { goneId, 0 }),
            }, null);

            var existence = OrphanDrawingOperations.Existing(model, collection.Drawings.SelectMany(d => d.ObjectIds));
            Assert.Contains(keptId, existence.Alive);
            Assert.DoesNotContain(goneId, existence.Alive);

            // With a limit of 10 drawings, the single orphan fits and nothing is truncated.
            var result = OrphanDrawingOperations.Combine(collection, existence, 10);
            Assert.Equal(1, result.OrphanCount);
            Assert.Equal("A1", Assert.Single(result.Drawings).Mark);
            // One object of the orphan is missing.
            Assert.Equal(1, result.Drawings[0].MissingCount);
            Assert.False(result.Truncated);
        }
    }
}
