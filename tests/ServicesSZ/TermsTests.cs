using System;
using System.IO;
using System.Runtime.CompilerServices;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesSZ
{
    /// <summary>The terms check every tool call passes (TermsAcceptance.Refusal), on the terms the program ships.</summary>
    public sealed class TermsTests : IDisposable
    {
        /// <summary>
        /// Static, so both tests share one version per run that no earlier acceptance can match.
        /// </summary>
        private static readonly string Version = "sz-" + Guid.NewGuid().ToString("N");
        private readonly string _install = Path.Combine(Path.GetTempPath(), "sz-terms-" + Guid.NewGuid().ToString("N"));
        private readonly string? _installBefore = Environment.GetEnvironmentVariable("OBDEDOR_INSTALL_DIR");
        private readonly string? _windowBefore = Environment.GetEnvironmentVariable("OBDEDOR_TERMS_WINDOW");

        public TermsTests()
        {
            // The shipped terms (src/terms), placed where an install keeps them.
            string dir = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SourceFile())!, "..", ".."));
            Directory.CreateDirectory(Path.Combine(_install, "terms"));
            foreach (string file in Directory.GetFiles(Path.Combine(dir, "src", "terms")))
                File.Copy(file, Path.Combine(_install, "terms", Path.GetFileName(file)));
            // A version of this test's own, so no acceptance seen elsewhere in the process counts for it.
            string json = Path.Combine(_install, "terms", "terms.json");
            // Relies on the shipped file containing exactly "version": "1". If it does not,
            // Replace changes nothing and the version check below fails.
            File.WriteAllText(json, File.ReadAllText(json).Replace("\"version\": \"1\"", "\"version\": \"" + Version + "\""));
            Environment.SetEnvironmentVariable("OBDEDOR_INSTALL_DIR", _install);
            // Both variables are restored in Dispose.
            Environment.SetEnvironmentVariable("OBDEDOR_TERMS_WINDOW", "0");
        }

        private static string SourceFile([CallerFilePath] string path = "") => path;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("OBDEDOR_INSTALL_DIR", _installBefore);
            Environment.SetEnvironmentVariable("OBDEDOR_TERMS_WINDOW", _windowBefore);
            Directory.Delete(_install, true);
        }

        [Fact]
        public void ToolsAreRefusedUntilTheShippedTermsAreAccepted()
        {
            var terms = TermsAcceptance.Load(out string? problem);
            Assert.Null(problem);
            Assert.Equal(Version, terms!.Version);
            Assert.False(TermsAcceptance.IsAccepted(terms!));

            string? refusal = TermsAcceptance.Refusal("obdedor_get_objects");
            Assert.Contains("accepted its terms of use (version " + terms!.Version + ")", refusal);
            Assert.Contains(TermsAcceptance.WindowFlag, refusal);
            Assert.Null(TermsAcceptance.Refusal("obdedor_find_tools"));

            // Only the user's own acceptance lets the call through.
            Environment.SetEnvironmentVariable("OBDEDOR_ACCEPT_TERMS", terms.Version);
            try { Assert.Null(TermsAcceptance.Refusal("obdedor_get_objects")); }
            finally { Environment.SetEnvironmentVariable("OBDEDOR_ACCEPT_TERMS", null); }
        }

        [Fact]
        public void IncompleteTermsRefuseEveryCall()
        {
            // Without terms.txt the terms are incomplete: Load returns null, and a call is refused
            // with the cannot-start message, not a request to accept.
            File.Delete(Path.Combine(_install, "terms", "terms.txt"));
            Assert.Null(TermsAcceptance.Load(out string? problem));
            Assert.Contains("incomplete", problem);
            Assert.StartsWith("MibeTia cannot start", TermsAcceptance.Refusal("obdedor_get_objects"));
        }
    }
}
