using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Operations;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The scripts review: walks a script's compilation and reports every use of a type or
    /// member that scripts are not allowed to have - anything that starts a process, reaches
    /// the network or the registry, writes files, invokes code by reflection, leaves work
    /// running in the background, or writes to the model or a drawing without being asked.
    /// </summary>
    /// <remarks>
    /// The review works on the code, not on what the code does: it only reports what the
    /// compiler can name. It is a convention for trusted callers, not a sandbox.
    /// </remarks>
    public static class ScriptPolicy
    {
        /// <summary>
        /// This message is shared by the IQueryable table entries below.
        /// </summary>
        private const string ExpressionTreeMessage =
            "IQueryable and its providers run expression trees (calls this review does not " +
            "see); use LINQ to objects (IEnumerable) instead.";
        /// <summary>
        /// This message is shared by the dynamic call-site table entries.
        /// </summary>
        private const string CallSiteMessage = "dynamic call sites are not available to scripts.";

        /// <summary>The write gate's wording, shared by the write messages.</summary>
        private const string WriteHint =
            "a write to the model or a drawing: needs allowWrites=true (with " +
            "scripts.allowWrites enabled in config.json) and confirm=true";

        // Prefix of the recorder members on the globals type; recorded scripts call them in
        // place of model writes.
        public const string RecorderPrefix = "__Obdedor";

        /// <summary>
        /// This is the separator that UNC paths start with, compared against the first character.
        /// </summary>
        private const char Backslash = '\\';

        /// <summary>
        /// Both separator kinds end the host part, so "//srv/a" and "\\srv\a" are judged alike.
        /// </summary>
        private static readonly char[] PathSeparators = { '\\', '/' };

        /// <summary>
        /// The robustness cap: violating code can be enormous and nonsensical, so the
        /// report lists at most this many; the count of the rest is reported separately.
        /// </summary>
        public const int MaxReportedViolations = 50;

        /// <summary>
        /// The violations to put in a report: the first MaxReportedViolations. The
        /// count of problems is reported separately, so nothing is lost by the cap.
        /// </summary>
        public static List<ScriptViolationDto> Cap(List<ScriptViolationDto> violations)
        {
            // When the list is within the cap, the same list instance is returned, not a copy.
            return violations.Count > MaxReportedViolations
                ? violations.Take(MaxReportedViolations).ToList()
                : violations;
        }

        /// <summary>
        /// The count line of a report ("N problem(s)", with a note that only the first
        /// MaxReportedViolations are listed when the cap was applied).
        /// </summary>
        public static string CountText(int total)
        {
            // For example, 73 gives "73 problem(s) (the first 50 are listed in violations)", while
            // exactly 50 gives "50 problem(s)".
            return $"{total} problem(s)" + (total > MaxReportedViolations
                ? $" (the first {MaxReportedViolations} are listed in violations)"
                : string.Empty);
        }

        /// <summary>
        /// Reviews the compilation: reports every violation, in order.
        /// <paramref name="serverAssemblyName"/> is the name of the server's own
        /// assembly, whose types the script may not name (the script gets its
        /// globals), and <paramref name="globalsTypeFullName"/> the one type it may.
        /// </summary>
        public static List<ScriptViolationDto> Review(
            Compilation compilation,
            string serverAssemblyName,
            string globalsTypeFullName)
        {
            // With no options, only the built-in rules apply; recorder calls are refused.
            return Review(compilation, serverAssemblyName, globalsTypeFullName, null);
        }

        /// <summary>
        /// Reviews the compilation under a rule set; <paramref name="options"/> null applies
        /// the built-in rules only.
        /// </summary>
        public static List<ScriptViolationDto> Review(
            Compilation compilation,
            string serverAssemblyName,
            string globalsTypeFullName,
            ScriptReviewOptions? options)
        {
            // An ordinary review: recorder members are refused, not treated as writes.
            return Review(compilation, serverAssemblyName, globalsTypeFullName, options, false);
        }

        /// <summary>
        /// Reviews a script WITH the recorder code appended (the gate's second review):
        /// the __Obdedor calls are reported as model writes that are allowed with writes,
        /// where an ordinary review refuses them as the server's own recorder members.
        /// </summary>
        public static List<ScriptViolationDto> ReviewRecorded(
            Compilation compilation,
            string serverAssemblyName,
            string globalsTypeFullName)
        {
            // Only this entry point turns on recorder calls.
            return Review(compilation, serverAssemblyName, globalsTypeFullName, null, true);
        }

        /// <summary>
        /// All public reviews funnel through here, so every rule applies in the same order.
        /// </summary>
        private static List<ScriptViolationDto> Review(
            Compilation compilation,
            string serverAssemblyName,
            string globalsTypeFullName,
            ScriptReviewOptions? options,
            bool recorderCalls)
        {
            // Ordinal keys keep differently cased symbol names as separate violations.
            var found = new Dictionary<string, ScriptViolationDto>(StringComparer.Ordinal);
            var ctx = new ReviewContext(
                found, serverAssemblyName, globalsTypeFullName, options, compilation,
                recorderCalls);

            foreach (var tree in compilation.SyntaxTrees)
            {
                // A tree the options filter out is skipped entirely, including its directives.
                if (options?.ReviewTree is { } reviewTree && !reviewTree(tree))
                    continue;

                var model = compilation.GetSemanticModel(tree);
                var root = tree.GetRoot();

                // The three passes overlap on purpose: syntax, symbols and operations each see
                // constructs the others miss. The shared found table merges the duplicates.
                ReviewDirectives(root, ctx);
                ReviewSyntax(root, model, ctx);
                ReviewOperations(root, model, ctx);
            }

            // The order is deterministic: line, then column, then rule name in ordinal order for
            // two violations at the same spot.
            return found.Values
                .OrderBy(v => v.Line)
                .ThenBy(v => v.Column)
                .ThenBy(v => v.Rule, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// The violations a user must not be able to approve: every violation that is not
        /// allowed with writes, and those that are when writes are not allowed.
        /// </summary>
        public static List<ScriptViolationDto> Blocking(
            IEnumerable<ScriptViolationDto> violations, bool allowWrites)
        {
            // A violation can only be approved when it is allowed with writes and writes are
            // allowed. With allowWrites false, every violation blocks.
            return violations.Where(v => !v.AllowedWithWrites || !allowWrites).ToList();
        }

        // ---- directives ----

        private static void ReviewDirectives(SyntaxNode root, ReviewContext ctx)
        {
            // #r pulls another assembly (file or global assembly cache) into the compilation;
            // #load pulls another script file. Either is the script extending itself past the
            // review, so neither is allowed.
            foreach (var trivia in root.DescendantTrivia(descendIntoTrivia: true))
            {
                // descendIntoTrivia is needed for the directives to appear. Structured trivia is
                // where #r and #load live, not in the node tree.
                if (trivia.GetStructure() is ReferenceDirectiveTriviaSyntax reference)
                {
                    ctx.Add("directive", "#r", reference.GetLocation(), false,
                        "#r (referencing another assembly) is not allowed in scripts.");
                }
                else if (trivia.GetStructure() is LoadDirectiveTriviaSyntax load)
                {
                    ctx.Add("directive", "#load", load.GetLocation(), false,
                        "#load (loading another script file) is not allowed in scripts.");
                }
            }
        }

        // ---- syntax ----

        private static void ReviewSyntax(
            SyntaxNode root,
            SemanticModel model,
            ReviewContext ctx)
        {
            // The predicate that always returns true makes the walk descend into every node,
            // including lambda bodies and local functions.
            foreach (var node in root.DescendantNodesAndSelf(n => true))
            {
                // continue skips the other checks for this node only. Its children are still
                // visited, because DescendantNodesAndSelf enumerates every node.
                if (node is UnsafeStatementSyntax or
                    FixedStatementSyntax or
                    PointerTypeSyntax or
                    FunctionPointerTypeSyntax or
                    StackAllocArrayCreationExpressionSyntax or
                    ImplicitStackAllocArrayCreationExpressionSyntax)
                {
                    ctx.Add("unsafe", node.Kind().ToString(), node.GetLocation(), false,
                        "Unsafe code (pointers, fixed, stackalloc) is not allowed in scripts.");
                    continue;
                }

                if (node is ExternAliasDirectiveSyntax)
                {
                    ctx.Add("directive", "extern alias", node.GetLocation(), false,
                        "extern alias is not allowed in scripts.");
                    continue;
                }

                // A UNC or device path spelled out as text: two leading slashes or
                // backslashes are a share or device path - opening it is network access.
                var literalText = LiteralText(node);
                // Interpolated strings are checked one text part at a time. The flag tells the
                // allow-list that the text came from an interpolation rather than from a whole
                // literal.
                if (literalText is not null && IsUncOrDevicePath(literalText) &&
                    !OutputPathPolicy.IsUncLiteralAllowed(literalText,
                        node is InterpolatedStringTextSyntax))
                {
                    ctx.Add("network", "UNC or device path", node.GetLocation(), false,
                        "a UNC or device path (two leading slashes or backslashes) is not " +
                        "allowed in scripts, unless it lies under a share the user allowed " +
                        "in config.json output.allowedShares: reading it is network access. " +
                        "Use a local path.");
                }

                if (node is MemberDeclarationSyntax or LocalFunctionStatementSyntax)
                {
                    var modifiers = node is MemberDeclarationSyntax member
                        ? member.Modifiers
                        : ((LocalFunctionStatementSyntax)node).Modifiers;

                    foreach (var modifier in modifiers)
                    {
                        if (modifier.IsKind(SyntaxKind.UnsafeKeyword))
                        {
                            ctx.Add("unsafe", "unsafe", modifier.GetLocation(), false,
                                "Unsafe code is not allowed in scripts.");
                        }
                        else if (modifier.IsKind(SyntaxKind.ExternKeyword))
                        {
                            ctx.Add("interop", "extern", modifier.GetLocation(), false,
                                "extern (native) methods are not allowed in scripts.");
                        }
                    }

                    // The "or" is a pattern combinator inside "is", so this reads as (method or
                    // local function) and has a declared symbol.
                    if (node is MethodDeclarationSyntax or LocalFunctionStatementSyntax &&
                        model.GetDeclaredSymbol(node) is IMethodSymbol declared)
                    {
                        CheckAsyncVoid(declared, node, ctx);
                    }
                }

                // async void lambdas: an anonymous function bound to a delegate with a void
                // return (Action, EventHandler and so on) - it runs after the script has
                // returned, like an async void method.
                if (node is AnonymousFunctionExpressionSyntax anonymous &&
                    anonymous.AsyncKeyword != default &&
                    model.GetSymbolInfo(anonymous).Symbol is IMethodSymbol lambda)
                {
                    CheckAsyncVoid(lambda, anonymous, ctx);
                }

                // A statement that is just a Task expression fires and keeps running after
                // the script has returned: await it, or call .Wait() or .Result.
                if (node is ExpressionStatementSyntax stmt &&
                    IsTaskLike(model.GetTypeInfo(stmt.Expression).Type))
                {
                    ctx.Add("threads", "unawaited Task",
                        stmt.Expression.GetLocation(), false,
                        "a Task that is not awaited keeps running after the script " +
                        "returns (no background work may outlive the call); await it, " +
                        "or call .Wait() or .Result.");
                }

                if (node is ExpressionSyntax or AttributeSyntax)
                {
                    var symbols = model.GetSymbolInfo(node);
                    // Only the resolved symbol can count as a write. Candidate symbols from a
                    // failed or ambiguous binding are checked as reads only.
                    CheckSymbol(symbols.Symbol, node, ctx, IsAssignmentTarget(node));
                    foreach (var candidate in symbols.CandidateSymbols)
                        CheckSymbol(candidate, node, ctx, false);

                    if (node is ExpressionSyntax expression)
                    {
                        var types = model.GetTypeInfo(node);
                        CheckType(types.Type, node, ctx);
                        // ConvertedType catches the type an expression is implicitly converted to,
                        // even when that type is never written out.
                        CheckType(types.ConvertedType, node, ctx);
                    }
                }

                // foreach, await and query clauses call members that no expression of the
                // syntax names (GetEnumerator, GetAwaiter, Select and so on), so the symbols
                // their semantic info resolves are checked here; a declaration's type is
                // checked as written.
                if (node is CommonForEachStatementSyntax forEach)
                {
                    var info = model.GetForEachStatementInfo(forEach);
                    CheckSymbol(info.GetEnumeratorMethod, forEach.Expression, ctx, false);
                    CheckSymbol(info.MoveNextMethod, forEach.Expression, ctx, false);
                    CheckSymbol(info.CurrentProperty, forEach.Expression, ctx, false);
                    CheckSymbol(info.DisposeMethod, forEach.Expression, ctx, false);
                    CheckType(info.ElementType, forEach.Expression, ctx);
                }
                else if (node is AwaitExpressionSyntax awaitExpression)
                {
                    var info = model.GetAwaitExpressionInfo(awaitExpression);
                    CheckSymbol(info.GetAwaiterMethod, awaitExpression, ctx, false);
                    CheckSymbol(info.GetResultMethod, awaitExpression, ctx, false);
                }
                else if (node is QueryClauseSyntax query)
                {
                    var info = model.GetQueryClauseInfo(query);
                    CheckSymbol(info.OperationInfo.Symbol, query, ctx, false);
                    CheckSymbol(info.CastInfo.Symbol, query, ctx, false);
                }
                else if (node is VariableDeclarationSyntax declaration)
                {
                    // For "var", the declaration's type resolves to the inferred type, so a
                    // refused type reached through var is still reported.
                    var type = model.GetTypeInfo(declaration.Type);
                    CheckType(type.Type, declaration.Type, ctx);
                }

                // Collection initializers call Add for every element without naming it, so
                // the Add each element resolves to is checked.
                if (node is ExpressionSyntax initialized &&
                    initialized.Parent is InitializerExpressionSyntax { } initializerList &&
                    initializerList.IsKind(SyntaxKind.CollectionInitializerExpression))
                {
                    CheckSymbol(
                        model.GetCollectionInitializerSymbolInfo(initialized).Symbol,
                        initialized,
                        ctx,
                        false);
                }

            }
        }

        /// <summary>
        /// The value of a string literal or of an interpolated string's text part; null for
        /// any other node.
        /// </summary>
        private static string? LiteralText(SyntaxNode node)
        {
            // ValueText is the value after escapes are resolved, so the regular literal
            // "\\\\srv\\a" is checked as \\srv\a.
            return node switch
            {
                LiteralExpressionSyntax literal when
                    literal.IsKind(SyntaxKind.StringLiteralExpression) ||
                    literal.IsKind(SyntaxKind.Utf8StringLiteralExpression) =>
                    literal.Token.ValueText,
                InterpolatedStringTextSyntax interpolation => interpolation.TextToken.ValueText,
                _ => null,
            };
        }

        /// <summary>
        /// True for text that begins with two slashes or two backslashes followed by a host
        /// and a separator; a host with white space or regular-expression characters in it
        /// is taken for other text.
        /// </summary>
        internal static bool IsUncOrDevicePath(string value)
        {
            var text = value.TrimStart();
            // The && binds tighter than ||. This rejects text shorter than four characters, text
            // that does not start with a slash or backslash, and text whose second character
            // differs from its first. So "/\srv\a" is rejected and "\\srv\a" goes on to the host
            // check.
            if (text.Length < 4 || (text[0] != Backslash && text[0] != '/' || text[1] != text[0]))
            {
                return false;
            }

            // The search starts at index 2, just past the two leading separators. A result of 2
            // means an empty host, as in "///a". A result of -1 means nothing follows the host.
            var end = text.IndexOfAny(PathSeparators, 2);
            if (end <= 2)
            {
                // No separator after the host, or the host is empty.
                return false;
            }

            for (var index = 2; index < end; index++)
            {
                // Any white space or regular-expression character in the host makes the text count
                // as something other than a path. For example "//(a)/b" returns false.
                if (char.IsWhiteSpace(text[index]) || "+*()[]{}^$|".IndexOf(text[index]) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        // ---- operations ----

        private static void ReviewOperations(
            SyntaxNode node,
            SemanticModel model,
            ReviewContext ctx)
        {
            // The compilation unit is never asked for an operation. The walk recurses into its
            // children so that each top-level statement or member gets its own operation tree.
            IOperation operation = null;
            if (node is not CompilationUnitSyntax)
            {
                try
                {
                    operation = model.GetOperation(node);
                }
                catch (Exception)
                {
                    // Some nodes have no operation tree; the syntax and symbol walk still
                    // covers them, and the operation walk below continues wherever it can
                    // reach.
                }
            }

            if (operation is not null)
            {
                ReviewOperationTree(operation, ctx);
            }
            else
            {
                // Recursion only happens where a node has no operation. Once a node yields a tree,
                // its whole subtree is covered by that tree's descendants and is not walked again.
                foreach (var child in node.ChildNodes())
                {
                    ReviewOperations(child, model, ctx);
                }
            }
        }

        private static void ReviewOperationTree(IOperation root, ReviewContext ctx)
        {
            // DescendantsAndSelf reaches implicit operations that no syntax names, such as
            // implicit conversions, compiler-generated calls and lowered parts of patterns. This
            // is why the operation walk runs in addition to the syntax walk.
            foreach (var operation in root.DescendantsAndSelf())
            {
                var syntax = operation.Syntax;

                switch (operation)
                {
                    case IInvocationOperation invocation:
                        CheckSymbol(invocation.TargetMethod, syntax, ctx, false);
                        CheckTypeLookup(invocation, ctx);
                        break;
                    case IObjectCreationOperation creation:
                        CheckSymbol(creation.Constructor, syntax, ctx, false);
                        CheckType(creation.Type, syntax, ctx);
                        break;
                    case IPropertyReferenceOperation property:
                        CheckSymbol(property.Property, syntax, ctx, IsAssigned(operation));
                        break;
                    case IFieldReferenceOperation field:
                        CheckSymbol(field.Field, syntax, ctx, IsAssigned(operation));
                        break;
                    case IEventReferenceOperation eventReference:
                        CheckSymbol(eventReference.Event, syntax, ctx, false);
                        break;
                    case IMethodReferenceOperation method:
                        CheckSymbol(method.Method, syntax, ctx, false);
                        // A type-lookup method used as a method group is always refused, even when
                        // it would later be called with a constant. The argument it will receive
                        // cannot be seen at this point.
                        if (IsTypeLookup(method.Method))
                        {
                            ctx.Add("reflection", "type lookup by name",
                                Anchor(syntax).GetLocation(), false,
                                "a type lookup by name (Type.GetType, Assembly.GetType) used " +
                                "as a delegate is not allowed in scripts; write typeof(X).");
                        }
                        break;
                    // Only user-defined operators and conversions carry an OperatorMethod.
                    // Built-in arithmetic and conversions have none and are not checked here.
                    case IConversionOperation { OperatorMethod: { } conversion }:
                        CheckSymbol(conversion, syntax, ctx, false);
                        break;
                    case IBinaryOperation { OperatorMethod: { } binary }:
                        CheckSymbol(binary, syntax, ctx, false);
                        break;
                    case IUnaryOperation { OperatorMethod: { } unary }:
                        CheckSymbol(unary, syntax, ctx, false);
                        break;
                    case IDynamicInvocationOperation or
                        IDynamicMemberReferenceOperation or
                        IDynamicObjectCreationOperation or
                        IDynamicIndexerAccessOperation:
                        ctx.Add("dynamic", "dynamic", syntax.GetLocation(), false,
                            "dynamic is not allowed in scripts (it bypasses this review).");
                        break;
                    case IFunctionPointerInvocationOperation:
                        ctx.Add("unsafe", "function pointer", syntax.GetLocation(), false,
                            "Function pointers are not allowed in scripts.");
                        break;
                }

                // Every operation's result type is checked, whatever kind of operation it is. This
                // catches types that appear only as intermediate values, such as the result of a
                // chained call that is never stored or named.
                if (operation.Type is { } operationType)
                {
                    CheckType(operationType, syntax, ctx);
                }
            }
        }

        /// <summary>
        /// GetType/ReflectionOnlyGetType on Type, Assembly, Module or TypeInfo with a string
        /// first parameter: looking a type up by a name built at run time reaches types the
        /// review cannot see, so the name must be a constant that names a type the review
        /// would let the script name.
        /// </summary>
        private static bool IsTypeLookup(IMethodSymbol method)
        {
            if (method.Name is not ("GetType" or "ReflectionOnlyGetType") ||
                method.Parameters.Length == 0 ||
                method.Parameters[0].Type.SpecialType != SpecialType.System_String ||
                method.ContainingType is not { } container)
            {
                return false;
            }

            // OriginalDefinition is used so that a constructed containing type still compares
            // equal to its plain name.
            return FullName(container.OriginalDefinition) is "System.Type" or
                "System.Reflection.Assembly" or
                "System.Reflection.Module" or
                "System.Reflection.TypeInfo";
        }

        private static void CheckTypeLookup(IInvocationOperation invocation, ReviewContext ctx)
        {
            var method = invocation.TargetMethod;
            if (!IsTypeLookup(method))
            {
                return;
            }

            var at = Anchor(invocation.Syntax).GetLocation();
            // The first argument is found by parameter ordinal, not by position. A named argument
            // written out of order is still the name that gets checked.
            var first = invocation.Arguments.FirstOrDefault(a =>
                a.Parameter?.Ordinal == 0);

            // An overload that takes resolver delegates runs caller code during the lookup;
            // it is refused like a name built at run time.
            if (!method.Parameters.Any(p => p.Type.TypeKind == TypeKind.Delegate) &&
                first?.Value.ConstantValue is
                    { HasValue: true, Value: string name })
            {
                // The constant name, without its assembly qualifier, is looked up among the
                // types the script compiles against.
                var typeName = TypeNameOf(name);
                // GetTypeByMetadataName takes metadata names, so a nested type must be written
                // with '+'. When it finds no type, the lookup is reported rather than allowed.
                var target = ctx.Compilation.GetTypeByMetadataName(typeName);
                if (target is null)
                {
                    ctx.Add("reflection", "type lookup by name", at, false,
                        $"the type name '{typeName}' is not a type a script can name (not " +
                        "in the assemblies scripts compile against); write typeof(X).");
                }
                else
                {
                    // A constant name that resolves is held to exactly the rules the script would
                    // face by naming the type directly. For example, "System.Diagnostics.Process"
                    // is refused as if Process were written in the code.
                    CheckNamedType(target, invocation.Syntax, ctx);
                }
                return;
            }

            ctx.Add("reflection", "type lookup by name", at, false,
                "looking a type up by a name built at run time is not allowed in scripts (it " +
                "would reach types this review refuses); write typeof(X) or a constant name.");
        }

        /// <summary>
        /// The type name without an assembly qualifier: everything before the first comma
        /// outside square brackets.
        /// </summary>
        private static string TypeNameOf(string name)
        {
            // Depth counts square brackets, so commas inside generic arguments are not treated as
            // the assembly separator. For example "A.B`1[[C, D]], E" gives "A.B`1[[C, D]]", and
            // "X.Y, Asm" gives "X.Y".
            var depth = 0;
            for (var index = 0; index < name.Length; index++)
            {
                switch (name[index])
                {
                    case '[':
                        depth++;
                        break;
                    case ']':
                        depth--;
                        break;
                    // Only a comma at bracket depth zero ends the type name.
                    case ',' when depth == 0:
                        return name.Substring(0, index).Trim();
                }
            }

            return name.Trim();
        }

        /// <summary>
        /// The node a violation is reported at: the member name of a call, member access or
        /// qualified name, and the type of an object creation; any other node itself.
        /// </summary>
        private static SyntaxNode Anchor(SyntaxNode node) =>
            node switch
            {
                InvocationExpressionSyntax { Expression: var callee } => Anchor(callee),
                MemberAccessExpressionSyntax { Name: var name } => name,
                MemberBindingExpressionSyntax { Name: var name } => name,
                ConditionalAccessExpressionSyntax { WhenNotNull: var right } => Anchor(right),
                ObjectCreationExpressionSyntax { Type: var type } => Anchor(type),
                QualifiedNameSyntax { Right: var right } => right,
                AliasQualifiedNameSyntax { Name: var name } => name,
                _ => node,
            };

        private static bool IsAssigned(IOperation operation)
        {
            // IAssignmentOperation includes compound assignments such as +=, so those also mark
            // the target property or field as written.
            return operation.Parent is IAssignmentOperation { Target: var target } &&
                ReferenceEquals(target, operation);
        }

        private static void CheckAsyncVoid(
            IMethodSymbol method,
            SyntaxNode node,
            ReviewContext ctx)
        {
            // Only async methods that return void are reported. An async method returning Task is
            // left to the unawaited-Task check.
            if (method.IsAsync && method.ReturnsVoid)
            {
                var name = node is AnonymousFunctionExpressionSyntax
                    ? "async void lambda"
                    : $"async void {method.Name}";
                ctx.Add("threads", name, node.GetLocation(), false,
                    "an async void method or lambda continues after the script has " +
                    "returned, on another thread (no background work may outlive the " +
                    "call); make it async Task and await it.");
            }
        }

        /// <summary>
        /// Whether a type is a Task or ValueTask (generic or not) - an unawaited
        /// one in a statement keeps running after the script has returned.
        /// A type whose name merely contains Task is not one.
        /// </summary>
        private static bool IsTaskLike(ITypeSymbol? type) =>
            type is INamedTypeSymbol named && FullName(named.OriginalDefinition) is
                "System.Threading.Tasks.Task" or
                "System.Threading.Tasks.ValueTask";

        /// <summary>
        /// Whether a node, or the member access it is the name of, is the left side of an
        /// assignment.
        /// </summary>
        private static bool IsAssignmentTarget(SyntaxNode node)
        {
            var current = node;
            // This climbs only while the node is the Name part of a member access. For a.b.c = 1,
            // starting from c gives a.b.c, which is the left side. Starting from a stops at a,
            // which is not.
            while (current.Parent is MemberAccessExpressionSyntax access &&
                ReferenceEquals(access.Name, current))
            {
                current = access;
            }

            // Only the plain or compound assignment syntax counts as a write. Increments and ref
            // passing are not seen as writes here.
            return current.Parent switch
            {
                AssignmentExpressionSyntax { Left: var left } when ReferenceEquals(left, current) =>
                    true,
                _ => false,
            };
        }

        // ---- types ----

        /// <summary>
        /// Checks a type: the type itself, reached through its original definition,
        /// plus every type argument.
        /// </summary>
        private static void CheckType(
            ITypeSymbol? type,
            SyntaxNode node,
            ReviewContext ctx,
            int depth = 0)
        {
            // Each array element type and each type argument adds one level of depth. For example,
            // List<List<int[]>> reaches int at depth 3.
            if (type is null || depth > 8)
            {
                // The bound only guards against a pathological (deeply nested) type;
                // real scripts never get near it.
                return;
            }

            switch (type)
            {
                case IDynamicTypeSymbol:
                    ctx.Add("dynamic", "dynamic", node.GetLocation(), false,
                        "dynamic is not allowed in scripts (it bypasses this review).");
                    break;
                case IPointerTypeSymbol:
                case IFunctionPointerTypeSymbol:
                    ctx.Add("unsafe", type.ToDisplayString(), node.GetLocation(), false,
                        "Pointer types are not allowed in scripts.");
                    break;
                case IArrayTypeSymbol array:
                    CheckType(array.ElementType, node, ctx, depth + 1);
                    break;
                case INamedTypeSymbol named:
                    CheckNamedType(named, node, ctx);
                    foreach (var argument in named.TypeArguments)
                    {
                        CheckType(argument, node, ctx, depth + 1);
                    }
                    break;
            }
        }

        private static void CheckNamedType(
            INamedTypeSymbol type,
            SyntaxNode node,
            ReviewContext ctx)
        {
            // Rules are matched on the original definition, so List<Process> is checked as
            // List<T>. CheckType then checks Process separately as a type argument.
            var original = type.OriginalDefinition;
            if (IsScriptOwn(original, ctx))
            {
                return;
            }

            var ns = Namespace(original);
            var fullName = FullName(original);

            if (TypeRule(original, ns, fullName, ctx) is { } rule)
            {
                ctx.Add(rule.Rule, fullName, Anchor(node).GetLocation(), false, rule.Reason);
            }
        }

        /// <summary>
        /// Checks a referenced symbol: a type, local or parameter by its type; a member by
        /// its containing type and the member rules.
        /// </summary>
        private static void CheckSymbol(
            ISymbol? symbol,
            SyntaxNode node,
            ReviewContext ctx,
            bool isWrite)
        {
            if (symbol is null)
            {
                return;
            }

            if (symbol is ITypeSymbol type)
            {
                CheckType(type, node, ctx, 0);
                return;
            }

            if (symbol is INamespaceSymbol or ILabelSymbol or IPreprocessingSymbol or
                IDiscardSymbol)
            {
                return;
            }

            if (symbol is ILocalSymbol local)
            {
                CheckType(local.Type, node, ctx, 0);
                return;
            }

            if (symbol is IParameterSymbol parameter)
            {
                CheckType(parameter.Type, node, ctx, 0);
                return;
            }

            if (symbol is IRangeVariableSymbol)
            {
                return;
            }

            // An extension method is checked as the method it was reduced from, together
            // with its type arguments.
            if (symbol is IMethodSymbol method)
            {
                // The reduced form of an extension call has the receiver as its ContainingType.
                // Switching to ReducedFrom makes the static class (Enumerable, Queryable and so
                // on) the type that is checked. Type arguments are checked explicitly because the
                // checks below look only at the containing type.
                method = method.ReducedFrom ?? method;
                foreach (var argument in method.TypeArguments)
                {
                    CheckType(argument, node, ctx);
                }

                symbol = method;
            }

            // Symbols without a containing type, such as a script's top-level locals or functions,
            // have nothing further to check.
            if (symbol.ContainingType?.OriginalDefinition is not { } container)
            {
                return;
            }

            // A delegate's BeginInvoke/EndInvoke runs the delegate on a thread-pool thread.
            if (container.TypeKind == TypeKind.Delegate &&
                symbol.Name is "BeginInvoke" or "EndInvoke")
            {
                ctx.Add("threads", $"{container.Name}.{symbol.Name}",
                    Anchor(node).GetLocation(), false,
                    $"{container.Name}.{symbol.Name}: a delegate's BeginInvoke runs it on a " +
                    "thread-pool thread (no background work may outlive the call); call it " +
                    "directly.");
                return;
            }

            // Members of the script's own types are skipped. The types they use are still checked
            // where they appear in the script's code.
            if (IsScriptOwn(container, ctx))
            {
                return;
            }

            CheckNamedType(container, node, ctx);

            var ns = Namespace(container);
            var fullName = FullName(container);
            // Constructors are reported under ".ctor", the name the member rules match against.
            var member = symbol is IMethodSymbol { MethodKind: MethodKind.Constructor }
                ? ".ctor"
                : symbol.Name;

            // A property accessor is reported under the property's name; its setter is a write.
            if (symbol is IMethodSymbol accessor && accessor.AssociatedSymbol is IPropertySymbol property)
            {
                member = property.Name;
                // The |= keeps a write that the caller already detected from the assignment
                // syntax.
                isWrite |= accessor.MethodKind == MethodKind.PropertySet;
            }

            var where = fullName + "." + member;

            if (MemberRule(container, ns, fullName, member, symbol, isWrite, ctx) is { } rule)
            {
                ctx.Add(rule.Rule, where, Anchor(node).GetLocation(), rule.AllowedWithWrites,
                    $"{where}: {rule.Reason}");
            }

        }

        private static bool IsScriptOwn(INamedTypeSymbol type, ReviewContext ctx)
        {
            // The interactive assembly is the script submission itself. Types it declares, and
            // symbols without an assembly, are the script's own.
            if (type.ContainingAssembly is null || type.ContainingAssembly.IsInteractive)
            {
                return true;
            }

            // The options can name another assembly whose types count as the script's own; the
            // match is ordinal and case-sensitive.
            return ctx.Options?.OwnAssemblyName is { } own &&
                string.Equals(type.ContainingAssembly.Name, own, StringComparison.Ordinal);
        }

        /// <summary>
        /// The rule a type breaks, if any: the options' extra rule first, then the refused
        /// types, System.Diagnostics, the refused namespaces, Tekla's internal namespaces,
        /// event sources and process starters, the server's own types and macros.
        /// </summary>
        private static (string Rule, string Reason)? TypeRule(
            INamedTypeSymbol type,
            string ns,
            string fullName,
            ReviewContext ctx)
        {
            // A rule from the options takes precedence over every built-in type rule. It can only
            // add a refusal: a null result falls through to the built-in checks.
            if (ctx.Options?.ExtraTypeRule?.Invoke(ns, fullName) is { } extra)
            {
                return extra;
            }

            // The table is keyed by the arity-free full name from FullName, and it is checked
            // before the namespace rules so that a type gets its own, more specific reason.
            if (RefusedTypes.TryGetValue(fullName, out var refused))
            {
                return refused;
            }

            // All of System.Diagnostics and the namespaces below it are refused. The exceptions
            // are the listed type names, and only when they sit directly in System.Diagnostics,
            // plus everything under System.Diagnostics.CodeAnalysis.
            if (InNamespace(ns, "System.Diagnostics") &&
                !(ns == "System.Diagnostics" && AllowedDiagnosticsTypes.Contains(type.Name)) &&
                !InNamespace(ns, "System.Diagnostics.CodeAnalysis"))
            {
                return ("diagnostics",
                    "System.Diagnostics is not available to scripts except Stopwatch, " +
                    "FileVersionInfo, StackTrace, StackFrame and the debugger attributes: its " +
                    "trace listeners, Trace, Debug, EventLog and PerformanceCounter write files " +
                    "or system logs.");
            }

            // The first matching prefix decides the rule, so table order matters.
            // "Microsoft.CSharp.RuntimeBinder" is listed before "Microsoft.CSharp" and is
            // therefore reported as "dynamic" rather than "process".
            foreach (var prefix in RefusedNamespaces)
            {
                if (InNamespace(ns, prefix))
                {
                    return (RuleForNamespace(prefix),
                        "the " + prefix + " namespace is not available to scripts.");
                }
            }

            // A namespace is treated as internal when any one of its dotted segments ends in
            // "Internal", not only the last one.
            if (IsTeklaNamespace(ns) &&
                ns.Split('.').Any(segment => segment.EndsWith("Internal", StringComparison.Ordinal)))
            {
                return ("tekla-internal",
                    "Tekla's internal namespace " + ns + " is not available to scripts " +
                    "(undocumented entry points, including macros and akit).");
            }

            if (IsTeklaNamespace(ns) && type.Name.EndsWith("Events", StringComparison.Ordinal))
            {
                return ("threads",
                    "Tekla's event sources (" + type.Name + ") are not available to scripts: " +
                    "their callbacks arrive on other threads, after the script has returned.");
            }

            if (IsTeklaNamespace(ns) && type.Name == "ExtensionStarterHelper")
            {
                return ("process",
                    "ExtensionStarterHelper starts a process (LaunchTool); starting processes " +
                    "is not allowed in scripts, with or without allowWrites.");
            }

            if (ns.StartsWith("TeklaStructuresInternal", StringComparison.Ordinal))
            {
                return ("tekla-internal", "TeklaStructuresInternal is not available to scripts.");
            }

            // The assembly name comparison ignores case. Only the globals type and ScriptArgs are
            // exempt, so any other public type in the server assembly is refused.
            if (string.Equals(type.ContainingAssembly?.Name, ctx.ServerAssemblyName,
                    StringComparison.OrdinalIgnoreCase) &&
                fullName != ctx.GlobalsTypeFullName &&
                fullName != typeof(ScriptArgs).FullName)
            {
                return ("server-internals",
                    "this server's own types are not available to scripts; use the script " +
                    "globals (Model, Drawings, Print, Result, Resolve, Selected, Args).");
            }

            if (type.Name == "MacroBuilder")
            {
                return ("macro", "macros (MacroBuilder, akit) are not available to scripts.");
            }

            return null;
        }

        /// <summary>The rule name a refused namespace is reported under.</summary>
        private static string RuleForNamespace(string prefix) =>
            prefix switch
            {
                "System.Net" => "network",
                "Microsoft.Win32" => "registry",
                "System.Reflection.Emit" => "reflection",
                "System.Runtime.InteropServices" => "interop",
                "System.Runtime.Remoting" => "interop",
                "System.Runtime.Serialization" => "reflection",
                "Microsoft.CSharp.RuntimeBinder" => "dynamic",
                "Trimble.Remoting" => "tekla-internal",
                "Tekla.Macros" => "macro",
                "System.Linq.Expressions" => "reflection",
                "System.Dynamic" => "dynamic",
                "Microsoft.CSharp" or "System.CodeDom" or "Microsoft.VisualBasic" or
                    "Microsoft.JScript" or "System.Management" => "process",
                "System.Runtime.Hosting" or "System.Security.Policy" or "System.Resources" or
                    "System.Configuration" or "System.Security.Permissions" => "reflection",
                "System.IO.Ports" or "System.Media" => "network",
                _ => "file-write",
            };

        /// <summary>
        /// The rule a member breaks, if any, and whether allowing writes covers it.
        /// </summary>
        private static (string Rule, string Reason, bool AllowedWithWrites)? MemberRule(
            INamedTypeSymbol type,
            string ns,
            string typeName,
            string member,
            ISymbol symbol,
            bool isWrite,
            ReviewContext ctx)
        {
            // A member rule from the options is never covered by allowing writes, and it takes
            // precedence over every built-in member rule.
            if (ctx.Options?.ExtraMemberRule?.Invoke(ns, typeName, member, isWrite) is { } extra)
            {
                return (extra.Item1, extra.Item2, false);
            }

            // The recorder check comes before every other member rule. In the recorded review
            // these calls are write violations that writes can approve; in an ordinary review they
            // are refused outright.
            if (typeName == ctx.GlobalsTypeFullName &&
                member.StartsWith(RecorderPrefix, StringComparison.Ordinal))
            {
                return ctx.RecorderCalls
                    ? ("tekla-write", "a recorded model write: " + WriteHint + ".", true)
                    : ("recorder",
                        "the __Obdedor members are the server's own recorder calls and are not " +
                        "available to scripts; write x.Insert(), x.Modify(), x.Delete() or " +
                        "x.SetUserProperty(name, value), which need allowWrites=true.",
                        false);
            }

            // CommitChanges is refused without the write allowance, even though TeklaWriteRule
            // would otherwise report it as an approvable write.
            if (typeName == "Tekla.Structures.Model.Model" && member == "CommitChanges")
            {
                return ("commit",
                    "the script must not commit; pass commit=true to the tool, which commits " +
                    "once after the script succeeded.",
                    false);
            }

            if (IsTeklaNamespace(ns) && type.Name == "Operation" && member == "RunMacro")
            {
                return ("macro",
                    "running Tekla macros is not allowed in scripts (use obdedor_run_macro, which " +
                    "has its own allow-list).",
                    false);
            }

            // Every Tekla event member is refused here. Because of this, TeklaWriteRule never
            // needs to look at events.
            if (IsTeklaNamespace(ns) && symbol is IEventSymbol)
            {
                return ("threads",
                    "subscribing to a Tekla event is not allowed in scripts: its callbacks " +
                    "arrive on other threads, after the script has returned.",
                    false);
            }

            if (IsTeklaNamespace(ns) && type.Name == "ExtensionStarterHelper")
            {
                return ("process",
                    "ExtensionStarterHelper starts a process (LaunchTool); starting processes " +
                    "is not allowed in scripts, with or without allowWrites.",
                    false);
            }

            switch (typeName)
            {
                // CurrentDirectory is refused only as an assignment target; reading it is allowed.
                case "System.Environment"
                    when member is "Exit" or "FailFast" or "SetEnvironmentVariable" ||
                        (member == "CurrentDirectory" && isWrite):
                    return ("environment",
                        "ending the process or changing its environment is not allowed in " +
                        "scripts.",
                        false);
                // ".ctor" matches the name CheckSymbol gives constructors, so "new Task(...)" is
                // refused as well.
                case "System.Threading.Tasks.Task"
                    when member is "Run" or "Factory" or "Start" or ".ctor" or "ContinueWith" or
                        "RunSynchronously":
                    return ("threads",
                        "starting background tasks is not allowed in scripts (no background " +
                        "work may outlive the call); await what you call instead.",
                        false);
                case "System.Threading.CancellationToken"
                    when member is "Register" or "UnsafeRegister":
                    return ("threads",
                        "CancellationToken.Register runs its callback on another thread when " +
                        "the time limit fires; it is not allowed in scripts. Poll " +
                        "CancellationToken.IsCancellationRequested instead.",
                        false);
                case "System.Delegate" or "System.MulticastDelegate"
                    when member is "CreateDelegate" or "DynamicInvoke":
                    return ("reflection",
                        "creating or invoking delegates by reflection is not allowed in scripts.",
                        false);
                case "System.Type"
                    when member is "InvokeMember" or "GetTypeFromProgID" or "GetTypeFromCLSID":
                    return ("reflection",
                        "invoking members or COM types by reflection is not allowed in scripts.",
                        false);
                case "System.RuntimeMethodHandle" when member == "GetFunctionPointer":
                    return ("reflection", "function pointers are not allowed in scripts.", false);
                case "System.Text.RegularExpressions.Regex" when member == "CompileToAssembly":
                    return ("file-write",
                        "Regex.CompileToAssembly writes an assembly file; it is not allowed in " +
                        "scripts.",
                        false);
                case "System.IO.DriveInfo" when isWrite && symbol is IPropertySymbol:
                    return ("file-write",
                        "changing a drive (its volume label) is not allowed in scripts.",
                        false);
                case "System.IO.Path" when member == "GetTempFileName":
                    return ("file-write",
                        "GetTempFileName creates a file; it is not allowed in scripts.",
                        false);
                // The two case labels share one body. The FileInfo family also refuses property
                // assignments, for example setting Attributes or LastWriteTime.
                case "System.IO.File" or "System.IO.Directory"
                    when FileWriteMembers.Contains(member) ||
                        StartsWithAny(member, FileWritePrefixes):
                case "System.IO.FileInfo" or "System.IO.FileSystemInfo" or "System.IO.DirectoryInfo"
                    when FileWriteMembers.Contains(member) ||
                        StartsWithAny(member, FileWritePrefixes) ||
                        (isWrite && symbol is IPropertySymbol):
                    return ("file-write",
                        "writing, moving or deleting files and folders is not allowed in " +
                        "scripts; return data through Result or Print.",
                        false);
            }

            // System.ComponentModel is included so that descriptor members such as a
            // PropertyDescriptor's SetValue are refused like reflection.
            if ((InNamespace(ns, "System.Reflection") || InNamespace(ns, "System.ComponentModel")) &&
                ReflectionInvokeMembers.Contains(member))
            {
                return ("reflection",
                    "reflection that invokes, sets or loads is not allowed in scripts (reading " +
                    "types and members is).",
                    false);
            }

            if (InNamespace(ns, "System.Linq.Expressions") &&
                member is "Compile" or "CompileToMethod")
            {
                return ("reflection", "compiling expression trees is not allowed in scripts.", false);
            }

            // Only the static Create with a string first parameter is refused. A parameterless
            // Create() on the same type passes.
            if (InNamespace(ns, "System.Security.Cryptography") && member == "Create" &&
                symbol is IMethodSymbol create && symbol.IsStatic &&
                create.Parameters.Length > 0 &&
                create.Parameters[0].Type.SpecialType == SpecialType.System_String)
            {
                return ("reflection",
                    "creating an algorithm by NAME creates an object of any type; use the " +
                    "parameterless Create() or new.",
                    false);
            }

            if (IsTeklaNamespace(ns) &&
                TeklaWriteRule(type, ns, typeName, member, symbol, isWrite) is { } reason)
            {
                return ("tekla-write", reason, true);
            }

            return null;
        }

        /// <summary>
        /// The reason a Tekla member writes to the model, a view or a drawing, or null when
        /// it only reads.
        /// </summary>
        private static string? TeklaWriteRule(
            INamedTypeSymbol type,
            string ns,
            string typeName,
            string member,
            ISymbol symbol,
            bool isWrite)
        {
            // Read-only namespaces and the two display types are never treated as writes, whatever
            // their member names are.
            if (IsReadOnlyTeklaNamespace(ns) ||
                type.Name is "GraphicsDrawer" or "ModelObjectVisualization")
            {
                return null;
            }

            var method = symbol as IMethodSymbol;
            // Constructors, fields, events and the listed read members are never Tekla writes
            // here. Creating a model object in memory does not change the model until Insert or
            // Modify is called.
            if (method is { MethodKind: MethodKind.Constructor } ||
                symbol is IFieldSymbol or IEventSymbol ||
                ReadMembers.Contains(member))
            {
                return null;
            }

            // On these types, every method is a write unless its name starts with a reader prefix.
            // For example, a ModelHandler method named Save is a write and one named GetInfo is
            // not.
            if (method is not null &&
                (WholeWriteTypes.Contains(type.Name) ||
                    typeName == "Tekla.Structures.Model.UI.ViewHandler") &&
                !StartsWithAny(member, ReaderPrefixes))
            {
                return type.Name == "Operation"
                    ? "every static Tekla Operation member is treated as " + WriteHint + "."
                    : type.Name + " members other than Get*/Is* change the model, a view or a " +
                        "drawing: " + WriteHint + ".";
            }

            // Past this point only methods are judged. A property reference itself is never a
            // Tekla write here; its setter arrives as a method symbol named after the property.
            if (method is null)
            {
                return null;
            }

            // Select on the model selector is a write while Select elsewhere is not. This is why
            // it is matched by type before the generic prefix lists.
            if (member == "Select" && typeName == "Tekla.Structures.Model.UI.ModelObjectSelector")
            {
                return "changing the user's selection is " + WriteHint + ". Or return the ids " +
                    "from the script and select them with obdedor_select_objects.";
            }

            if (typeName == "Tekla.Structures.Drawing.UI.DrawingObjectSelector" &&
                (member.StartsWith("Select", StringComparison.Ordinal) ||
                    member.StartsWith("Unselect", StringComparison.Ordinal)))
            {
                return "changing the drawing selection is " + WriteHint + ".";
            }

            // This is matched by member name alone, on any Tekla type outside the read-only
            // namespaces.
            if (member == "SetCurrentTransformationPlane")
            {
                return "the script host keeps the global work plane for the script and restores " +
                    "yours afterwards; changing it is " + WriteHint + ".";
            }

            // The prefix match is ordinal and case-sensitive, so "SetUserProperty" and "Settings"
            // both match "Set". "settle" would not match.
            if (member is "Insert" or "Modify" or "Delete" or "CommitChanges" ||
                WriteMembers.Contains(member) ||
                StartsWithAny(member, WritePrefixes))
            {
                return WriteHint + ".";
            }

            return null;
        }

        private static bool IsReadOnlyTeklaNamespace(string ns) =>
            InNamespace(ns, "Tekla.Structures.Geometry3d") ||
            InNamespace(ns, "Tekla.Structures.Datatype") ||
            InNamespace(ns, "Tekla.Common.Geometry") ||
            InNamespace(ns, "Tekla.Structures.Solid");

        private static bool IsTeklaNamespace(string ns) =>
            InNamespace(ns, "Tekla") || InNamespace(ns, "Trimble");

        /// <summary>Whether a namespace is the prefix namespace or one below it.</summary>
        private static bool InNamespace(string ns, string prefix) =>
            ns.Length >= prefix.Length &&
            ns.StartsWith(prefix, StringComparison.Ordinal) &&
            (ns.Length == prefix.Length || ns[prefix.Length] == '.');

        /// <summary>
        /// The comparison is ordinal: case matters, and the match is a prefix match only.
        /// </summary>
        private static bool StartsWithAny(string name, IEnumerable<string> prefixes) =>
            prefixes.Any(prefix => name.StartsWith(prefix, StringComparison.Ordinal));

        // ---- rule tables ----

        /// <summary>
        /// Whole namespaces a script must not reference; a prefix also covers the
        /// namespaces below it.
        /// </summary>
        private static readonly string[] RefusedNamespaces =
        {
            "System.Net",
            "Microsoft.Win32",
            "System.Reflection.Emit",
            "System.Runtime.InteropServices",
            "System.Runtime.Remoting",
            "System.Runtime.Serialization",
            "System.Security.Principal",
            "System.Security.AccessControl",
            "System.IO.Pipes",
            "System.IO.MemoryMappedFiles",
            "System.IO.IsolatedStorage",
            "Microsoft.CSharp.RuntimeBinder",
            "Trimble.Remoting",
            "Tekla.Macros",
            // Expression trees, dynamic binders, and code providers that compile and
            // execute code.
            "System.Linq.Expressions",
            "System.Dynamic",
            "System.CodeDom",
            "Microsoft.CSharp",
            "Microsoft.VisualBasic",
            "Microsoft.JScript",
            "System.Resources",
            "System.Configuration",
            "System.Runtime.Hosting",
            "System.Security.Policy",
            "System.Security.Permissions",
            "System.Management",
            "System.Media",
            "System.IO.Ports",
        };

        /// <summary>
        /// Types refused outright.
        /// </summary>
        private static readonly Dictionary<string, (string Rule, string Reason)> RefusedTypes =
            new(StringComparer.Ordinal)
            {
                ["System.Diagnostics.Process"] =
                    ("process", "starting or controlling processes is not allowed in scripts."),
                ["System.Diagnostics.ProcessStartInfo"] =
                    ("process", "starting processes is not allowed in scripts."),
                ["System.Diagnostics.Debugger"] =
                    ("process", "the debugger is not available to scripts."),
                ["System.Diagnostics.EventLog"] =
                    ("process", "the Windows event log is not available to scripts."),
                ["System.Activator"] =
                    ("reflection", "creating objects by reflection is not allowed in scripts."),
                ["System.AppDomain"] =
                    ("appdomain", "AppDomain is not available to scripts."),
                ["System.AppDomainSetup"] =
                    ("appdomain", "AppDomain is not available to scripts."),
                ["System.GC"] = ("gc", "GC is not available to scripts."),
                ["System.Console"] =
                    ("console", "the console is not available to scripts (it is not the output); use Print(...)."),
                ["System.Threading.Thread"] = ("threads",
                    "threads are not allowed in scripts (no background work may outlive the call)."),
                // Background work: the thread pool, timers, Parallel, task factories and
                // background workers.
                ["System.Threading.ThreadPool"] = ("threads",
                    "the thread pool is not available to scripts (no background work may " +
                    "outlive the call)."),
                ["System.Threading.Timer"] = ("threads",
                    "timers are not allowed in scripts (no background work may outlive the call)."),
                ["System.Timers.Timer"] = ("threads",
                    "timers are not allowed in scripts (no background work may outlive the call)."),
                ["System.Threading.Tasks.Parallel"] = ("threads",
                    "Parallel is not allowed in scripts: every Tekla call must stay on one sequence."),
                ["System.Threading.Tasks.TaskFactory"] = ("threads",
                    "starting tasks (TaskFactory, generic or not) is not allowed in scripts (no " +
                    "background work may outlive the call)."),
                ["System.ComponentModel.BackgroundWorker"] = ("threads",
                    "BackgroundWorker runs on a thread-pool thread; it is not allowed in scripts " +
                    "(no background work may outlive the call)."),
                // Parallel queries spread the query across thread-pool workers.
                ["System.Linq.ParallelEnumerable"] = ("threads",
                    "PLINQ (AsParallel, ParallelEnumerable) is not allowed in scripts: every " +
                    "Tekla call must stay on one sequence."),
                ["System.Linq.ParallelQuery"] = ("threads",
                    "PLINQ (AsParallel, ParallelQuery) is not allowed in scripts: every Tekla " +
                    "call must stay on one sequence."),
                ["System.Linq.OrderedParallelQuery"] = ("threads",
                    "PLINQ (AsParallel, ParallelQuery) is not allowed in scripts: every Tekla " +
                    "call must stay on one sequence."),
                ["System.IO.FileStream"] = ("file-write",
                    "FileStream is not allowed in scripts (it can write); read files with " +
                    "File.ReadAllText, ReadAllLines or ReadAllBytes."),
                ["System.IO.StreamWriter"] = ("file-write",
                    "StreamWriter is not allowed in scripts (it writes files); return data " +
                    "through Result or Print."),
                ["System.IO.BinaryWriter"] = ("file-write",
                    "BinaryWriter is not allowed in scripts (it writes); return data " +
                    "through Result or Print."),
                ["System.Resources.ResourceWriter"] = ("file-write",
                    "ResourceWriter writes a file; it is not allowed in scripts."),
                ["System.Security.Cryptography.X509Certificates.X509Store"] = ("keystore",
                    "the certificate store is not available to scripts (X509Store can add " +
                    "and remove certificates)."),
                ["System.Security.Cryptography.CspParameters"] = ("keystore",
                    "persisted key containers are not available to scripts."),
                ["System.Security.Cryptography.CngKey"] = ("keystore",
                    "persisted keys (CngKey) are not available to scripts."),
                ["System.Security.Cryptography.CngKeyCreationParameters"] = ("keystore",
                    "persisted keys (CngKey) are not available to scripts."),
                // Escape hatches reachable without the unsafe keyword.
                ["System.Runtime.CompilerServices.RuntimeHelpers"] = ("reflection",
                    "RuntimeHelpers is not available to scripts."),
                ["System.Runtime.CompilerServices.Unsafe"] = ("unsafe",
                    "Unsafe is not available to scripts."),
                // Query providers run expression trees the review cannot see into.
                ["System.Linq.Queryable"] = ("reflection", ExpressionTreeMessage),
                ["System.Linq.IQueryable"] = ("reflection", ExpressionTreeMessage),
                ["System.Linq.IOrderedQueryable"] = ("reflection", ExpressionTreeMessage),
                ["System.Linq.IQueryProvider"] = ("reflection",
                    "IQueryable and its providers run expression trees (calls this review does not " +
                    "see); use LINQ to objects (IEnumerable) instead."),
                ["System.Linq.EnumerableQuery"] = ("reflection", ExpressionTreeMessage),
                ["System.Linq.EnumerableExecutor"] = ("reflection", ExpressionTreeMessage),
                // Dynamic call sites bind and run operations during execution, outside any
                // syntax or semantic check.
                ["System.Runtime.CompilerServices.CallSite"] = ("dynamic", CallSiteMessage),
                ["System.Runtime.CompilerServices.CallSiteBinder"] = ("dynamic", CallSiteMessage),
                ["System.Runtime.CompilerServices.CallSiteOps"] = ("dynamic", CallSiteMessage),
                ["System.Runtime.CompilerServices.CallSiteHelpers"] = ("dynamic", CallSiteMessage),
                ["System.Runtime.CompilerServices.RuntimeOps"] = ("dynamic", CallSiteMessage),
                ["System.Runtime.CompilerServices.Closure"] = ("dynamic", CallSiteMessage),
                ["System.Runtime.CompilerServices.DebugInfoGenerator"] = ("dynamic", CallSiteMessage),
                // Name-driven construction: CryptoConfig.CreateFromName builds an object of
                // whatever type the name names, and a permission set deserializes objects.
                ["System.Security.Cryptography.CryptoConfig"] = ("reflection",
                    "CryptoConfig creates objects of any type by name; it is not available " +
                    "to scripts."),
                ["System.Security.PermissionSet"] = ("reflection",
                    "permission sets (they deserialize objects) are not available to scripts."),
                ["System.Security.NamedPermissionSet"] = ("reflection",
                    "permission sets (they deserialize objects) are not available to scripts."),
                ["System.IO.FileSystemWatcher"] = ("threads",
                    "FileSystemWatcher raises its events on other threads; it is not " +
                    "allowed in scripts (no background work may outlive the call)."),
            };

        /// <summary>
        /// System.Diagnostics is refused except these types, which make no file
        /// and start no process: a stopwatch, version info, stack traces, and the
        /// debugger and conditional attributes.
        /// </summary>
        private static readonly HashSet<string> AllowedDiagnosticsTypes = new(StringComparer.Ordinal)
        {
            "Stopwatch",
            "FileVersionInfo",
            "StackTrace",
            "StackFrame",
            "DebuggerDisplayAttribute",
            "DebuggerBrowsableAttribute",
            "DebuggerBrowsableState",
            "DebuggerStepThroughAttribute",
            "DebuggerHiddenAttribute",
            "DebuggerNonUserCodeAttribute",
            "ConditionalAttribute",
            "DebuggerTypeProxyAttribute",
        };

        // File-system members refused by their exact names: they open files for writing,
        // create, copy, move, delete or encrypt them, or refresh their state.
        private static readonly HashSet<string> FileWriteMembers = new(StringComparer.Ordinal)
        {
            "Open",
            "OpenWrite",
            "Replace",
            "Encrypt",
            "Decrypt",
            "MoveTo",
            "CopyTo",
            "Create",
            "CreateSubdirectory",
            "Delete",
            "Refresh",
        };

        // File-system member-name prefixes that write, create, move, copy or delete.
        private static readonly string[] FileWritePrefixes =
        {
            "Write",
            "Append",
            "Create",
            "Delete",
            "Move",
            "Copy",
            "Set",
            "Replace",
            "Encrypt",
            "Decrypt",
        };

        // Reflection and component-model members that invoke code, set values, load
        // assemblies or build delegates; reading types and members stays allowed.
        private static readonly HashSet<string> ReflectionInvokeMembers = new(StringComparer.Ordinal)
        {
            "Invoke",
            "InvokeMember",
            "SetValue",
            "SetValueDirect",
            "CreateInstance",
            "CreateInstanceFrom",
            "Load",
            "LoadFrom",
            "LoadFile",
            "LoadWithPartialName",
            "UnsafeLoadFrom",
            "ReflectionOnlyLoad",
            "ReflectionOnlyLoadFrom",
            "CreateDelegate",
            "AddEventHandler",
            "RemoveEventHandler",
            "GetFunctionPointer",
            "GetTypeFromProgID",
            "GetTypeFromCLSID",
            "DynamicInvoke",
            "SetCurrentDirectory",
            "CreateWithContext",
        };

        // Tekla members that only read, whatever the prefix lists below say.
        private static readonly HashSet<string> ReadMembers = new(StringComparer.Ordinal)
        {
            "MoveNext",
            "Reset",
            "Dispose",
            "Equals",
            "GetHashCode",
            "ToString",
            "CompareTo",
            "Clone",
            "CopyTo",
        };

        // Tekla types whose methods are all writes, except the ones with a reader prefix.
        private static readonly HashSet<string> WholeWriteTypes = new(StringComparer.Ordinal)
        {
            "Operation",
            "ModelHandler",
            "DrawingHandler",
            "ModelSharingHandler",
            "ClashCheckHandler",
            "DrawingCreator",
            "StraightDimensionSetHandler",
            "CurvedDimensionSetHandler",
            "ModelHistory",
            "PointCloud",
        };

        // Member-name prefixes that read, on the types whose other methods all write.
        private static readonly string[] ReaderPrefixes =
        {
            "Get",
            "Is",
            "Has",
            "Can",
            "Pick",
            "Equals",
            "ToString",
            "GetHashCode",
        };

        /// <summary>
        /// These prefixes apply to every Tekla type outside the whole-write types. They are only
        /// consulted after the read-member and selection checks above have passed.
        /// </summary>
        private static readonly string[] WritePrefixes =
        {
            "Set",
            "Save",
            "Close",
            "Open",
            "Move",
            "Copy",
            "Hide",
            "Show",
            "Export",
            "Import",
            "Print",
            "Update",
            "Issue",
            "Unissue",
            "Undo",
            "Redo",
            "Modify",
            "Insert",
            "Delete",
            "Commit",
            "Explode",
            "Split",
            "Combine",
            "Rollback",
            "Create",
            "Rotate",
        };

        // Tekla writers the prefix lists do not cover, matched by exact name.
        private static readonly HashSet<string> WriteMembers = new(StringComparer.Ordinal)
        {
            "AddToObjectType",
            "RemoveFromObjectType",
            "AddObjectsToTask",
            "RemoveObjectsFromTask",
            "AddWeld",
            "RemoveWeld",
            "AddToDimensionSet",
            "RemoveRevision",
            "RefreshFile",
            "Attach",
            "AttachComplete",
            "Detach",
            "Rename",
            "CleanAndModify",
            "TrySetAttribute",
            "ApplyStandardValues",
            "PlaceViews",
            "TakeModifications",
        };

        /// <summary>
        /// The dotted namespace of a type ('System.Linq' for System.Linq.IQueryable);
        /// empty in the global namespace.
        /// </summary>
        private static string Namespace(INamedTypeSymbol type)
        {
            // The global namespace gives an empty string, and FullName then leaves out the leading
            // dot.
            return type.ContainingNamespace is { IsGlobalNamespace: false } ns
                ? ns.ToDisplayString()
                : string.Empty;
        }

        /// <summary>
        /// Dotted full type name, containing types included ('NS.Outer.Inner').
        /// </summary>
        private static string FullName(INamedTypeSymbol type)
        {
            // FullName uses Name, which has no generic arity. List<T> gives
            // "System.Collections.Generic.List", so one table key covers the generic and the
            // non-generic forms alike. That is why "System.Threading.Tasks.TaskFactory" also
            // refuses TaskFactory<T>.
            var parts = new List<string>();
            for (var current = type; current is not null; current = current.ContainingType)
            {
                // Each containing type is inserted at the front, so the parts read outermost
                // first. Outer.Inner becomes "NS.Outer.Inner".
                parts.Insert(0, current.Name);
            }

            var ns = Namespace(type);
            return ns.Length == 0
                ? string.Join(".", parts)
                : ns + "." + string.Join(".", parts);
        }

        /// <summary>
        /// The state of one review; the found table is shared so the caller can
        /// enumerate the distinct violations.
        /// </summary>
        private sealed class ReviewContext
        {
            public ReviewContext(
                Dictionary<string, ScriptViolationDto> found,
                string serverAssemblyName,
                string globalsTypeFullName,
                ScriptReviewOptions? options,
                Compilation compilation,
                bool recorderCalls)
            {
                // The found table is the caller's dictionary, not a copy, so every Add shows up in
                // the Review result.
                this.found = found;
                this.Options = options;
                this.Compilation = compilation;
                this.RecorderCalls = recorderCalls;
                this.ServerAssemblyName = serverAssemblyName;
                this.GlobalsTypeFullName = globalsTypeFullName;
            }

            /// <summary>The review's rule set.</summary>
            public ScriptReviewOptions? Options { get; }

            /// <summary>The reviewed compilation (type lookups resolve against it).</summary>
            public Compilation Compilation { get; }

            /// <summary>The server's own assembly name (its types are refused).</summary>
            public string ServerAssemblyName { get; }

            /// <summary>The globals type the script is allowed to name.</summary>
            public string GlobalsTypeFullName { get; }

            /// <summary>The reviewed script carries the recorder's __Obdedor calls.</summary>
            public bool RecorderCalls { get; }

            /// <summary>
            /// Reports one violation; the key is rule + symbol + line, so one construct
            /// names one violation, kept at the earliest column in the line.
            /// </summary>
            public void Add(
                string rule,
                string symbol,
                Microsoft.CodeAnalysis.Location location,
                bool allowedWithWrites,
                string message)
            {
                var span = location.GetLineSpan();
                // Roslyn positions are zero-based; reports use one-based lines and columns.
                var line = span.StartLinePosition.Line + 1;
                var column = span.StartLinePosition.Character + 1;
                // Two different symbols breaking the same rule on one line stay separate entries.
                // The same symbol used twice on one line under the same rule collapses into one
                // entry.
                var key = $"{rule}|{symbol}|{line}";
                // Keeps one entry per key, so the syntax walk and the operation walk can both
                // report the same construct and it is listed once. The entry at the smallest
                // column wins whatever order the walks run in. For example, if a call on line 12
                // is reported at column 13 by the syntax walk and at column 9 by the operation
                // walk, the entry at column 9 is kept.
                if (!found.TryGetValue(key, out var previous) || previous.Column > column)
                {
                    found[key] = new ScriptViolationDto(rule, symbol, line, column,
                        allowedWithWrites, message);
                }
            }

            private readonly Dictionary<string, ScriptViolationDto> found;
        }
    }
}
