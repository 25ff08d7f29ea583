using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Models;

/// <summary>
/// One AI connection library entry: a named recommendation plus the
/// Application Builder arguments that let a client replay it.
///
/// <para>Scope, Owner, OwnerName, Revision, AuthorCheck, BasedOn, Project
/// and Picture are omitted from the written document when they are
/// null.</para>
/// </summary>
/// <param name="Name">The user's name for the connection.</param>
/// <param name="Description">The measurement behind the recommendation.</param>
/// <param name="Tool">The tool to replay through.</param>
/// <param name="PrimaryProfile">The Primary profile string, verbatim.</param>
/// <param name="SecondaryProfile">The Secondary profile string, verbatim.</param>
/// <param name="Source">Where the recommendation came from.</param>
/// <param name="SavedUtc">When the entry was last written, UTC.</param>
/// <param name="Arguments">The Application Builder arguments.</param>
/// <param name="Scope">The sharing tier.</param>
/// <param name="Owner">The content hash of the writing account.</param>
/// <param name="OwnerName">The writing account's display name.</param>
/// <param name="Revision">The revision counter.</param>
/// <param name="AuthorCheck">The checksum of the canonical content.</param>
/// <param name="BasedOn">What the entry was copied or regenerated from.</param>
/// <param name="Project">The project it was shared from.</param>
/// <param name="Picture">Optional reference to a connection picture.</param>
public sealed record ConnectionEntryDto(
    string Name,
    string Description,
    string Tool,
    string PrimaryProfile,
    string SecondaryProfile,
    string Source,
    DateTime SavedUtc,
    IReadOnlyDictionary<string, JsonElement> Arguments,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Scope = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Owner = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? OwnerName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? Revision = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? AuthorCheck = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] SharedBasedOn? BasedOn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Project = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ConnectionPictureDto? Picture = null);
