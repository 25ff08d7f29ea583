using System;
using System.IO;
using System.Text.Json;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services;

/// <summary>
/// The company pack a build can carry in the install's <c>customer</c> folder: <c>pack.json</c> names the
/// company (and the pack's revision), its folders hold the company's knowledge, saved tools, connection
/// plug-ins, office catalog and standards, all read-only.
/// </summary>
public sealed partial record CompanyPack(string Company, int? Revision, string DisplayName)
{
    /// <summary>The scope the entries of the pack are listed under.</summary>
    public const string EntryScopeValue = "company";

    /// <summary>The pack's folder beside the server (whether or not a pack is installed).</summary>
    public static string Folder => Path.Combine(ServerPaths.InstallFolder, "customer");

    /// <summary>The installed pack, or null without one (or with one that does not read).</summary>
    public static CompanyPack? Current
    {
        get
        {
            try { return File.Exists(Licensing.PackIdentity.PackFile) ? ParseStrict(File.ReadAllText(Licensing.PackIdentity.PackFile)) : null; }
            catch (Exception) { return null; }
        }
    }

    /// <summary>The pack's words in a sentence: "the company pack of X".</summary>
    public static string EditionWords => "the company pack of " + (Current?.DisplayName ?? "this build");

    public static string? KnowledgeFolder => Existing("knowledge");
    public static string? SavedToolsFolder => Existing("saved-tools");
    public static string? ConnectionPluginsFolder => Existing("connection-plugins");
    public static string? OfficeCatalogFolder => Existing("office-catalog");
    public static string? StandardsFile => Current is null || !File.Exists(Path.Combine(Folder, "standards.json")) ? null : Path.Combine(Folder, "standards.json");

    /// <summary>The refusal a change to a pack entry gets, with what to do instead.</summary>
    public static string ReadOnlyRefusal(string what, string instead) =>
        what + " comes with " + EditionWords + " and is read-only: nothing was changed. " + instead;

    /// <summary>
    /// <c>pack.json</c>'s text: an object with <c>company</c> (required), <c>revision</c> and
    /// <c>companyName</c>. Throws with the reason when the text is not such a pack.
    /// </summary>
    public static CompanyPack ParseStrict(string text)
    {
        using JsonDocument document = JsonDocument.Parse(text);
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object) throw new InvalidDataException("pack.json is not a JSON object");
        string? company = root.TryGetProperty("company", out JsonElement c) && c.ValueKind == JsonValueKind.String ? c.GetString()?.Trim() : null;
        if (string.IsNullOrEmpty(company)) throw new InvalidDataException("pack.json names no company");
        int? revision = null;
        if (root.TryGetProperty("revision", out JsonElement r))
            revision = r.ValueKind == JsonValueKind.Number && r.TryGetInt32(out int n) ? n
                : throw new InvalidDataException("pack.json's revision is not a whole number");
        string? name = root.TryGetProperty("companyName", out JsonElement d) && d.ValueKind == JsonValueKind.String ? d.GetString()?.Trim() : null;
        return new CompanyPack(company!, revision, string.IsNullOrEmpty(name) ? company! : name!);
    }

    private static string? Existing(string name)
    {
        string folder = Path.Combine(Folder, name);
        return Current is not null && Directory.Exists(folder) ? folder : null;
    }
}
