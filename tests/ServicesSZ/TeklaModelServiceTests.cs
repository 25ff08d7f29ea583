using System;
using System.IO;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesSZ
{
    /// <summary>The model service every model tool goes through, on the host stand-in's model.</summary>
    [Collection("process environment")]
    public sealed class TeklaModelServiceTests
    {
        /// <summary>
        /// Runs once before the first test. A folder set from outside is kept; only an unset
        /// variable gets a new temporary folder.
        /// </summary>
        static TeklaModelServiceTests()
        {
            // The stand-in keeps its model in a folder; a test run without one gets its own.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBDEDOR_STANDIN_MODEL")))
            {
                string folder = Path.Combine(Path.GetTempPath(), "sz-model-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable("OBDEDOR_STANDIN_MODEL", folder);
            }
        }

        [Fact]
        public void ABeamInsertedThroughTheServiceIsListedByNameWithItsProfileAndRole()
        {
            var service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate());
            // A unique name, so the listing finds exactly this beam even in a model other tests
            // and runs also write to.
            string name = "SZ" + Guid.NewGuid().ToString("N").Substring(0, 8);

            // Execute returns the lambda's result, here the GUID of the inserted beam.
            string guid = service.Execute("insert a beam", model =>
            {
                var beam = new Beam(new Point(0, 0, 3000), new Point(6000, 0, 3000)) { Name = name };
                beam.Profile.ProfileString = "HEA200";
                beam.Material.MaterialString = "S355";
                Assert.True(beam.Insert());
                // Committed inside the call, so GetObjects below reads the beam back.
                model.CommitChanges();
                return beam.Identifier.GUID.ToString();
            });

            var listed = service.GetObjects("BEAM", name, true, 10);

            var row = Assert.Single(listed.Objects);
            Assert.Equal(guid, row.Guid);
            Assert.Equal("Beam", row.ModelObjectType);
            Assert.Equal("HEA200", row.Profile);
            Assert.Equal("S355", row.Material);
            Assert.Equal("beam", row.Role);
        }

        [Fact]
        public void AnUnknownTypeIsRefusedWithTheKnownOnes()
        {
            var service = new TeklaModelService(NullLogger<TeklaModelService>.Instance, new TeklaGate());
            // An unknown type throws ArgumentException, and its message lists the known types,
            // BEAM among them.
            var refused = Assert.Throws<ArgumentException>(() => service.GetObjects("GIRDER_THING", null, false, 10));
            Assert.Contains("BEAM", refused.Message);
        }
    }
}
