using System.Collections.Generic;
using Xunit;

namespace TeklaMcpServer.Tests.Foundations
{
    /// <summary>EnvVars: the OBDEDOR_ name is read before its legacy TEKLA_MCP_ twin.</summary>
    public sealed class EnvVarsTests
    {
        [Fact]
        public void TheNewNameWinsUnlessItIsEmpty()
        {
            var env = new Dictionary<string, string> { ["TEKLA_MCP_HOME"] = "old", ["OBDEDOR_HOME"] = "new" };
            string Read(string name) => env.TryGetValue(name, out var v) ? v : null;

            Assert.Equal("new", EnvVars.Get("TEKLA_MCP_HOME", Read));
            // An empty new value counts as unset, so the legacy value shows through.
            env["OBDEDOR_HOME"] = "";
            Assert.Equal("old", EnvVars.Get("TEKLA_MCP_HOME", Read));
            // A bare prefix has no twin, and neither has a name outside the prefix.
            Assert.Null(EnvVars.AliasOf("TEKLA_MCP_"));
            Assert.Null(EnvVars.AliasOf("PATH"));

            env["OBDEDOR_HOME"] = "new";
            // Setting by the legacy name drops the new twin, which would otherwise still win.
            EnvVars.Set(env, "TEKLA_MCP_HOME", "set");
            Assert.False(env.ContainsKey("OBDEDOR_HOME"));
            Assert.Equal("set", EnvVars.Get("TEKLA_MCP_HOME", Read));
        }
    }
}
