/*
 * Records a library tool's name, member keys, fixed arguments and secondary limit, where zero
 * marks a single-member tool.
 */
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using System.Collections.Generic;
using Operation = Tekla.Structures.Model.Operations.Operation;

namespace TeklaMcpServer.Services;

internal sealed record LibraryToolRule(
	string Tool,
	string[] MemberKeys,
	IReadOnlyDictionary<string, string> FixedArguments,
	int MaxSecondaries)
{
	public bool SingleMember => MaxSecondaries == 0;
}
