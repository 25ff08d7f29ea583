using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.SavedTools
{
    /// <summary>
    /// A <c>obdedor_run_script</c> script converted into the parts of a Tekla macro: its using
    /// directives, the members of the macro class and the statements of its <c>Run</c> method.
    ///
    /// Top-level methods, properties and events are made <c>static</c>; nested types and
    /// delegates are carried over unchanged; script variables that a top-level member reads or
    /// writes become static fields of the macro class, reset at the start of every run; the
    /// script's final expression (written without a semicolon) is returned; a bare
    /// <c>return;</c> returns <c>null</c>; and an <c>await</c> outside the script's own lambdas
    /// and local functions makes the generated method <c>async</c>.
    ///
    /// What cannot be converted is reported in <see cref="Problems"/>: <c>#r</c>/<c>#load</c>,
    /// extern aliases, top-level attributes, global usings, a top-level <c>using</c> declaration
    /// whose variable a top-level method uses, a script variable used by a top-level method whose
    /// type cannot be written as a field type, and top-level members that cannot become static
    /// members of the macro.
    /// </summary>
    internal sealed class SavedToolMacroScript
    {
        private readonly List<string> _hoistedNames = new List<string>();
        private readonly List<string> _resets = new List<string>();
        /// <summary>Declarations of the macro class (the script's top-level members and hoisted variables).</summary>
        public List<string> Members { get; } = new List<string>();

        /// <summary>Using directives of the macro file.</summary>
        public List<string> Usings { get; } = new List<string>();

        /// <summary>Statements (and leftover declarations) of the macro's Run method body.</summary>
        public List<string> Statements { get; } = new List<string>();

        /// <summary>Why the macro could not be written.</summary>
        public List<string> Problems { get; } = new List<string>();

        /// <summary>Remarks about the conversion that do not prevent the macro from being written.</summary>
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// Whether the script awaits anything at its top level (outside its own lambdas and local
        /// functions), so the generated <c>Run</c> method has to be <c>async</c>.
        /// </summary>
        public bool IsAsync { get; private set; }

        /// <summary>
        /// The script compiled as 'obdedor_run_script' compiles it, which supplies the semantic model
        /// the conversion reads. <c>null</c> if compiling the script threw.
        /// </summary>
        public Compilation Compilation { get; private set; }

        public static SavedToolMacroScript Convert(string script)
        {
            var converted = new SavedToolMacroScript();
            converted.Run(script ?? string.Empty);
            return converted;
        }

        private void Run(string script)
        {
            SyntaxTree tree;
            SemanticModel model = null;
            try
            {
                // Compiled the way 'obdedor_run_script' compiles it, for the semantic model.
                var compilation = ScriptCompiler.Compile(script, ScriptCompiler.InstalledTeklaFiles(),
                    typeof(ScriptGlobals), ScriptCompiler.ReferenceFolders(), false);
                Compilation = compilation.Compilation;
                // The script's own tree is assumed to be the last one in the compilation; the
                // model must come from that same tree so that symbols match the nodes walked
                // below.
                tree = compilation.Compilation.SyntaxTrees.Last();
                model = compilation.Compilation.GetSemanticModel(tree);
                if (!compilation.Success)
                {
                    // The script itself does not compile as a 'obdedor_run_script' script: the macro
                    // would not compile either, so say so.
                    var first = compilation.Diagnostics.FirstOrDefault(d => d.Severity == "error");
                    Notes.Add("The script itself does not compile as a obdedor_run_script script"
                        + (first != null ? $" (line {first.Line}: {first.Message})." : ".")
                        + " The macro will not compile either.");
                }
            }
            catch (Exception ex)
            {
                Notes.Add("The script could not be compiled for its semantic model (" + ex.GetType().Name + ": " + ex.Message
                    + "); script variables used by its methods are not moved to static fields, and a final expression is assumed to have a value.");
                // The fallback parses with the same script kind so top-level statements and a
                // trailing expression still parse as members of the compilation unit.
                tree = CSharpSyntaxTree.ParseText(script,
                    CSharpParseOptions.Default.WithKind(SourceCodeKind.Script).WithLanguageVersion(LanguageVersion.Preview));
            }

            var root = (CompilationUnitSyntax)tree.GetRoot();

            // '#r'/'#load' are refused by 'obdedor_run_script' itself and have no macro equivalent.
            foreach (var reference in root.GetReferenceDirectives())
            {
                Problems.Add($"line {Line(reference)}: '#r' cannot be converted (and obdedor_run_script refuses it).");
            }

            foreach (var load in root.GetLoadDirectives())
            {
                Problems.Add($"line {Line(load)}: '#load' cannot be converted (and obdedor_run_script refuses it).");
            }

            foreach (var externAlias in root.Externs)
            {
                Problems.Add($"line {Line(externAlias)}: 'extern alias' cannot be converted.");
            }

            foreach (var attributes in root.AttributeLists)
            {
                Problems.Add($"line {Line(attributes)}: top-level attributes ('{attributes.ToString().Trim()}') cannot be converted.");
            }

            CollectUsings(root);

            var members = root.Members;
            var hoisted = FindHoistedVariables(members, model);
            // Computed before the loop so that only the last member, and only when it lacks a
            // semicolon, is turned into a return.
            int finalExpressionIndex = FinalExpressionIndex(members);

            for (int i = 0; i < members.Count; i++)
            {
                var member = members[i];
                switch (member)
                {
                    case GlobalStatementSyntax globalStatement:
                        // The index check comes before the local-declaration case, so a final
                        // expression is never treated as an ordinary statement.
                        if (i == finalExpressionIndex)
                        {
                            AddFinalExpression((ExpressionStatementSyntax)globalStatement.Statement, model);
                        }
                        else if (globalStatement.Statement is LocalDeclarationStatementSyntax local)
                        {
                            AddVariables(local, local.Declaration, local.Modifiers, hoisted, model);
                        }
                        else
                        {
                            var globalStatementNode = globalStatement;
                            if (HasTopLevelAwait(globalStatementNode.Statement))
                            {
                                IsAsync = true;
                            }

                            // A bare 'return;' becomes 'return null;' in the macro, which returns a value.
                            Statements.Add(Text(new TopLevelReturnRewriter().Visit(globalStatementNode.Statement)));
                        }
                        break;

                    case FieldDeclarationSyntax field:
                        AddVariables(field, field.Declaration, field.Modifiers, hoisted, model);
                        break;

                    case MethodDeclarationSyntax method:
                        Members.Add(Text(MakeStatic(method)));
                        break;

                    case PropertyDeclarationSyntax property:
                        Members.Add(Text(MakeStatic(property)));
                        break;

                    case EventDeclarationSyntax eventDeclaration:
                        Members.Add(Text(MakeStatic(eventDeclaration)));
                        break;

                    case EventFieldDeclarationSyntax eventField:
                        Members.Add(Text(MakeStatic(eventField)));
                        break;

                    case BaseTypeDeclarationSyntax typeDeclaration:
                        // A nested type is its own type: a class nested in the macro class, so the
                        // top-level methods the script wrote can use it too, unchanged.
                        Members.Add(Text(typeDeclaration));
                        break;

                    case DelegateDeclarationSyntax delegateDeclaration:
                        Members.Add(Text(delegateDeclaration));
                        break;

                    default:
                        Problems.Add($"line {Line(member)}: a {Describe(member)} at the top of the script cannot be made a static member of the macro.");
                        break;
                }
            }

            // Const fields are listed here too, though only non-const fields get a reset.
            if (_hoistedNames.Count > 0)
            {
                Notes.Add("Script variables used by the script's own methods became static fields of the macro class: "
                    + string.Join(", ", _hoistedNames) + ".");
            }

            // A loaded macro keeps its static fields between runs: reset every hoisted script
            // variable at the start of the run.
            if (_resets.Count > 0)
            {
                var header = new StringBuilder();
                header.Append("// Macro assemblies are cached for the whole Tekla session: start every run with fresh script variables.")
                    .Append(Environment.NewLine);
                foreach (var reset in _resets)
                {
                    header.Append(reset).Append(Environment.NewLine);
                }
                // Inserted at index 0 after all statements are collected, so the resets run before
                // any assignment from the script's own declarations.
                Statements.Insert(0, header.ToString());
            }

            NoteStaticState(root);
        }

        /// <summary>
        /// Notes state in the script that keeps its value between runs of a loaded macro: top-level
        /// auto-properties and static, non-const fields of the script's own types.
        /// </summary>
        private void NoteStaticState(CompilationUnitSyntax root)
        {
            var names = new List<string>();
            foreach (var member in root.Members)
            {
                // An accessor without a body or expression body marks an auto-property, which has
                // a backing field whose value persists like a static field.
                bool HasEmptyAccessor(PropertyDeclarationSyntax p) =>
                    p.AccessorList != null && p.AccessorList.Accessors.Any(
                        a => a.Body == null && a.ExpressionBody == null);

                switch (member)
                {
                    case PropertyDeclarationSyntax staticProperty when HasEmptyAccessor(staticProperty):
                        names.Add(staticProperty.Identifier.ValueText);
                        break;

                    case BaseTypeDeclarationSyntax type:
                        foreach (var field in type.DescendantNodes().OfType<FieldDeclarationSyntax>()
                            .Where(f => f.Modifiers.Any(SyntaxKind.StaticKeyword) && !f.Modifiers.Any(SyntaxKind.ConstKeyword)))
                        {
                            names.AddRange(field.Declaration.Variables.Select(
                                v => type.Identifier.ValueText + "." + v.Identifier.ValueText));
                        }

                        break;
                }
            }

            if (names.Count > 0)
            {
                // Names are made distinct and capped at ten to keep the note short; the trailing
                // ', ...' shows that more were left out.
                Notes.Add("Static state in the script (" + string.Join(", ", names.Distinct().Take(10))
                    + (names.Distinct().Count() > 10 ? ", ..." : string.Empty)
                    + ") keeps its value when the macro is run again in the same Tekla session (Tekla keeps the compiled macro loaded); the saved tool, run by the server, always started fresh. Initialize such state in the script itself if it matters.");
            }
        }

        private void CollectUsings(CompilationUnitSyntax root)
        {
            // Ordinal comparison on the normalized text: a script using that repeats a default
            // import is written only once, but differently spelled duplicates are kept.
            var seen = new HashSet<string>(StringComparer.Ordinal);

            // The imports 'obdedor_run_script' always compiles the script with: the macro file gets
            // them as plain using directives.
            foreach (var ns in ScriptCompiler.DefaultImports)
            {
                var text = "using " + ns + ";";
                if (seen.Add(text))
                {
                    Usings.Add(text);
                }
            }

            foreach (var usingDirective in root.Usings)
            {
                // A global using is refused and skipped, not rewritten into a plain directive.
                if (usingDirective.GlobalKeyword.IsKind(SyntaxKind.GlobalKeyword))
                {
                    Problems.Add($"line {Line(usingDirective)}: 'global using' cannot be converted; use a plain using directive.");
                    continue;
                }

                // Trivia is removed and whitespace normalized so that equal directives compare
                // equal in the seen set.
                var text = usingDirective.WithoutTrivia().NormalizeWhitespace("    ").ToFullString();
                if (seen.Add(text))
                {
                    Usings.Add(text);
                }
            }
        }

        private HashSet<ISymbol> FindHoistedVariables(SyntaxList<MemberDeclarationSyntax> members, SemanticModel model)
        {
            var hoisted = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
            // Without a semantic model nothing is hoisted; every variable stays a local of Run.
            if (model == null)
            {
                return hoisted;
            }

            var declared = new HashSet<ISymbol>(SymbolEqualityComparer.Default);
            foreach (var member in members)
            {
                // Script-level fields are counted as well as top-level locals, because both kinds
                // can be read by a top-level method.
                VariableDeclarationSyntax declaration = member switch
                {
                    GlobalStatementSyntax { Statement: LocalDeclarationStatementSyntax local } => local.Declaration,
                    FieldDeclarationSyntax field => field.Declaration,
                    _ => null
                };
                if (declaration == null)
                {
                    continue;
                }

                foreach (var variable in declaration.Variables)
                {
                    // null for a variable the semantic model could not resolve: such a variable
                    // simply stays a local, the declaration carries over unchanged.
                    var symbol = model.GetDeclaredSymbol(variable);
                    if (symbol != null)
                    {
                        declared.Add(symbol);
                    }
                }
            }

            if (declared.Count == 0)
            {
                return hoisted;
            }

            // Second pass: only identifiers inside non-statement members (methods, properties,
            // types) decide hoisting; uses in the Run body itself keep a variable a local.
            foreach (var member in members)
            {
                if (member is GlobalStatementSyntax || member is FieldDeclarationSyntax)
                {
                    continue; // a script variable's own type and initializer are not code inside a method
                }

                foreach (var identifier in member.DescendantNodes().OfType<IdentifierNameSyntax>())
                {
                    var symbol = model.GetSymbolInfo(identifier).Symbol;
                    if (symbol != null && declared.Contains(symbol))
                    {
                        hoisted.Add(symbol);
                    }
                }
            }

            return hoisted;
        }

        private void AddVariables(MemberDeclarationSyntax fieldNode, VariableDeclarationSyntax declaration, SyntaxTokenList modifiers,
            HashSet<ISymbol> hoisted, SemanticModel model)
        {
            // A null node falls back to the declaration itself, so leading trivia and line numbers
            // still have a node to come from.
            AddVariablesCore(fieldNode ?? (SyntaxNode)declaration, declaration, modifiers, hoisted, model);
        }

        private void AddVariables(LocalDeclarationStatementSyntax local, VariableDeclarationSyntax declaration, SyntaxTokenList modifiers,
            HashSet<ISymbol> hoisted, SemanticModel model)
        {
            // A local declared with 'await using' also makes Run async, even though it is then
            // kept verbatim as a using declaration.
            if (local.AwaitKeyword.IsKind(SyntaxKind.AwaitKeyword) || HasTopLevelAwait(local))
            {
                IsAsync = true;
            }

            if (local.UsingKeyword.IsKind(SyntaxKind.UsingKeyword))
            {
                // A using declaration stays a local of Run, so it cannot become a field; a
                // top-level method that uses its variable would then refer to a name the macro
                // class does not have. The statement is still emitted so the rest of the output
                // stays complete.
                if (declaration.Variables.Any(v => model?.GetDeclaredSymbol(v) is ISymbol symbol && hoisted.Contains(symbol)))
                {
                    Problems.Add($"line {Line(local)}: a 'using' declaration whose variable a top-level method uses cannot be converted.");
                }

                Statements.Add(Text(new TopLevelReturnRewriter().Visit(local)));
                return;
            }

            AddVariablesCore(local, declaration, modifiers, hoisted, model);
        }

        /// <summary>
        /// Common code of a variable declaration that can stay a local of <c>Run</c> (converted
        /// verbatim, only <c>return;</c> changed) or has to become a static field of the macro
        /// class (its initializer becomes an assignment where the script declared it) because a
        /// top-level method reads or writes it.
        /// </summary>
        private void AddVariablesCore(SyntaxNode node, VariableDeclarationSyntax declaration, SyntaxTokenList modifiers,
            HashSet<ISymbol> hoisted, SemanticModel model)
        {
            if (HasTopLevelAwait(declaration))
            {
                IsAsync = true;
            }

            bool isConst = modifiers.Any(SyntaxKind.ConstKeyword);
            var symbols = declaration.Variables.Select(v => model?.GetDeclaredSymbol(v)).ToList();
            bool usedByMethods = symbols.Any(s => s != null && hoisted.Contains(s));

            // Everything before the declaration itself (trivia, other directives): reattached to
            // whatever the declaration turns into, so a statement's gap to the code before it
            // survives the conversion.
            var lead = node.GetLeadingTrivia().ToFullString();

            // When no variable in the declaration is used by a method, the whole declaration is
            // kept as one statement, so comments and layout carry over unchanged.
            if (!usedByMethods)
            {
                if (node is LocalDeclarationStatementSyntax)
                {
                    Statements.Add(Text(new TopLevelReturnRewriter().Visit(node)));
                }
                else
                {
                    // A script field declaration becomes a local of Run; only its const modifier
                    // is kept, since other field modifiers are not valid on a local.
                    var localDeclaration = SyntaxFactory.LocalDeclarationStatement(declaration.WithoutTrivia())
                        .WithModifiers(isConst
                            ? SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.ConstKeyword).WithTrailingTrivia(SyntaxFactory.Space))
                            : default);
                    Statements.Add(lead + Text(new TopLevelReturnRewriter().Visit(localDeclaration)).Trim()
                        + node.GetTrailingTrivia().ToFullString().TrimEnd('\r', '\n') + Environment.NewLine);
                }
                return;
            }

            for (int i = 0; i < declaration.Variables.Count; i++)
            {
                var variable = declaration.Variables[i];
                var symbol = symbols[i];
                string name = variable.Identifier.ValueText;
                string type = TypeText(declaration.Type, symbol, out string typeProblem);

                // A declaration like 'int a = 1, b = 2;' can split: only the variables a method
                // actually uses become fields, the others stay locals, each written as its own
                // single-variable declaration.
                bool onlyCode = symbol != null && hoisted.Contains(symbol);

                // Not used by a top-level method: stays a local, only return statements change.
                if (!onlyCode)
                {
                    var localDeclaration = SyntaxFactory.LocalDeclarationStatement(SyntaxFactory.VariableDeclaration(
                            declaration.Type.WithoutTrivia().WithTrailingTrivia(SyntaxFactory.Space),
                            SyntaxFactory.SingletonSeparatedList(variable.WithoutTrivia())))
                        .WithModifiers(isConst
                            ? SyntaxFactory.TokenList(SyntaxFactory.Token(SyntaxKind.ConstKeyword).WithTrailingTrivia(SyntaxFactory.Space))
                            : default);
                    Statements.Add((i == 0 ? lead : string.Empty)
                        + Text(new TopLevelReturnRewriter().Visit(localDeclaration)).Trim() + Environment.NewLine);
                    continue;
                }

                // The variable is skipped, not emitted, once its field type cannot be written; the
                // problem stops the macro from being written.
                if (typeProblem != null)
                {
                    Problems.Add($"line {Line(variable)}: the script variable '{name}' is used by a top-level method, so it must become a static field, but {typeProblem}");
                    continue;
                }

                // A const stays a const of the macro class; any other variable becomes a static
                // field, reset at the start of every run and assigned where the script declared it.
                if (isConst)
                {
                    // A const keeps its initializer in the field declaration, since a const cannot
                    // be assigned later and needs no reset.
                    Members.Add("private const " + type + " " + name + " " + variable.Initializer?.WithoutTrivia().ToFullString() + ";" + Environment.NewLine);
                    _hoistedNames.Add(name);
                    continue;
                }

                Members.Add("private static " + type + " " + name + "; // script variable used by the script's methods" + Environment.NewLine);
                // Without this reset a second run in the same session would see the value the
                // first run left, because the field keeps its value while the assembly stays
                // loaded.
                _resets.Add(name + " = default(" + type + "); // a fresh run starts from the type's default, not from what the last run left");

                // A variable with no initializer gets no assignment: it starts from the reset
                // value instead.
                if (variable.Initializer is { } initializer)
                {
                    // An array initializer ('{ ... }') is only allowed in a declaration: the
                    // assignment spells out the array creation.
                    string value = initializer.Value is InitializerExpressionSyntax implicitInitializer
                        ? "new " + type + " " + implicitInitializer.WithoutTrivia().ToFullString()
                        : new TopLevelReturnRewriter().Visit(initializer.Value).WithoutTrivia().ToFullString();
                    Statements.Add((i == 0 ? lead : string.Empty) + name + " = " + value + ";" + Environment.NewLine);
                }

                _hoistedNames.Add(name);
            }
        }

        /// <summary>
        /// The type to write in a static field's declaration, or why it cannot be written.
        /// </summary>
        private static string TypeText(TypeSyntax declared, ISymbol symbol, out string problem)
        {
            problem = null;

            ITypeSymbol type = symbol switch
            {
                IFieldSymbol field => field.Type,
                ILocalSymbol local => local.Type,
                _ => null
            };
            if (type == null)
            {
                // Without a symbol, 'var' cannot be turned into a field type; any other written
                // type is copied as the script spelled it.
                if (declared.IsVar)
                {
                    problem = "its type ('var') could not be determined.";
                    return "object";
                }

                return declared.WithoutTrivia().ToFullString();
            }

            // Checked before the error kind so that an anonymous type, even nested in an array or
            // generic argument, gets its own message.
            if (ContainsAnonymous(type))
            {
                problem = "its type is anonymous and cannot be written as a field type; give it a named type (a class or a tuple).";
                return "object";
            }

            if (type.TypeKind == TypeKind.Error)
            {
                problem = "its type could not be resolved.";
                return "object";
            }

            // The fully qualified form (with 'global::') keeps the field type from depending on
            // the macro's own using directives.
            return type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
        }

        private static bool ContainsAnonymous(ITypeSymbol type)
        {
            return type switch
            {
                null => false,
                var t when t.IsAnonymousType => true,
                IArrayTypeSymbol array => ContainsAnonymous(array.ElementType),
                INamedTypeSymbol named => named.TypeArguments.Any(ContainsAnonymous),
                _ => false
            };
        }

        private void AddFinalExpression(ExpressionStatementSyntax statement, SemanticModel model)
        {
            if (HasTopLevelAwait(statement))
            {
                IsAsync = true;
            }

            // The type is read from the original expression, since the rewritten node is not part
            // of the semantic model's tree.
            var expression = (ExpressionSyntax)new TopLevelReturnRewriter().Visit(statement.Expression);
            var type = model?.GetTypeInfo(statement.Expression).Type;
            string leading = ((CSharpSyntaxNode)statement).GetLeadingTrivia().ToFullString();

            // A void final expression has no value, so it stays a plain statement. When the type
            // is unknown (no semantic model) a value is assumed and it is returned.
            if (type != null && type.SpecialType == SpecialType.System_Void)
            {
                Statements.Add(leading + expression.WithoutTrivia().ToFullString() + ";" + Environment.NewLine);
                return;
            }

            // The final expression's value is the script's result: the macro returns it.
            Statements.Add(leading + "return " + expression.WithoutTrivia().ToFullString() + "; // the script's final expression is its result" + Environment.NewLine);
        }

        /// <summary>
        /// Index of the script's trailing expression statement written without a semicolon,
        /// whose value is the script's result, so it becomes the macro's return value; <c>-1</c>
        /// when the last top-level member is not one.
        /// </summary>
        private static int FinalExpressionIndex(SyntaxList<MemberDeclarationSyntax> members)
        {
            // Only a trailing expression with a missing semicolon counts; 'x;' at the end is an
            // ordinary statement and returns nothing.
            return members.Count != 0
                && members[members.Count - 1] is GlobalStatementSyntax { Statement: ExpressionStatementSyntax { SemicolonToken.IsMissing: true } }
                ? members.Count - 1
                : -1;
        }

        /// <summary>
        /// Nodes (and their contents) an outer <c>await</c> does not apply to: a lambda's and a
        /// local function's own body, which is code of its own (an <c>await</c> inside one makes
        /// <i>that</i> one asynchronous, not the code that merely contains it).
        /// </summary>
        private static bool IsFunctionBoundary(SyntaxNode node)
        {
            return node is AnonymousFunctionExpressionSyntax or LocalFunctionStatementSyntax;
        }

        /// <summary>
        /// Whether the node awaits anything outside the lambdas and local functions it contains.
        /// </summary>
        private static bool HasTopLevelAwait(SyntaxNode node)
        {
            // Only the node's own descendants outside nested lambdas and local functions are
            // searched; the predicate still lets the starting node through, so a lambda passed in
            // directly is searched inside. Await forms without an AwaitExpression (await foreach,
            // await using, an await using declaration) are matched by their keyword.
            return node.DescendantNodesAndSelf(n => n == node || !IsFunctionBoundary(n))
                .Any(n => n is AwaitExpressionSyntax
                    || n is CommonForEachStatementSyntax { AwaitKeyword: var awaitKeyword } && awaitKeyword.IsKind(SyntaxKind.AwaitKeyword)
                    || n is UsingStatementSyntax { AwaitKeyword: var usingAwait } && usingAwait.IsKind(SyntaxKind.AwaitKeyword)
                    || n is LocalDeclarationStatementSyntax { AwaitKeyword: var declarationAwait } && declarationAwait.IsKind(SyntaxKind.AwaitKeyword));
        }

        private static T MakeStatic<T>(T member) where T : MemberDeclarationSyntax
        {
            // A const is already static in C#; adding 'static' to it would not compile.
            if (member.Modifiers.Any(SyntaxKind.StaticKeyword) || member.Modifiers.Any(SyntaxKind.ConstKeyword))
            {
                return member; // an explicit static of the script's own
            }

            // The trivia is taken off before adding the modifier and put back afterwards, so
            // comments and indentation above the member stay above 'static' and are not placed
            // after it.
            var leading = member.GetLeadingTrivia();
            return ((T)member.WithoutLeadingTrivia()
                .AddModifiers(SyntaxFactory.Token(SyntaxKind.StaticKeyword).WithTrailingTrivia(SyntaxFactory.Space)))
                .WithLeadingTrivia(leading);
        }

        private static string Describe(SyntaxNode node) => node switch
        {
            ConstructorDeclarationSyntax => "constructor",
            DestructorDeclarationSyntax => "finalizer",
            IndexerDeclarationSyntax => "indexer",
            OperatorDeclarationSyntax or ConversionOperatorDeclarationSyntax => "operator",
            BaseNamespaceDeclarationSyntax => "namespace",
            IncompleteMemberSyntax => "incomplete member",
            _ => node.Kind().ToString()
        };

        /// <summary>The node's syntax, normalized to end with a line break.</summary>
        private static string Text(SyntaxNode node)
        {
            string text = node?.ToFullString() ?? string.Empty;
            // Checking only for a trailing '\n' also accepts a '\r\n' ending, so the text never
            // gets a doubled line break.
            return text.EndsWith("\n", StringComparison.Ordinal) ? text : text + Environment.NewLine;
        }

        private static int Line(SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

        private static int Line(DirectiveTriviaSyntax directive) => directive.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

        /// <summary>
        /// Rewrites a script's bare <c>return;</c> statements into <c>return null;</c>, as the
        /// macro's method returns a value. Lambdas, anonymous methods and local functions are
        /// skipped: a return inside one of those returns from it, not from the method that
        /// contains it.
        /// </summary>
        private sealed class TopLevelReturnRewriter : CSharpSyntaxRewriter
        {
            public override SyntaxNode VisitReturnStatement(ReturnStatementSyntax node)
            {
                // A return with a value is still visited, so a bare return in a nested statement
                // outside lambdas is rewritten too.
                return node.Expression != null
                    ? base.VisitReturnStatement(node)
                    : node.WithExpression(SyntaxFactory.LiteralExpression(SyntaxKind.NullLiteralExpression)
                        .WithLeadingTrivia(SyntaxFactory.Space));
            }

            public override SyntaxNode VisitParenthesizedLambdaExpression(ParenthesizedLambdaExpressionSyntax node) => node;

            public override SyntaxNode VisitSimpleLambdaExpression(SimpleLambdaExpressionSyntax node) => node;

            public override SyntaxNode VisitAnonymousMethodExpression(AnonymousMethodExpressionSyntax node) => node;

            // A local function's own 'return's return from it: left untouched like a lambda's.
            public override SyntaxNode VisitLocalFunctionStatement(LocalFunctionStatementSyntax node) => node;
        }
    }
}
