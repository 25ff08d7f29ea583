/*
 * Gates connection builds behind a confirmation. Require returns when confirm is set or
 * ConfirmedByUser.Covers accepts the kind and count. Otherwise it throws ConfirmRequiredException
 * with a question made from the action, an optional location and what will be created. The other
 * helpers label members and pick their end points for such questions.
 */
using System;
using System.Globalization;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

internal static class ConnectionBuildConfirm
{
	public static void Require(
		Model model,
		bool confirm,
		string kind,
		string title,
		string refusal,
		string action,
		Vec3 place,
		string creates,
		int count = 1)
	{
		if (confirm || ConfirmedByUser.Covers(kind, count))
		{
			return;
		}

		throw new ConfirmRequiredException(refusal, kind, count, title, action + At(model, place) + "? " + creates + ".");
	}

	public static string Member(MemberFrame m) => m.Profile + " (" + m.Id.ToString(CultureInfo.InvariantCulture) + ")";

	public static Vec3 EndOf(MemberFrame m, string end) =>
		string.Equals(end, "start", StringComparison.OrdinalIgnoreCase) ? m.StartFace : m.EndFace;

	/// <summary>
	/// Along.Z above zero puts the start face lowest; a level member (Z of zero) takes its end
	/// face.
	/// </summary>
	public static Vec3 BottomOf(MemberFrame column) => column.Along.Z > 0 ? column.StartFace : column.EndFace;

	public static Vec3 TopOf(MemberFrame column) => column.Along.Z > 0 ? column.EndFace : column.StartFace;

	public static Vec3 NearerEnd(MemberFrame m, Vec3 p) =>
		(m.StartFace - p).Length <= (m.EndFace - p).Length ? m.StartFace : m.EndFace;

	private static string At(Model model, Vec3 p)
	{
		// Any failure except WorkPlaneRestoreException gives an empty suffix, so the question is
		// still built without a location.
		try
		{
			var locator = StructureLocation.TryLocator(model);
			return locator == null || (!locator.HasGrid && locator.Levels.Count == 0)
				? string.Empty
				: " at " + locator.Where(new[] { p.X, p.Y, p.Z }, 300d);
		}
		catch (Exception ex) when (ex is not WorkPlaneRestoreException)
		{
			return string.Empty;
		}
	}
}
