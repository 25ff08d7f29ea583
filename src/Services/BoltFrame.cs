namespace TeklaMcpServer.Services;

/// <summary>
/// The bolt's local coordinate frame as resolved for a move or offset: the axis the solver's
/// reference direction maps to, whether that axis's sign is known, whether the layout is the
/// one predicted, and why the axis was chosen.
///
/// Equality is structural - <c>record</c> makes <c>Equals</c>/<c>GetHashCode</c> member-wise.
/// </summary>
/// <param name="Axis">The local frame's axis that the bolt's solver-side reference direction maps to.</param>
/// <param name="YSignKnown">Whether the axis's sign is fully determined by the bolt's own part axis.</param>
/// <param name="LayoutAsPredicted">Whether the layout matches the mirror reading this frame states.</param>
/// <param name="Source">The human-readable reason the axis was chosen.</param>
internal sealed record BoltFrame(Vec3 Axis, bool YSignKnown, bool LayoutAsPredicted, string Source);
