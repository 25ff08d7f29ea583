/*
 * Holds a fixed catalogue of connection components. Each entry has a number, a key, a
 * plain-language account of the joint and when to use it, and a note on which model objects to
 * pick as primary, secondary or detail member. All exposes the whole table in declaration order.
 * For looks up one entry by its number and key together.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// One catalogue row. Number and Key together identify the component. Joint describes what gets
/// built and when it fits. Inputs says which members go in as primary and secondaries, or which
/// member carries a detail.
/// </summary>
public sealed record ConnectionGuideEntry(int Number, string Key, string Joint, string Inputs);

/// <summary>
/// Has no instance state; the table is built once, when the type is first used, and nothing here
/// writes to it afterwards.
/// </summary>
public static class ConnectionGuide
{
	/// <summary>
	/// The 45 numbers are not unique on their own: 14 is shared by j_Stiffened_base_plat and
	/// j_Joining_plates, and 30 by j_Column_stiffeners and j_Seating. Because of this, a lookup
	/// needs the key as well as the number. The keys themselves are all distinct, so a matching
	/// number and key pair selects at most one row. Declaration order is what All hands back.
	/// </summary>
	private static readonly ConnectionGuideEntry[] Entries =
	{
		new(144, "j_End_Plate", "Bolted end plate on a beam end, flexible shear connection to a column flange or web. The default choice for a simple beam-to-column connection.", "primary: the column. secondary: the beam whose end is at the column."),
		new(142, "j_TwoSidedEndPlate", "Bolted end plates for two beams framing into opposite sides of the same column, one connection for both.", "primary: the column. secondaries: the two beams, one on each side."),
		new(146, "j_ShearPlateSimple", "Fin plate (shear tab) welded to the column and bolted to the beam web. Use where the beam web can be bolted and no moment is transferred.", "primary: the column. secondary: the beam."),
		new(118, "j_2_Sided_Fin_Plate", "Fin plates for two beams on opposite sides of one column or girder web.", "primary: the column or girder. secondaries: the two beams."),
		new(141, "j_Angle_cleat_2", "Bolted angle cleat (clip angle) on the beam web, site-bolted both sides. Use when site drilling only is wanted, with no welding on site.", "primary: the supporting column or girder. secondary: the supported beam."),
		new(143, "j_TwoSidedLProfAttach", "Angle cleats for two beams framing into opposite sides of the same support.", "primary: the support. secondaries: the two beams."),
		new(184, "j_FullDepth", "Full-depth shear plate welded to the support and bolted through the full beam web depth, for heavier shear.", "primary: the column or girder. secondary: the beam."),
		new(189, "j_ShearPlatTubeColumn", "Shear plate through or onto a hollow-section (tube or RHS) column, where a plate cannot be bolted to a flange.", "primary: the tube column. secondary: the beam."),
		new(147, "j_WeldedToTopFlange", "Beam seated on and welded to the top flange of a girder or the top of a column, no end plate.", "primary: the girder or column. secondary: the beam sitting on it."),
		new(123, "j_Welded_Beam_To_Beam", "Beam welded directly to another beam with no plate, for a fully welded shop joint.", "primary: the supporting beam. secondary: the supported beam."),
		new(131, "j_ColWithShearPl", "Shear plate connection at a column, with the column prepared for the beam.", "primary: the column. secondary: the beam."),
		new(134, "j_BoltedMomentC", "Bolted moment connection: extended end plate with bolts outside the beam flanges, transferring moment as well as shear.", "primary: the column. secondary: the beam."),
		new(181, "j_MomentType", "Moment connection of a beam to a column, with flange plates or an extended end plate.", "primary: the column. secondary: the beam."),
		new(40, "j_Haunch", "Haunched bolted moment connection, the portal-frame eaves joint: a haunch under the rafter, an end plate onto the column, with stiffeners. Use where a rafter meets a portal column.", "primary: the column. secondary: the rafter or beam at the column flange."),
		new(102, "j_Eaves_Haunch", "Eaves haunch of a portal frame, rafter to column, as a purpose-made eaves joint.", "primary: the column. secondary: the rafter."),
		new(106, "j_Apex_Haunch", "Apex haunch of a portal frame: the ridge joint between two rafters, bolted through end plates.", "primary: one rafter. secondary: the other rafter at the apex."),
		new(27, "j_Stiffened_end_plate", "End plate with stiffeners on the beam, for a stiffer bolted moment joint.", "primary: the column. secondary: the beam."),
		new(186, "j_ColWithStiffeners", "Column stiffened opposite the beam flanges (column stiffeners or web doublers) as part of a moment joint.", "primary: the column. secondary: the beam."),
		new(4, "j_Base_plate", "Base plate with anchor bolts at the bottom of a column. The usual column base.", "detail on the column; reference point at the base."),
		new(14, "j_Stiffened_base_plat", "Base plate with stiffeners (gussets) for a base that carries moment or a heavy column.", "detail on the column."),
		new(16, "j_WebStiffenedBasePla", "Base plate stiffened along the column web.", "detail on the column."),
		new(52, "j_circ_base_plates", "Circular base plate under a round or tube column.", "detail on the tube column."),
		new(44, "j_US_BearingPlate", "Bearing plate under a beam end sitting on concrete or masonry.", "detail on the beam."),
		new(132, "j_Column_Splice", "Bolted or welded column splice: joins one column length to the next, with web and flange plates.", "primary: the lower column. secondary: the upper column."),
		new(137, "j_ColSiteWeldSplice", "Site-welded column splice, with erection plates for alignment.", "primary: the lower column. secondary: the upper column."),
		new(77, "j_US_SpliceJoint", "Beam or girder splice with web and flange plates, bolted.", "primary: one beam. secondary: the beam it is spliced to."),
		new(6, "j_Tube_splice", "Splice between two hollow sections (tube or RHS), bolted through end plates.", "primary: one tube. secondary: the other tube."),
		new(14, "j_Joining_plates", "Joining plates over the joint between two members, the general-purpose splice plate.", "primary: one member. secondary: the other member."),
		new(11, "j_Bolted_gusset", "Bolted gusset plate for a bracing member framing into a beam-column joint.", "primary: the column or beam at the joint. secondaries: the brace(s)."),
		new(20, "j_Tube_gusset", "Gusset plate for a hollow-section (tube or RHS) brace, slotted and welded to the brace.", "primary: the member the gusset attaches to. secondary: the tube brace."),
		new(62, "j_Gusseted_cross", "Crossing braces meeting at a gusset plate away from a joint.", "primary: one brace. secondaries: the crossing brace(s)."),
		new(58, "j_Wraparoud_gusset", "Gusset wrapped around a beam-to-column corner, for a brace at the corner of a frame.", "primary: the column. secondaries: the beam and the brace."),
		new(10, "j_Welded_gusset", "Welded gusset plate for a brace, no bolts through the gusset.", "primary: the supporting member. secondary: the brace."),
		new(165, "j_Heavy_brace", "Heavy bracing connection with a thick gusset and multiple bolt rows.", "primary: the supporting member. secondaries: the brace(s)."),
		new(19, "j_Bracing_cross", "Two flat or angle braces crossing and bolted to each other mid-span.", "primary: one brace. secondary: the other brace."),
		new(3, "j_Stiffeners_macro", "Stiffener plates in a beam or column web at a chosen position, e.g. under a point load.", "detail on the member; reference point where the stiffeners go."),
		new(64, "j_Multiple_Stiffeners", "Several stiffener pairs along a member in one detail.", "detail on the member."),
		new(30, "j_Column_stiffeners", "Stiffeners in a column web, level with a beam's flanges.", "detail on the column."),
		new(22, "j_doubler_plate", "Doubler (web reinforcement) plate on a column or beam web.", "detail on the member."),
		new(2, "j_Endplate_detail", "Cap or end plate closing the end of a member, e.g. the top of a column.", "detail on the member; reference point at the end to close."),
		new(60, "j_webstiff", "Web stiffener at a member end.", "detail on the member."),
		new(30, "j_Seating", "Seating (shelf angle or plate) supporting a beam end from below.", "primary: the supporting member. secondary: the seated beam."),
		new(39, "j_Column_seating", "Seating on a column carrying a beam end.", "primary: the column. secondary: the beam."),
		new(9, "j_Notched_seating", "Seating with the beam end notched around the support.", "primary: the support. secondary: the beam."),
		new(93, "j_Purlin_connection", "Purlin connected to a rafter with a cleat, the roof purlin joint.", "primary: the rafter. secondary: the purlin.")
	};

	/// <summary>
	/// Hands out the backing array itself, typed as a read-only list, without copying it, so
	/// callers see the entries in the order declared above.
	/// </summary>
	public static IReadOnlyList<ConnectionGuideEntry> All => Entries;

	/// <summary>
	/// Matches on number and key together because numbers repeat. For example, For(14,
	/// "j_joining_plates") returns the joining-plates entry and not the stiffened base plate that
	/// also uses 14. The result is null when nothing matches, including when the key exists but
	/// under a different number, such as For(142, "j_End_Plate").
	/// </summary>
	public static ConnectionGuideEntry For(int number, string key)
	{
		// A null or empty key can never equal any key in the table, so the method returns null
		// before scanning.
		if (string.IsNullOrEmpty(key))
		{
			return null;
		}

		// A plain linear scan of the 45 rows; no dictionary or index is built, and each call walks
		// the array from the start.
		foreach (var entry in Entries)
		{
			// The number must match exactly, while the key is compared ordinally ignoring case. So
			// 144 with "J_END_PLATE" finds j_End_Plate, but 144 with "j_Base_plate" finds nothing.
			if (entry.Number == number && string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase))
			{
				return entry;
			}
		}

		// Reached when no row has both the number and the key; callers get null, not an exception.
		return null;
	}
}
