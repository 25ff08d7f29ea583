namespace TeklaMcpServer.Semantic;

using System;
using System.Collections.Generic;

/// <summary>
/// Plain-English glosses for the standard Tekla attribute keys, which are terse by design
/// (<c>BOLT_EDGE_DISTANCE_MIN</c>, <c>ASSEMBLY_POS</c>). On their own such keys embed to almost
/// nothing, so a query about "the smallest bolt to edge distance" could not match them.
/// </summary>
public static class AttributeDescriptions
{
    /// <summary>Descriptions keyed by attribute name, case-insensitively.</summary>
    public static readonly IReadOnlyDictionary<string, string> ByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["NAME"] = "the user-given name of the object",
        ["GUID"] = "the globally unique identifier, stable across sessions and IFC export",
        ["ID"] = "the running model object identifier, unique only within this model",
        ["CLASS"] = "the class number, commonly used to drive the display colour",
        ["PREFIX"] = "the position number prefix",
        ["OBJECT_TYPE"] = "what kind of object this is",
        ["COMMENT"] = "the free-text comment on the object",
        ["PROFILE"] = "the cross-section of the part, e.g. HEA300",
        ["PROFILE_TYPE"] = "the shape family of the cross-section: I, L, U, tube, plate",
        ["MATERIAL"] = "the material grade of the part, e.g. steel S355 or concrete C30/37",
        ["MATERIAL_TYPE"] = "the material category: steel, concrete, timber, misc",
        ["FINISH"] = "the surface treatment or coating, e.g. galvanised or painted",
        ["ASSEMBLY_POS"] = "the assembly position number, the erection mark of the assembly",
        ["PART_POS"] = "the part position number, the piece mark of a single part",
        ["CAST_UNIT_POS"] = "the cast unit position number, the mark of a precast concrete unit",
        ["ASSEMBLY_NAME"] = "the name of the assembly the part belongs to",
        ["ASSEMBLY_PREFIX"] = "the position number prefix used when numbering assemblies",
        ["ASSEMBLY_START_NUMBER"] = "the first number used when numbering assemblies",
        ["WEIGHT"] = "the weight of the part",
        ["WEIGHT_NET"] = "the mass excluding coating and fittings",
        ["WEIGHT_GROSS"] = "the mass including everything welded or bolted on",
        ["LENGTH"] = "the length of the part",
        ["LENGTH_GROSS"] = "the length before any cuts or fittings",
        ["HEIGHT"] = "the height of the part cross-section",
        ["WIDTH"] = "the width of the part cross-section",
        ["AREA"] = "the surface area of the part",
        ["AREA_NET"] = "the surface area excluding openings",
        ["VOLUME"] = "the volume of the part",
        ["VOLUME_NET"] = "the volume excluding openings and cuts",
        ["BOLT_STANDARD"] = "the bolt standard, e.g. 7990 or A325",
        ["BOLT_MATERIAL_LENGTH"] = "how long the bolt itself is",
        ["BOLT_THREAD_LENGTH"] = "the length of the threaded part of the bolt",
        ["BOLT_EDGE_DISTANCE"] = "the distance from the bolt to the edge of the part",
        ["BOLT_EDGE_DISTANCE_MIN"] = "the smallest bolt-to-edge distance in the bolt group",
        ["BOLT_COUNTERSUNK"] = "whether the bolt is countersunk",
        ["BOLT_NPARTS"] = "how many parts the bolt group joins together",
        ["PHASE"] = "the construction phase number the object belongs to",
        ["CURRENT_PHASE"] = "the phase currently set as active in the model",
        ["USER_PHASE"] = "a user-entered phase value on the object",
        ["POUR_PHASE"] = "the concrete pour phase",
        ["POUR_NUMBER"] = "the running number of the concrete pour",
        ["CAMBERING"] = "the precamber built into the beam",
        ["TOP_LEVEL"] = "the elevation of the highest point of the object",
        ["BOTTOM_LEVEL"] = "the elevation of the lowest point of the object",
        ["DATE_CREATE"] = "when the object, for example a drawing, was created",
        ["DATE_MODIFY"] = "when the object, for example a drawing, was last changed",
        ["DATE_PLOT"] = "the date the drawing was printed",
        ["PLOTFILE"] = "the print file name of the drawing",
        ["DR_PART_POS"] = "the part position number as shown on the drawing",
        ["NUMBER_IN_DRAWING"] = "how many of this object appear in the drawing",
        ["USER_FIELD_1"] = "user-defined attribute field 1",
        ["USER_FIELD_2"] = "user-defined attribute field 2",
        ["USER_FIELD_3"] = "user-defined attribute field 3",
        ["USER_FIELD_4"] = "user-defined attribute field 4",
    };
}
