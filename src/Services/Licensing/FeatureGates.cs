using System;
using System.Collections.Generic;
using System.Linq;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services.Licensing;

/// <summary>
/// Marks a tool as part of a named, contractual feature (an OIW exchange, say), so a company's licence
/// can switch it off without a new build: <code>obdedor_license_status</code>'s <code>features</code>, the
/// licence's own <code>features</code> field, the menus (<code>TeklaMcpServer.cs</code> and the MainForm
/// classifications read the same lists) and the gate in <code>PackLicenceGateFilter</code> all name the
/// gates by this one key. Tools that carry no key are part of the base product and always pass.
/// </summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class RequiresFeatureAttribute : Attribute
{
    public RequiresFeatureAttribute(string key) => Key = key;

    public string Key { get; }
}

/// <summary>The server's name for each feature-gated tool, built once from the tool list.</summary>
public static class FeatureGates
{
    /// <summary>
    /// Test-only hook to gate a tool the tool list does not mark (the integration tests' filter cases):
    /// "tool=feature;tool=feature", added after the real gates.
    /// </summary>
    public const string TestVariable = "TEKLA_MCP_TEST_FEATURE_TOOLS";

    /// <summary>
    /// The test hook is applied at type load, so its gates exist before Initialize runs.
    /// </summary>
    private static IReadOnlyDictionary<string, string> _gates =
        WithTestHook(new Dictionary<string, string>(StringComparer.Ordinal));

    /// <summary>Tool name to feature key, only the test hook's entries until <see cref="Initialize"/> has run.</summary>
    public static IReadOnlyDictionary<string, string> All => _gates;

    /// <summary>The feature key the tool belongs to, or null for the base product.</summary>
    public static string? KeyOf(string? toolName) =>
        toolName is not null && _gates.TryGetValue(toolName, out string? key) ? key : null;

    /// <summary>From the tool list built at startup.</summary>
    public static void Initialize(IEnumerable<McpServerTool> tools)
    {
        var gates = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var tool in tools)
        {
            RequiresFeatureAttribute? attribute =
                tool.Metadata.OfType<RequiresFeatureAttribute>().LastOrDefault();
            if (attribute is not null) gates[tool.ProtocolTool.Name] = attribute.Key;
        }
        // The whole map is swapped as one reference, so readers see either the old map or the new
        // one, never a half-built one.
        _gates = WithTestHook(gates);
    }

    private static Dictionary<string, string> WithTestHook(Dictionary<string, string> gates)
    {
        foreach (string part in (EnvVars.Get(TestVariable) ?? string.Empty).Split(';'))
        {
            string[] pair = part.Split('=');
            // Parts without exactly one '=', with a blank side, or naming a tool already gated are
            // skipped. The hook never overrides a real gate, and among its own duplicates the
            // first one wins.
            if (pair.Length == 2 && pair[0].Trim().Length > 0 && pair[1].Trim().Length > 0
                && !gates.ContainsKey(pair[0].Trim()))
                gates[pair[0].Trim()] = pair[1].Trim();
        }
        return gates;
    }
}
