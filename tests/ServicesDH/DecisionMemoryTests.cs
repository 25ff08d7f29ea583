using System;
using System.IO;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesDH
{
    /// <summary>Remembered decisions in a project's decisions file.</summary>
    public sealed class DecisionMemoryTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "dh-dec-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// The folder is never created here. Remember makes it on the first write.
        /// </summary>
        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        [Fact]
        public void ASecondAnswerToTheSameQuestionReplacesTheFirstAndAConfirmGateIsNeverRemembered()
        {
            string file = Path.Combine(_dir, DecisionMemory.FileName);
            DecisionMemory.Remember(file, DecisionKinds.BoltLines, "M20 in PL10", "standard", null, "Which holes?", DecisionMemory.SourceAsked, "t");
            // The key differs only in letter case, so it counts as the same question and replaces
            // the first answer.
            DecisionRecord second = DecisionMemory.Remember(file, DecisionKinds.BoltLines, "m20 in pl10", "oversized", "Oversized holes", "Which holes?", DecisionMemory.SourceClient, "t");

            // The lookup ignores case as well.
            DecisionRecord found = DecisionMemory.Find(file, DecisionKinds.BoltLines, "M20 IN PL10");
            Assert.Equal("oversized", found.Answer);
            Assert.Equal(second.Id, found.Id);
            // Two answers leave one record.
            Assert.Single(DecisionMemory.Load(file, out _));
            // A "delete" confirmation is refused with ArgumentException instead of being stored.
            Assert.Throws<ArgumentException>(() =>
                DecisionMemory.Remember(file, "delete", "x", "yes", null, "Delete?", DecisionMemory.SourceAsked, "t"));
        }
    }
}
