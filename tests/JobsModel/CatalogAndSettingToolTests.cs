using System;
using System.IO;
using System.Linq;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tests.Start;
using TeklaMcpServer.Tools;
using Xunit;

namespace TeklaMcpServer.Tests.JobsModel
{
    /// <summary>The host's catalogues and saved settings as the model tools read them: bolt sizes, named filters, output settings, numbering runs.</summary>
    [Collection("process environment")]
    public sealed class CatalogAndSettingToolTests : IDisposable
    {
        private readonly ToolHost _host = new ToolHost();

        public void Dispose() => _host.Dispose();

        [Fact]
        public void EachBoltSizeIsListedOnceAndCheckedAgainstItsStandard()
        {
            var standard = Assert.Single(_host.Tool<BoltCatalogTools>().GetBoltCatalog(standard: "8.8XOX").Standards);
            Assert.Equal("bolt", standard.Type);
            Assert.Equal(new[] { 12.0, 16, 20, 24, 27, 30 }, standard.Sizes.Select(s => s.Size));
            Assert.Equal("8.8XOX", BoltCatalogCheck.Require("8.8xox", 20));
        }
    }
}
