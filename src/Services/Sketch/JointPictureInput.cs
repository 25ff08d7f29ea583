using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services.Sketch;

/// <summary>
/// Everything <see cref="JointPictureTemplate"/> needs to compose an existing-joint
/// picture series: the two owners' and the detail's own geometry (world space),
/// their colour-coding identities, the detail labels, the kit-of-parts panel lines and
/// the client notes. Built by the joint-picture builder from a Tekla model, or by the
/// design tool from the proposed members — one template, two sources.
/// </summary>
public sealed class JointPictureInput
{
    /// <summary>
    /// Starts as an empty scene rather than null, so a template reading an unfilled input finds no
    /// geometry but never a null reference.
    /// </summary>
    public SketchScene Scene { get; set; } = new SketchScene();

    /// <summary>The isometric overview lens. Tekla: the model's own view (the picture
    /// then shows the whole model, one colour per joint) or a framed corner view.
    /// Design: a frame around the joint carrying the members honestly — the proposal
    /// ghosts lie beyond the bare model's extremes, so a framed view is their only
    /// on-screen presence.</summary>
    public SketchView IsoView { get; set; } = new SketchView();

    /// <summary>The two members framing the joint.</summary>
    public string PrimaryId { get; set; } = string.Empty;
    /// <summary>
    /// Empty by default; a member with no id has no scene piece to colour.
    /// </summary>
    public string SecondaryId { get; set; } = string.Empty;

    /// <summary>The own-geometry detail: its diagram box (its scene piece's group) plus
    /// the scene pieces of its bolt rows / cap plate / local part.</summary>
    public List<string> DetailIds { get; set; } = new List<string>();
    /// <summary>
    /// These ids get their display size from DetailSizes, which is keyed by component id.
    /// </summary>
    public List<string> ComponentDetailIds { get; set; } = new List<string>();

    /// <summary>The diagram-only context (erection position + each member's support
    /// target) — present on the diagram, absent from the isometric overview.</summary>
    public List<string> ContextIds { get; set; } = new List<string>();

    /// <summary>The joint point — mid-height, mid-width between the outer flanges —
    /// and each member's unit run direction.</summary>
    public double[] Centre { get; set; } = { 0, 0, 0 };
    /// <summary>
    /// Defaults are the world X and Y unit vectors, so an input that never sets the directions
    /// still has two perpendicular member runs.
    /// </summary>
    public double[] PrimaryAlong { get; set; } = { 1, 0, 0 };
    public double[] SecondaryAlong { get; set; } = { 0, 1, 0 };

    /// <summary>The larger section's depth — the balloon's scale reference.</summary>
    public double SectionSize { get; set; } = 200;

    /// <summary>
    /// Used as the picture title when the builder leaves it unchanged.
    /// </summary>
    public string Title { get; set; } = "Existing joint";

    /// <summary>The two members' section labels for the diagram's notes.</summary>
    public string PrimaryProfile { get; set; } = string.Empty;
    /// <summary>
    /// Empty by default, which leaves that member with no section label on the diagram.
    /// </summary>
    public string SecondaryProfile { get; set; } = string.Empty;

    /// <summary>
    /// The kit-of-parts panel lines, listed in the order they should be drawn.
    /// </summary>
    public List<string> PlaneLines { get; set; } = new List<string>();

    /// <summary>The honest facts for the client — 'marking shows material only', process
    /// ownership, etc. The builder derives these from the model's own standards.</summary>
    public List<string> Notes { get; set; } = new List<string>();

    /// <summary>Component id -> specification display size ('M20', 'PL 10') for the
    /// diagram's size labels. Model standards in real runs.</summary>
    public Dictionary<string, string> DetailSizes { get; set; } =
        new Dictionary<string, string>(StringComparer.Ordinal);
}
