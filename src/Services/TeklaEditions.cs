using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services;

/// <summary>
/// One thing an edition does not offer: a token, the words for it, whether the calls it gates are
/// refused (or only noted), and the gates that name those calls.
/// </summary>
public sealed record EditionLack(string Token, string Plain, bool Refuses, IReadOnlyList<EditionGate> Gates);

/// <summary>
/// The Tekla Structures editions this server recognises, by the name the API or the session log
/// gives, and what each lacks. An edition not in the table is unrecognised: nothing is refused.
/// </summary>
public static class TeklaEditions
{
    private static readonly EditionLack SteelNumbering = new("steelNumbering",
        "numbers no steel or precast assemblies", true, new[] { new EditionGate("obdedor_run_numbering") });

    /// <summary>Name, whether it numbers steel, and its lacks.</summary>
    private static readonly (string Name, bool? NumbersSteel, EditionLack[] Lacks)[] Table =
    {
        ("Diamond", true, Array.Empty<EditionLack>()),
        ("Graphite", false, new[] { SteelNumbering }),
        ("Carbon", false, new[] { SteelNumbering }),
        ("Trial", true, Array.Empty<EditionLack>()),
        ("Viewer", false, new[] { SteelNumbering }),
    };

    /// <summary>
    /// The edition a configuration name stands for (an API name such as CONFIGURATION_VIEWER or a
    /// session log name such as Graphite); null when unrecognised.
    /// </summary>
    public static TeklaConfigurationInfo? From(string enumName, string source = "api")
    {
        string text = (enumName ?? string.Empty).Trim();
        string bare = text.StartsWith("CONFIGURATION_", StringComparison.OrdinalIgnoreCase) ? text.Substring("CONFIGURATION_".Length) : text;
        var row = Table.FirstOrDefault(r => string.Equals(r.Name, bare, StringComparison.OrdinalIgnoreCase));
        return row.Name == null ? null : new TeklaConfigurationInfo(text, row.Name, row.NumbersSteel, source);
    }

    /// <summary>What the named edition lacks; none for an unrecognised one.</summary>
    public static IReadOnlyList<EditionLack> Lacks(string? name)
        => Table.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase)).Lacks ?? Array.Empty<EditionLack>();

    /// <summary>Whether any edition gates this call, so the edition needs to be read at all.</summary>
    public static bool AnyGate(string tool, IDictionary<string, JsonElement>? arguments)
        => Table.SelectMany(r => r.Lacks).SelectMany(l => l.Gates).Any(g => g.Matches(tool, arguments));

    /// <summary>The refusal for a call the edition does not offer; null when it does.</summary>
    public static string? Refusal(string name, string tool, IDictionary<string, JsonElement>? arguments)
        => Lacks(name).FirstOrDefault(l => l.Refuses && l.Gates.Any(g => g.Matches(tool, arguments))) is { } lack
            ? $"refused: the {name} edition of Tekla Structures {lack.Plain}. Nothing was done."
            : null;

    /// <summary>The note for a call the edition runs in a weakened form; null otherwise.</summary>
    public static string? LimitedNote(string name, string tool, IDictionary<string, JsonElement>? arguments)
        => Lacks(name).FirstOrDefault(l => !l.Refuses && l.Gates.Any(g => g.Matches(tool, arguments))) is { } lack
            ? $"Note: the {name} edition of Tekla Structures {lack.Plain}."
            : null;

    /// <summary>The edition as reported to clients; "unknown" when it could not be read or recognised.</summary>
    public static TeklaConfigurationDto ToDto(TeklaConfigurationInfo? config, string? fileVersion)
    {
        var lacks = config == null ? Array.Empty<EditionLack>() : Lacks(config.Name);
        return new TeklaConfigurationDto(config?.Name ?? "unknown", config?.Source, config?.ProgramVersion ?? fileVersion,
            config?.NumbersSteel, lacks.Select(l => l.Token).ToList(),
            config == null ? "The edition could not be read; nothing is refused for it."
                : lacks.Count == 0 ? null : "It " + string.Join("; ", lacks.Select(l => l.Plain)) + ": " + string.Join(", ", lacks.SelectMany(l => l.Gates).Select(g => g.Tool).Distinct()) + " refused.");
    }

    /// <summary>One line naming the edition, its version and what it lacks.</summary>
    public static string Line(TeklaConfigurationDto dto)
        => "Tekla edition: " + dto.Name + (dto.Version == null ? string.Empty : ", version " + dto.Version)
           + (dto.Lacks.Count == 0 ? string.Empty : "; lacks: " + string.Join(", ", dto.Lacks))
           + (dto.Note == null ? string.Empty : ". " + dto.Note);
}
