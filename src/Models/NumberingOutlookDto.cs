using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>Always-present summary of <c>renumber_model</c>: what the check and the renumber would each change, "before you run it" made concrete. When <see cref="PreviewRead"/> is false no check had run, so the counts are 0 and <see cref="PreviewShowsNothing"/> is false (we do not know, rather than "a clean model"). When <see cref="PreviewRead"/> is true every count is exactly what the numbering settings and first marks <strong>would</strong> rebuild.</summary>
/// <param name="PreviewRead">True when good mark-numbering check data was on the model, so the preview counts are real. False when nothing had been checked and the counts default to 0 (unknown, not an empty model).</param>
/// <param name="FirstMarkParts">Final Mark that would start the part numbering chain, the first mark's value when set.</param>
/// <param name="FirstMarkAssemblies">Final Mark that would start the <em>assembly</em> numbering chain.</param>
/// <param name="ModifiedParts">Parts whose check Mark the renumber would rewrite as their own series (0 when MarkInParts is off).</param>
/// <param name="ModifiedAssemblies">Assemblies the renumber would rewrite as their own series, parts and bolts included (0 when MarkInAssemblies is off).</param>
/// <param name="UnnumberedAfter">Parts still unnumbered after the renumber: the unnumberable ones from the check.</param>
/// <param name="FirstMarks">First mark names that would be applied.</param>
/// <param name="PreviewShowsNothing">Every count is 0 and nothing is unnumbered: the Modify preview's diff would come back empty.</param>
public sealed record NumberingOutlookDto(
    bool PreviewRead,
    int FirstMarkParts,
    int FirstMarkAssemblies,
    int ModifiedParts,
    int ModifiedAssemblies,
    int UnnumberedAfter,
    IReadOnlyList<string> FirstMarks,
    bool PreviewShowsNothing);
