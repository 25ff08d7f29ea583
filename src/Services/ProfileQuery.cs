using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A structured catalog query consumed by both the deterministic local resolver and the AI
    /// fallback: the raw user text, the detected section family (with any alternate families
    /// carrying the same dimensional pattern), the section name prefix that scopes candidates
    /// before dimension matching, any non-numeric name words the prefix does not account for,
    /// the numeric dimensions / counts in text order, tokens recognized as other profile-control
    /// terms (ignored), and an optional material.
    /// </summary>
    public sealed record ProfileQuery(
        string Text,
        string Family,
        IReadOnlyList<string> AlternateFamilies,
        string Prefix,
        bool PrefixIsStrict,
        IReadOnlyList<double> Numbers,
        IReadOnlyList<string> Ignored,
        IReadOnlyList<string> NameWords = null,
        string Material = null)
    {
        /// <summary>Name words to match against, in text order; empty when none were detected.</summary>
        public IReadOnlyList<string> Words => NameWords ?? Array.Empty<string>();
    }
}
