/*
 * Runs two diagnostics that write a report to standard error and return 0 or 1 for use as an exit
 * code. RunAttributes calls a caller-supplied resolver for a parsed catalog, a search function and
 * evaluation pairs. It prints parse statistics and samples, optional filter matches, six name
 * checks, and recall over the evaluation queries. Run performs an embedding-model step and a Tekla
 * connection step in the order chosen by ortFirst, each wrapped in RunStep so a throw becomes a
 * counted failure, then lists the loaded versions of assemblies both sides use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using TeklaMcpServer.Semantic;

namespace TeklaMcpServer
{
    /// <summary>
    /// Diagnostics for the semantic search: whether ONNX Runtime and Tekla can work in the same process,
    /// and what the attribute catalog parse and its retrieval produce.
    ///
    /// All output goes to standard error.
    /// </summary>
    public static class SemanticProbe
    {
        /// <summary>
        /// Switch strings exposed for argument handling elsewhere; nothing in this class reads
        /// them.
        /// </summary>
        public const string Flag = "--probe-semantic";
        public const string AttributeFlag = "--probe-attributes";

        /// <summary>
        /// Reads Tekla's own attribute definitions and reports what actually came out: how many parsed,
        /// which columns Tekla filled versus left blank, which descriptions this server contributes,
        /// optionally the attributes matching a filter, a set of sanity checks, and retrieval recall
        /// for the evaluation queries.
        ///
        /// Returns 0 when every expected attribute was found, otherwise 1.
        /// </summary>
        public static int RunAttributes(
            string teklaBinPath,
            Func<AttributeProbeContext> resolve,
            string filter = null)
        {
            var diagnostic = Console.Error;
            diagnostic.WriteLine();
            diagnostic.WriteLine("=== TeklaMcpServer attribute catalog probe ===");
            diagnostic.WriteLine("teklaBinPath : " + (string.IsNullOrEmpty(teklaBinPath) ? "<not set>" : teklaBinPath));

            AttributeProbeContext context;
            try
            {
                // The resolver runs inside the try, so any exception while locating or parsing the
                // catalog ends the probe here with its type and message and exit code 1, before
                // any statistics are printed.
                context = resolve();
            }
            catch (Exception error)
            {
                diagnostic.WriteLine();
                diagnostic.WriteLine("FAIL " + error.GetType().Name + ": " + error.Message);
                diagnostic.WriteLine();
                return 1;
            }

            var result = context.Catalog;

            diagnostic.WriteLine($"Files read   : {result.Files.Count}");
            foreach (var file in result.Files)
                diagnostic.WriteLine("   " + file);

            diagnostic.WriteLine();
            // N0 formats with group separators in the current culture, so 12345 prints as "12,345"
            // under an English culture.
            diagnostic.WriteLine($"Attributes   : {result.Attributes.Count:N0}  (parsed in {result.ElapsedMs} ms)");
            diagnostic.WriteLine($"Labelled     : {result.LabelledCount:N0} carry Tekla's own English caption");
            // A null LabelFile is replaced by a warning text rather than printed as an empty
            // field.
            diagnostic.WriteLine("Label file   : " + (result.LabelFile ?? "NOT FOUND — labels are missing, retrieval will be worse"));
            if (result.LabelSuffixes.Count > 0)
                diagnostic.WriteLine("Label kinds  : " + string.Join(", ", result.LabelSuffixes
                    .OrderByDescending(s => s.Value).Select(s => $"{s.Key}={s.Value:N0}")));
            diagnostic.WriteLine($"Described    : {result.DescribedCount} have a written description");
            if (result.UnmatchedDescriptions.Count > 0)
                diagnostic.WriteLine($"             WARNING: {result.UnmatchedDescriptions.Count} written description(s) match no attribute here "
                               + "and are doing nothing: " + string.Join(", ", result.UnmatchedDescriptions));
            diagnostic.WriteLine($"Object types : {result.ObjectTypes.Count} — {string.Join(", ", result.ObjectTypes)}");

            diagnostic.WriteLine();
            diagnostic.WriteLine("--- 15 parsed attributes, to eyeball the columns ---");
            // Takes the first 15 in catalog order, or fewer if the catalog is smaller. A negative
            // width left-aligns, so {attribute.Name,-34} pads the name with spaces to 34
            // characters.
            foreach (var attribute in result.Attributes.Take(15))
                diagnostic.WriteLine($"   {attribute.Name,-34} {attribute.DataType,-10} {attribute.UnitType,-8} {attribute.Unit,-8} " +
                                     "[" + (attribute.ObjectTypes.Count == 0 ? "unbound" : string.Join("/", attribute.ObjectTypes.Take(4))) + "]");

            diagnostic.WriteLine();
            diagnostic.WriteLine("--- attributes this server has a description for ---");
            // Label and Description are read through Length, so these loops expect both to be
            // non-null strings. Only up to four described attributes are shown, each with the text
            // it is embedded as.
            foreach (var attribute in result.Attributes.Where(a => a.Description.Length > 0).Take(4))
            {
                diagnostic.WriteLine($"   {attribute.Name,-24} {attribute.Description}");
                diagnostic.WriteLine($"   {"",-24} embedded as: \"{attribute.ToEmbeddingText()}\"");
            }

            diagnostic.WriteLine();
            diagnostic.WriteLine("--- attributes with only Tekla's harvested label (what most of the catalog has) ---");
            // Up to eight attributes that have a label but no description show what their
            // embedding text is built from.
            foreach (var attribute in result.Attributes.Where(a => a.Label.Length > 0 && a.Description.Length == 0).Take(8))
                diagnostic.WriteLine($"   {attribute.Name,-30} \"{attribute.Label}\"  ->  \"{attribute.ToEmbeddingText()}\"");

            if (!string.IsNullOrWhiteSpace(filter))
            {
                // The filter is trimmed and matched as a case-insensitive substring of Name or
                // Label, so " weight " matches WEIGHT_NET.
                var needle = filter.Trim();
                var matches = result.Attributes
                    .Where(a => a.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                a.Label.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0)
                    .ToList();
                diagnostic.WriteLine();
                diagnostic.WriteLine($"--- {matches.Count} attribute(s) matching \"{needle}\" ---");
                // At most 200 matches are printed. With 250 matches, 200 lines appear, then "...
                // and 50 more".
                foreach (var attribute in matches.Take(200))
                    diagnostic.WriteLine($"   {attribute.Name,-38} {attribute.DataType,-10} {attribute.UnitType,-9} {attribute.Unit,-10} " +
                                         $"\"{attribute.Label}\"" + (attribute.Description.Length > 0 ? " *described*" : string.Empty));
                if (matches.Count > 200)
                    diagnostic.WriteLine($"   ... and {matches.Count - 200} more; narrow the filter.");
            }

            diagnostic.WriteLine();
            diagnostic.WriteLine("--- sanity checks ---");
            var failures = 0;
            // Each of these six names absent from the catalog, compared case-insensitively, adds
            // one failure. This count alone decides the return value; retrieval results never do.
            foreach (var expected in new[] { "PROFILE", "MATERIAL", "WEIGHT_NET", "AREA", "ASSEMBLY_POS", "CAST_UNIT_POS" })
            {
                var hit = result.Attributes.FirstOrDefault(a => string.Equals(a.Name, expected, StringComparison.OrdinalIgnoreCase));
                if (hit is null)
                {
                    diagnostic.WriteLine($"   MISSING {expected} — expected in every environment; the parse is probably wrong.");
                    failures++;
                }
                else
                    diagnostic.WriteLine($"   OK      {expected,-16} {hit.DataType,-10} {hit.UnitType} {hit.Unit}".TrimEnd());
            }

            diagnostic.WriteLine();
            diagnostic.WriteLine($"--- retrieval, {context.Evaluation.Count} queries against all {result.Attributes.Count:N0} attributes ---");
            var top1 = 0;
            var top5 = 0;
            var evaluated = 0;
            // Built case-insensitively, like the comparisons below, so a query whose wanted
            // attribute differs only in case still counts as present.
            var present = new HashSet<string>(result.Attributes.Select(a => a.Name), StringComparer.OrdinalIgnoreCase);
            foreach (var (query, want) in context.Evaluation)
            {
                // An expected attribute that this catalog does not define is reported rather than scored.
                if (!present.Contains(want))
                {
                    diagnostic.WriteLine($"   N/A         | want {want,-16} | \"{query}\"");
                    diagnostic.WriteLine("             NOT IN THIS INSTALLATION'S CATALOG — the eval expects an attribute that is not defined here.");
                    continue;
                }
                // Only queries that reach this point form the denominator of both recall figures.
                evaluated++;

                // Ten hits are requested. Rank is the 1-based position of the wanted name, or 0
                // when it is not among the hits. For example, a match at index 2 gives rank 3,
                // which counts toward top5 but not top1 and prints "~".
                var hits = context.Search(query, 10);
                var rank = 0;
                for (var i = 0; i < hits.Count; i++)
                    if (string.Equals(hits[i].Item.Name, want, StringComparison.OrdinalIgnoreCase)) { rank = i + 1; break; }
                if (rank == 1) top1++;
                if (rank >= 1 && rank <= 5) top5++;

                var verdict = rank == 1 ? "OK  " : rank >= 1 && rank <= 5 ? "~   " : "MISS";
                // Up to three top hits are shown with their scores to two decimals.
                var shown = string.Join(", ", hits.Take(3).Select(h => $"{h.Item.Name} ({h.Score:F2})"));
                diagnostic.WriteLine($"   {verdict} rank {rank,2} | want {want,-16} | \"{query}\"");
                diagnostic.WriteLine($"             {shown}");

                if (rank != 1)
                {
                    // present already holds want under the same case-insensitive comparison, so
                    // First finds a match here.
                    var wanted = result.Attributes.First(a => string.Equals(a.Name, want, StringComparison.OrdinalIgnoreCase));
                    diagnostic.WriteLine($"             wanted  \"{wanted.ToEmbeddingText()}\"");
                    // When the search returns no hits, the "beat by" line is left out.
                    if (hits.Count > 0)
                        diagnostic.WriteLine($"             beat by \"{hits[0].Item.ToEmbeddingText()}\"");
                }
            }
            diagnostic.WriteLine();
            // The skipped count is appended only when some queries were skipped. For 20 queries
            // with 2 skipped and 15 top hits, this prints "recall@1 15/18" and "(2 query/queries
            // skipped ...)".
            diagnostic.WriteLine(evaluated == context.Evaluation.Count
                ? $"   recall@1 {top1}/{evaluated}   recall@5 {top5}/{evaluated}"
                : $"   recall@1 {top1}/{evaluated}   recall@5 {top5}/{evaluated}   " +
                  $"({context.Evaluation.Count - evaluated} query/queries skipped: the expected attribute is not defined here)");

            diagnostic.WriteLine();
            diagnostic.WriteLine(failures == 0
                ? "RESULT: catalog parsed. Judge the retrieval numbers above — misses are fixed by adding descriptions, not by retraining."
                : $"RESULT: {failures} expected attribute(s) missing. Send this output back; the parser needs correcting.");
            diagnostic.WriteLine();
            // The exit code reflects the name checks only; a poor recall still returns 0.
            return failures == 0 ? 0 : 1;
        }

        /// <param name="ortFirst">
        /// true  = load the embedding model first, then connect to Tekla.
        /// false = connect to Tekla first, then load the embedding model.
        /// </param>
        public static int Run(
            bool ortFirst,
            bool teklaBinPathValid,
            SemanticConfigSnapshot semanticPaths,
            Func<string> connectToTekla)
        {
            var diagnostic = Console.Error;
            var failures = 0;

            diagnostic.WriteLine();
            diagnostic.WriteLine("=== TeklaMcpServer semantic probe ===");
            diagnostic.WriteLine("Order        : " + (ortFirst ? "ORT first, then Tekla" : "Tekla first, then ORT"));
            diagnostic.WriteLine("Process      : " + (Environment.Is64BitProcess ? "x64" : "x86") + ", " + RuntimeInformation.FrameworkDescription);
            // Integer division gives whole mebibytes, so a 90,000,000-byte model prints as 85 MB.
            // A missing file prints MISSING instead of throwing.
            diagnostic.WriteLine("Model        : " + semanticPaths.ModelPath + " (" + (File.Exists(semanticPaths.ModelPath) ? $"{new FileInfo(semanticPaths.ModelPath).Length / 1024 / 1024} MB" : "MISSING") + ")");
            diagnostic.WriteLine("Vocabulary   : " + semanticPaths.VocabPath + " (" + (File.Exists(semanticPaths.VocabPath) ? "found" : "MISSING") + ")");
            diagnostic.WriteLine();

            // The order is what this probe varies. Both steps always run, because RunStep catches
            // each failure and returns a count instead of rethrowing.
            if (ortFirst)
            {
                failures += RunStep(diagnostic, "1. Embedding model", () => ProbeEmbedder(semanticPaths));
                failures += RunStep(diagnostic, "2. Tekla connection", () => ProbeTekla(teklaBinPathValid, connectToTekla));
            }
            else
            {
                failures += RunStep(diagnostic, "1. Tekla connection", () => ProbeTekla(teklaBinPathValid, connectToTekla));
                failures += RunStep(diagnostic, "2. Embedding model", () => ProbeEmbedder(semanticPaths));
            }

            diagnostic.WriteLine();
            diagnostic.WriteLine("--- Loaded assemblies that both sides depend on ---");
            // The assembly list is printed whether the steps passed or failed, and reflects
            // whatever both steps loaded.
            diagnostic.WriteLine(DescribeContendedAssemblies());
            diagnostic.WriteLine();
            diagnostic.WriteLine(failures == 0
                ? "RESULT: PASS — ONNX Runtime and Tekla coexist in this process."
                : $"RESULT: FAIL — {failures} step(s) failed. Copy this whole output back; the assembly list above is the diagnosis.");
            diagnostic.WriteLine();
            return failures == 0 ? 0 : 1;
        }

        /// <summary>
        /// Returns 1 on any exception and 0 otherwise, so the caller can sum the results into a
        /// failure count. On failure it prints the full chain of inner exceptions, then the stack
        /// trace indented by eight spaces.
        /// </summary>
        private static int RunStep(TextWriter output, string label, Func<string> step)
        {
            output.WriteLine(label);
            try
            {
                var detail = step();
                output.WriteLine("   OK   " + detail);
                output.WriteLine();
                return 0;
            }
            catch (Exception error)
            {
                output.WriteLine("   FAIL " + error.GetType().Name + ": " + error.Message);
                for (var inner = error.InnerException; inner != null; inner = inner.InnerException)
                    output.WriteLine("        caused by " + inner.GetType().Name + ": " + inner.Message);
                output.WriteLine();
                // Replacing each newline with a newline plus eight spaces indents every stack
                // frame. A null StackTrace leaves only the indentation on the line.
                output.WriteLine("        " + error.StackTrace?.Replace(Environment.NewLine, Environment.NewLine + "        "));
                output.WriteLine();
                return 1;
            }
        }

        private static string ProbeEmbedder(SemanticConfigSnapshot paths)
        {
            // The using declaration disposes the embedder when the method returns or throws.
            using var embedder = new TextEmbedder(paths, NullLogger<TextEmbedder>.Instance);
            var stopwatch = Stopwatch.StartNew();
            // Two unrelated sentences are embedded in one call. The timing covers only this Embed
            // call, not the model load in the constructor.
            var vectors = embedder.Embed(new[] { "export a drawing to PDF", "the weight of a steel beam" });
            stopwatch.Stop();

            var similarity = TextEmbedder.Similarity(vectors[0], vectors[1]);
            var selfSimilarity = TextEmbedder.Similarity(vectors[0], vectors[0]);

            // A unit vector compared with itself should score 1.0. The tolerance is 0.01, so 0.995
            // passes and 0.98 throws, which RunStep reports as this step's failure.
            if (Math.Abs(selfSimilarity - 1.0) > 0.01)
                throw new InvalidOperationException($"Embeddings are not unit length (self-similarity {selfSimilarity:F4}, expected 1.0). Pooling or normalisation is wrong.");
            // Any similarity above 0.6 between these two unrelated sentences fails the step.
            if (similarity > 0.6)
                throw new InvalidOperationException($"Two unrelated sentences scored {similarity:F3}, which is implausibly high — the vocabulary probably does not match the model.");

            return $"loaded and embedded 2 texts in {stopwatch.ElapsedMilliseconds} ms; {embedder.Dimensions} dims; " +
                   $"unrelated-pair similarity {similarity:F3} (expected well below 0.6).";
        }

        // Not inlined, so that anything connectToTekla loads from Tekla is loaded inside the step's own
        // try block rather than when the caller is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string ProbeTekla(bool teklaBinPathValid, Func<string> connectToTekla)
        {
            // Checked before connectToTekla runs, so a bad path gives this configuration message
            // instead of an assembly load error.
            if (!teklaBinPathValid)
                throw new InvalidOperationException(
                    "teklaBinPath is not set or does not exist, so Tekla's assemblies cannot be loaded " +
                    "and this probe cannot test coexistence. Fix teklaBinPath in config.json first, then re-run.");

            return connectToTekla();
        }

        private static string DescribeContendedAssemblies()
        {
            // These names are compared with case-sensitive ordinal equality against each loaded
            // assembly's simple name.
            string[] names =
            {
                "System.Memory",
                "System.Buffers",
                "System.Numerics.Vectors",
                "System.Runtime.CompilerServices.Unsafe",
                "Microsoft.ML.OnnxRuntime",
                "Tekla.Structures",
                "Tekla.Structures.Model",
                "Trimble.Remoting",
                "Tekla.Technology.Serialization"
            };

            var report = new StringBuilder();
            // The snapshot is taken at call time, after both steps have run.
            var loaded = AppDomain.CurrentDomain.GetAssemblies();

            foreach (var name in names)
            {
                var matches = loaded.Where(a => a.GetName().Name == name).ToList();
                if (matches.Count == 0)
                {
                    report.AppendLine($"  {name,-42} not loaded");
                    continue;
                }

                // One name can match several loaded assemblies, and each is listed with its
                // version and location, so a duplicate load shows as multiple lines.
                foreach (var assembly in matches)
                    report.AppendLine($"  {name,-42} v{assembly.GetName().Version} <- {DescribeLocation(assembly)}");
            }

            // TrimEnd removes the final line break added by AppendLine.
            return report.ToString().TrimEnd();
        }

        private static string DescribeLocation(Assembly assembly)
        {
            try
            {
                // Location is an empty string for an assembly loaded from bytes in memory, and it
                // throws NotSupportedException for a dynamic assembly.
                return string.IsNullOrEmpty(assembly.Location) ? "(no file location)" : assembly.Location;
            }
            catch (NotSupportedException)
            {
                return "(dynamic assembly)";
            }
        }

        /// <param name="Catalog">What Tekla's files contain, as parsed.</param>
        /// <param name="Search">
        /// Natural language to the closest attributes, given a query and the number of hits wanted.
        /// </param>
        /// <param name="Evaluation">
        /// Query paired with the exact attribute it should find.
        /// </param>
        public sealed record AttributeProbeContext(
            AttributeCatalogResult Catalog,
            Func<string, int, IReadOnlyList<SemanticHit<TeklaAttribute>>> Search,
            IReadOnlyList<(string Query, string Attribute)> Evaluation);
    }
}
