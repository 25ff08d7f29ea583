using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// The in-use licence — which product it is and when its updates run out.
/// This is the *installed* licence: actual seats in use can be lower than what this row says, because Tekla's own
/// dialog reports the installed licence too.
/// </summary>
/// <remarks>
/// Read from the licence dir Tekla serves for the connected release (<c>lic_dir</c>) — a file it rewrites at startup,
/// so it names the licence actually in use even after an edition switch the registry doesn't. The full date string
/// is Tekla's own and is forwarded verbatim (<see cref="UpdatesUntil"/>); only a clearly-parsed date sets
/// <see cref="Valid"/> false. Read-only.
/// </remarks>
public sealed record LicenceSummaryDto(
	string Kind,
	string Company,
	string UpdatesUntil,
	bool Valid,
	string? Reason)
{
	/// <summary>The licensed platform — the implementation Tekla actually runs — as the server's structured JSON
	/// sentence when both halves of the installed licence line are present, else the raw licence line exactly as
	/// embedded (so a line that isn't the <c>N-W-L-V-VO-PLATFORM</c> shape is never invented). One field deliberately:
	/// two fields together parse a <i>different</i> licence — one platform in use, another sold — so each half is
	/// forwarded only with its counterpart.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Standing { get; init; }

	/// <summary>Days until the updates date — negative when that date has already passed. None when the date is
	/// unparseable (a seat serial, such as a trial, is not a date), so nothing is invented.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? DaysLeft { get; init; }

	/// <summary>
	/// Left out of the JSON when null, like the other optional licence fields, so a reader must
	/// treat a missing key as "not known" rather than as an empty string. Kept separate from the
	/// required UpdatesUntil, which is always written. This record never relates or checks the two
	/// values against each other, and nothing here derives DaysLeft from this field.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Expires { get; init; }

	/// <summary>The <i>account</i> this machine is signed in to — separate from the licence.</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? Account { get; init; }

	/// <summary>Tekla's own word for the account's state (SigningIn, Subscribed, OutOfLicenses…).</summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public string? AccountState { get; init; }
}
