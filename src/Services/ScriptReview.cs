using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Scripting;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Everything the review adds on top of TeklaAssembliesOnly. The plain TQL
/// runner supplies none of it and keeps the base behaviour unchanged.
/// </summary>
public sealed record ScriptReviewOptions(
    Func<SyntaxTree, bool> ReviewTree,
    string OwnAssemblyName,
    Func<string, string, (string Library, string Hint)?> ExtraTypeRule,
    Func<string, string, string, bool, (string Library, string Hint)?> ExtraMemberRule);

/// <summary>
/// The read-only enforcement: rewrite every reported write call into a call
/// to the guard, which names the call and the line it stood on.
/// </summary>
internal static class ScriptReadOnlyGuard
{
    /// <summary>
    /// Name of the static every rewritten write call goes through.
    /// </summary>
    public const string GuardName = "__WriteBlocked";

    /// <summary>
    /// Replaces each reported write call in the script with a call to the
    /// guard that carries the call's symbol and line. Returns null when there
    /// is nothing to rewrite or a write cannot be placed in the script.
    /// </summary>
    public static (string Script, List<string> Rewritten)? Apply(Compilation compilation, string script, IReadOnlyList<ScriptViolationDto> writes)
    {
        // The script is matched by its full text. If no tree in the compilation holds exactly this
        // script, nothing is rewritten.
        var tree = compilation.SyntaxTrees.FirstOrDefault(t => t.GetText().ToString() == script);
        if (tree is null || writes.Count == 0)
        {
            return null;
        }
        var model = compilation.GetSemanticModel(tree);
        SyntaxNode root = tree.GetRoot();
        var lines = tree.GetText().Lines;
        var targets = new Dictionary<ExpressionSyntax, ScriptViolationDto>();
        foreach (var w in writes)
        {
            // A line outside the script, or a write that resolves to no call of its member, makes
            // the whole rewrite fail. The guard is never left half applied.
            if (w.Line < 1 || w.Line > lines.Count)
            {
                return null;
            }
            // Columns count from 1. A column of 0 or below is treated as the start of the line.
            int position = lines[w.Line - 1].Start + Math.Max(0, w.Column - 1);
            string member = w.Symbol.Substring(w.Symbol.LastIndexOf('.') + 1);
            InvocationExpressionSyntax? call = root.FindToken(position).Parent?
                .AncestorsAndSelf()
                .OfType<InvocationExpressionSyntax>()
                .FirstOrDefault(i => model.GetSymbolInfo(i).Symbol is IMethodSymbol m && m.Name == member);
            if (call is null)
            {
                return null;
            }
            // A call bound through ?. or ?[ is replaced together with the whole conditional
            // access it belongs to, so no dangling question mark is left behind.
            ExpressionSyntax target = (ExpressionSyntax?)call.Ancestors().OfType<ConditionalAccessExpressionSyntax>()
                .FirstOrDefault(a => a.WhenNotNull.SpanStart == call.SpanStart) ?? call;
            while (target.Parent is ConditionalAccessExpressionSyntax outer && outer.WhenNotNull == target)
            {
                target = outer;
            }
            // Two writes that reach the same call keep only the last one.
            targets[target] = w;
        }
        // Outermost calls only, last first, so a rewrite cannot move the span
        // of a call still to be rewritten.
        var ordered = targets.Keys.Where(c => !targets.Keys.Any(o => o != c && o.Span.Contains(c.Span)))
            .OrderByDescending(c => c.SpanStart)
            .ToList();
        var sb = new StringBuilder(script);
        var rewritten = new List<string>();
        foreach (var c in ordered)
        {
            var w = targets[c];
            ITypeSymbol? holder = model.GetTypeInfo(c).Type;
            // A call that returns a value gets the guard as a generic with that type, so the
            // replacement keeps the expression's type. A void call or one with no known type gets
            // the plain guard.
            string qualifier = holder is null || holder.SpecialType == SpecialType.System_Void
                ? string.Empty
                : "<" + holder.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat) + ">";
            string original = script.Substring(c.SpanStart, c.Span.Length);
            // Each newline inside the call is carried into the guard call's argument list, so
            // every line after the call keeps its number in the rewritten script and later
            // diagnostics still point at the right line.
            string newlines = new string('\n', original.Count(ch => ch == '\n'));
            int startLine = lines.GetLineFromPosition(c.SpanStart).LineNumber + 1;
            string message = string.Format(CultureInfo.InvariantCulture, "{0}{1}(\"{2}\", {3}{4})",
                GuardName, qualifier, w.Symbol.Replace("\\", "\\\\").Replace("\"", "\\\""), startLine, newlines);
            // This is safe only because the calls are taken last first. Each replacement changes
            // text after its own start, and nothing still waiting lies there.
            sb.Remove(c.SpanStart, c.Span.Length).Insert(c.SpanStart, message);
            rewritten.Add(string.Format(CultureInfo.InvariantCulture, "{0} (line {1})", w.Symbol, startLine));
        }
        // The list was built last first, so reversing it puts it back in script order.
        rewritten.Reverse();
        return (sb.ToString(), rewritten);
    }

    public static string BlockedMessage(string call, int line)
        => string.Format(CultureInfo.InvariantCulture,
            "This run is read-only (allowWrites=false): the write call {0} at line {1} was not run, and nothing was written. To write, run the script with allowWrites=true and confirm=true (scripts.allowWrites must be on in the user's config.json).",
            call, line);

    public static string RecorderBlockedMessage(string call)
        => string.Format(CultureInfo.InvariantCulture,
            "This run may not write: the recorder call for {0} was not run, and nothing was written. The __Obdedor members are the server's own; write x.{0}(...) in the script and run it with allowWrites=true and confirm=true (scripts.allowWrites must be on in the user's config.json).",
            call);
}
