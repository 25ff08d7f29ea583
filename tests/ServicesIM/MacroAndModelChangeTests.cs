using System;
using System.Collections.Generic;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesIM
{
    /// <summary>The macro allow-list the run path checks, and the model-change watch the readers consult.</summary>
    [Collection("process environment")]
    public sealed class MacroAndModelChangeTests
    {
        /// <summary>
        /// 64 hex characters, the length of a SHA-256 digest written in hex.
        /// </summary>
        private static readonly string Pin = new string('a', 64);

        [Fact]
        public void TheAllowListTakesQualifiedNamesAndPinsAndRefusesTheRest()
        {
            // Three ';'-separated entries: a qualified name with a pin, a bare name, and a
            // wildcard. Only the first is kept; the other two land in Ignored. The pin is given in
            // upper case to show it is stored in lower case.
            MacroAllowList list = MacroCatalog.ParseAllowList("modeling/Run.cs#SHA256=" + Pin.ToUpperInvariant() + ";Bare.cs;a/*.cs", null);

            Assert.True(list.Enabled);
            Assert.Equal(2, list.Ignored.Count);
            Assert.Equal("modeling/Run.cs#sha256=" + Pin, Assert.Single(list.Entries).ToString());
            // Paths match without regard to case.
            MacroAllowMatch match = MacroCatalog.Match(list, "MODELING/run.cs");
            Assert.True(match.Allowed);
            Assert.Equal(new[] { Pin }, match.Sha256Pins);
            Assert.Throws<ModelEditValidationException>(() => MacroCatalog.ValidateRunRequest("drawing/Other.cs", true, list));
            // A blank list refuses even a name that another list allows.
            Assert.Throws<ModelEditValidationException>(() => MacroCatalog.ValidateRunRequest("modeling/Run.cs", true, MacroCatalog.ParseAllowList(" ", null)));
        }

        [Fact]
        public void TheWatchCountsOthersChangesButNotTheEchoOfOwnCommits()
        {
            // "off" turns the watch off: Configure returns false and changes count as None.
            Assert.False(ModelChangeWatcher.Configure(true, "off", out _));
            Assert.Equal(ModelChangeWatcher.Touches.None, ModelChangeWatcher.RecordObjects(new List<(string, string)> { ("Beam", "OBJECT_MODIFIED") }));

            // null, null turns the watch back on. The watch is static, so this test reconfigures
            // it before relying on it.
            Assert.True(ModelChangeWatcher.Configure(null, null, out _));
            DateTime t = new DateTime(2030, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            // An own commit ends at t. A modification 1 s later is taken as its echo, so nothing
            // is counted.
            ModelChangeWatcher.OwnWriteStarted();
            ModelChangeWatcher.OwnWriteEnded(t);
            long structure = ModelChangeWatcher.StructureChanges;
            Assert.Equal(ModelChangeWatcher.Touches.None, ModelChangeWatcher.RecordObjects(new List<(string, string)> { ("Beam", "OBJECT_MODIFIED") }, t.AddSeconds(1)));
            Assert.Equal(structure, ModelChangeWatcher.StructureChanges);

            // At t+5 s the changes are counted. A grid change touches everything and adds one
            // structure change.
            var touched = ModelChangeWatcher.RecordObjects(new List<(string, string)> { ("Grid", "OBJECT_MODIFIED"), ("Connection", "OBJECT_INSERT") }, t.AddSeconds(5));
            Assert.Equal(ModelChangeWatcher.Touches.All, touched);
            Assert.Equal(structure + 1, ModelChangeWatcher.StructureChanges);
            // A user-property change is classified as None.
            Assert.Equal(ModelChangeWatcher.Touches.None, ModelChangeWatcher.Classify(new List<(string, string)> { ("Beam", "USERPROPERTY_CHANGED") }));
        }
    }
}
