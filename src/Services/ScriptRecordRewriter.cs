using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Rewrites the model writes a script makes on <c>Tekla.Structures.Model.ModelObject</c> and the types derived from it
    /// (<c>Insert()</c>, <c>Modify()</c>, <c>Delete()</c> and <c>SetUserProperty(string, double|int|string)</c>) into calls to
    /// recorder methods that take the receiver as their first argument, and lists the writes it does not record.
    /// </summary>
    internal static class ScriptRecordRewriter
    {
        /// <summary>The method a rewritten <c>Insert()</c> call is replaced with; the receiver is its first argument.</summary>
        public const string InsertName = "__ObdedorInsert";

        /// <summary>The method a rewritten <c>Modify()</c> call is replaced with; the receiver is its first argument.</summary>
        public const string ModifyName = "__ObdedorModify";

        /// <summary>The method a rewritten <c>Delete()</c> call is replaced with; the receiver is its first argument.</summary>
        public const string DeleteName = "__ObdedorDelete";

        /// <summary>The method a rewritten <c>SetUserProperty()</c> call is replaced with; the receiver is its first argument.</summary>
        public const string SetUdaName = "__ObdedorSetUda";

        /// <summary>
        /// The full C# name of the type whose <c>Insert</c>/<c>Modify</c>/<c>Delete</c>/<c>SetUserProperty</c> this rewriter governs.
        /// </summary>
        public const string ModelObjectType = "Tekla.Structures.Model.ModelObject";

        /// <summary>Rewrites every governed call inside the script, or returns null if the script is not found or has no governed call.</summary>
        /// <remarks>
        /// Matched by the text of the source, not by reference identity.
        /// </remarks>
        public static Rewritten? Apply(Compilation compilation, string script)
        {
            // The script's tree is found by comparing its whole text, so if two trees hold the
            // same text the first one is used.
            SyntaxTree? tree = compilation.SyntaxTrees.FirstOrDefault(t => t.GetText().ToString() == script);
            if (tree is null)
            {
                return null;
            }

            Rewriter rewriter = new Rewriter(compilation.GetSemanticModel(tree), tree.GetText());
            SyntaxNode root = rewriter.Visit(tree.GetRoot())!;
            // Returning null when nothing was recorded lets the caller keep the original script as
            // it was.
            if (rewriter.Recorded.Count == 0)
            {
                return null;
            }

            // The rewriter reports calls in the order it visits them, where an outer call comes
            // before the calls in its receiver; sorting by start position gives source order.
            List<string> recorded = rewriter.Recorded.OrderBy(r => r.Order).Select(r => r.Description).ToList();
            return new Rewritten(root.ToFullString(), recorded);
        }

        /// <summary>
        /// The recorder a governed method is replaced with, or null if the method is not one this applies to.
        /// </summary>
        internal static string? RecorderFor(IMethodSymbol method)
        {
            // Static methods never match, because the recorder needs an instance to pass as its
            // first argument.
            if (method.IsStatic || !DerivesFromModelObject(method.ContainingType))
            {
                return null;
            }

            string replacement = method.Name;
            // Overloads that take parameters or do not return bool are not governed.
            if ((replacement == "Insert" || replacement == "Modify" || replacement == "Delete")
                && method.Parameters.Length == 0 && method.ReturnType.SpecialType == SpecialType.System_Boolean)
            {
                replacement = method.Name == "Insert" ? InsertName : method.Name == "Modify" ? ModifyName : DeleteName;
                return replacement;
            }
            if (method.Name == "SetUserProperty" && method.Parameters.Length == 2
                && method.ReturnType.SpecialType == SpecialType.System_Boolean
                && method.Parameters[0].Type.SpecialType == SpecialType.System_String
                && method.Parameters[1].Type.SpecialType is SpecialType.System_Double or SpecialType.System_Int32 or SpecialType.System_String)
            {
                return SetUdaName;
            }

            return null;
        }

        /// <summary>True if the type, or any type it derives from, is the exact <c>Tekla.Structures.Model.ModelObject</c>.</summary>
        /// <remarks>The receiver may be written through an alias, so this goes on the symbol, not the spelling of the receiver.</remarks>
        private static bool DerivesFromModelObject(INamedTypeSymbol type)
        {
            for (INamedTypeSymbol? node = type; node is not null; node = node.BaseType)
            {
                // OriginalDefinition is compared so that a constructed generic base still matches
                // on its definition.
                if (node.OriginalDefinition.ToDisplayString() == ModelObjectType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Given the violations that are allowed with writes, returns the calls the rewrite does not record,
        /// one description per call, ordered by position.
        /// </summary>
        public static List<string> NotRecorded(IEnumerable<ScriptViolationDto> violations)
        {
            List<string> notRecorded = new List<string>();
            // Ordering by line and then column makes the list follow source order whatever order
            // the violations arrive in.
            foreach (ScriptViolationDto violation in violations.Where(v => v.AllowedWithWrites).OrderBy(v => v.Line).ThenBy(v => v.Column))
            {
                string symbol = violation.Symbol;
                int dot = symbol.LastIndexOf('.');
                // A symbol with no dot, or one that starts with a dot, is used whole as both type
                // and member.
                string type = dot > 0 ? symbol.Substring(0, dot) : symbol;
                string member = dot > 0 ? symbol.Substring(dot + 1) : symbol;
                string typeName = type.Substring(type.LastIndexOf('.') + 1);
                // Calls to the recorder methods come from the rewrite itself and are not reported
                // as unrecorded writes.
                if (member.StartsWith("__Obdedor", StringComparison.Ordinal))
                {
                    continue;
                }

                // Drawing calls, changes of the transformation plane and model object selection
                // are left out of this list.
                if (type.StartsWith("Tekla.Structures.Drawing", StringComparison.Ordinal)
                    || member == "SetCurrentTransformationPlane" || (member == "Select" && type == "Tekla.Structures.Model.UI.ModelObjectSelector"))
                {
                    continue;
                }

                // Setters on component types are left out of this list, apart from the user
                // property and phase setters, which are still reported.
                if (member.StartsWith("Set", StringComparison.Ordinal)
                    && member != "SetUserProperty" && member != "SetUserProperties" && member != "SetPhase"
                    && typeName is "BaseComponent" or "Component" or "Connection" or "CustomPart" or "Detail" or "Seam" or "ComponentInput")
                {
                    continue;
                }

                string description = string.Format(CultureInfo.InvariantCulture, "{0}.{1} (line {2})",
                    typeName, member, violation.Line);
                // A call reported more than once on the same line is listed only once.
                if (!notRecorded.Contains(description))
                {
                    notRecorded.Add(description);
                }
            }

            return notRecorded;
        }

        /// <summary>The rewritten script and the calls the rewrite recorded.</summary>
        public sealed record Rewritten(string Script, List<string> Recorded);

        private sealed class Rewriter : CSharpSyntaxRewriter
        {
            private SemanticModel _model;
            private Microsoft.CodeAnalysis.Text.SourceText _text;

            public Rewriter(SemanticModel model, Microsoft.CodeAnalysis.Text.SourceText text) : base(false)
            {
                _model = model;
                _text = text;
                Recorded = new List<(int Order, string Description)>();
            }

            public List<(int Order, string Description)> Recorded { get; }

            public override SyntaxNode? VisitInvocationExpression(InvocationExpressionSyntax node)
            {
                string? recorder = null;
                // Only a plain "receiver.Method(...)" form is matched; conditional access such as
                // "a?.Insert()" is not rewritten.
                if (node.Expression is MemberAccessExpressionSyntax { RawKind: (int)SyntaxKind.SimpleMemberAccessExpression }
                    && !node.Ancestors().Any(a => a is TypeDeclarationSyntax)
                    && _model.GetSymbolInfo(node).Symbol is IMethodSymbol method)
                {
                    recorder = RecorderFor(method);
                    if (recorder is not null)
                    {
                        // The line is 1-based, as a script author would count it.
                        int line = _text.Lines.GetLineFromPosition(node.SpanStart).LineNumber + 1;
                        Recorded.Add((node.SpanStart, string.Format(CultureInfo.InvariantCulture,
                            "{0}.{1} (line {2})", method.ContainingType.Name, method.Name, line)));
                    }
                }

                // The children are visited first so that a governed call inside a receiver or
                // argument, as in a.Insert() used within b.SetUserProperty(...), is rewritten too;
                // the outer call is then built from the visited children.
                InvocationExpressionSyntax visited = (InvocationExpressionSyntax)base.VisitInvocationExpression(node)!;
                if (recorder is null || !(visited.Expression is MemberAccessExpressionSyntax ma))
                {
                    return visited;
                }

                ExpressionSyntax receiver = ma.Expression;
                // Counts the line breaks that belong to the call itself, outside the receiver and
                // the arguments, such as a break before ".Insert". Example: a call spanning 3
                // lines whose receiver spans 2 and whose arguments have none gives 2 - 1 - 0 = 1.
                int extraLines = node.ToString().Count(c => c == '\n') - ((MemberAccessExpressionSyntax)node.Expression).Expression.ToString().Count(c => c == '\n')
                    - node.ArgumentList.Arguments.Sum(a => a.ToString().Count(c => c == '\n'));
                // The receiver becomes the first argument, and every argument loses its own trivia
                // so that the only spacing left is the single space after each comma.
                List<ArgumentSyntax> args = new List<ArgumentSyntax> { SyntaxFactory.Argument(receiver.WithoutLeadingTrivia().WithoutTrailingTrivia()) };
                args.AddRange(visited.ArgumentList.Arguments.Select(a => a.WithoutLeadingTrivia().WithoutTrailingTrivia()));
                // The counted breaks go before the closing parenthesis so the rewritten call spans
                // as many lines as the original, which keeps the line numbers of later statements
                // unchanged.
                IEnumerable<SyntaxTrivia> moved = Enumerable.Repeat(SyntaxFactory.EndOfLine("\n"), Math.Max(0, extraLines));
                return SyntaxFactory.InvocationExpression(SyntaxFactory.IdentifierName(recorder),
                    SyntaxFactory.ArgumentList(
                        SyntaxFactory.Token(SyntaxKind.OpenParenToken),
                        SyntaxFactory.SeparatedList(args, Enumerable.Repeat(SyntaxFactory.Token(SyntaxKind.CommaToken).WithTrailingTrivia(SyntaxFactory.Space), Math.Max(0, args.Count - 1))),
                        SyntaxFactory.Token(SyntaxKind.CloseParenToken).WithLeadingTrivia(moved)))
                    .WithLeadingTrivia(visited.GetLeadingTrivia()).WithTrailingTrivia(visited.GetTrailingTrivia());
            }
        }
    }

    /// <summary>Whether scripts may run, whether they may write to the model, where their audit goes and which config file was read.</summary>
    public sealed record ScriptSettings(bool Enabled, bool AllowWrites, string AuditFolder, string ConfigFilePath)
    {
        public const string EnabledVariable = "TEKLA_MCP_SCRIPTS_ENABLED";
        public const string AllowWritesVariable = "TEKLA_MCP_SCRIPTS_ALLOW_WRITES";
        public const string RequireUndoRecordVariable = "TEKLA_MCP_SCRIPTS_REQUIRE_UNDO_RECORD";

        public bool RequireUndoRecord { get; init; }
    }

    /// <summary>JSON options for the script host's wire format, both ways.</summary>
    internal static class ScriptWire
    {
        public static readonly System.Text.Json.JsonSerializerOptions Options = new()
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }

    /// <summary>
    /// What actually became of a launched host process, which is not the same thing as what the host reported.
    /// </summary>
    public sealed class ScriptHostOutcome
    {
        /// <summary>
        /// This is null when the host produced no result.
        /// </summary>
        public ScriptHostResult? Result { get; set; }
        public bool Killed { get; set; }
        public bool ScriptStarted { get; set; }
        public string? KillReason { get; set; }
        public int? ExitCode { get; set; }
        public string StderrTail { get; set; } = string.Empty;

        /// <summary>The output captured before the host was stopped.</summary>
        public string? PartialOutput { get; set; }
        public bool PartialOutputTruncated { get; set; }
        public string Folder { get; set; } = string.Empty;
        public bool FolderKept { get; set; }
        public long ElapsedMs { get; set; }

        public string? JobNote { get; set; }
    }
}
