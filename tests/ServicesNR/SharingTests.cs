using System;
using System.IO;
using System.Linq;
using TeklaMcpServer.Services.Sharing;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesNR
{
    /// <summary>Writing into the shared folder: the people files, name claims, stale and foreign writes,
    /// and the local copy read while the folder is offline.</summary>
    [Collection("process environment")]
    public sealed class SharingTests : IDisposable
    {
        /// <summary>
        /// A folder of its own for each test.
        /// </summary>
        private readonly string _shared = Path.Combine(Path.GetTempPath(), "nr-shared-" + Guid.NewGuid().ToString("N"));

        public SharingTests() => Directory.CreateDirectory(_shared);

        public void Dispose()
        {
            // Static state is reset so later tests see the folder online and the default settings.
            SharedFolderProbe.ForcedOffline = false;
            SharingSettings.ResetForTests();
            // Any failure to delete is ignored, so a file still held open does not fail a test
            // that passed.
            try { Directory.Delete(_shared, true); } catch (Exception) { }
        }

        [Fact]
        public void APeopleFileIsWrittenUnderAClaimAndListed()
        {
            var settings = new SharingSettings(_shared, "Tester", 120, true);

            // force writes the people file even when it is not yet due.
            Assert.True(SharingPeople.TouchIfDue(settings, force: true));

            var me = Assert.Single(SharingPeople.List(settings));
            Assert.Equal(SharingIdentity.Current.Account, me.Account);
            // The claim taken for the write is removed afterwards.
            Assert.Empty(Directory.GetFiles(_shared, "*" + SharedWrite.ClaimSuffix, SearchOption.AllDirectories));
        }

        [Fact]
        public void NamesStaleRevisionsAndOtherPeoplesItemsAreRefused()
        {
            string mine = Path.Combine(_shared, "office-catalog", "materials", "S355");
            Assert.Equal(NameClaimOutcome.Claimed, SharedWrite.ClaimName(mine, true, "S355"));
            // Claiming a name you already hold returns AlreadyMine rather than failing.
            Assert.Equal(NameClaimOutcome.AlreadyMine, SharedWrite.ClaimName(mine, true, "S355"));

            string theirs = Path.Combine(_shared, "office-catalog", "materials", "C24");
            // An owner marker for another account makes the name ExistsUnowned for the current
            // user.
            SharedWrite.WriteFileAtomic(Path.Combine(theirs, SharedWrite.OwnerMarker), "{\"owner\":\"OTHER\\\\ann\",\"ownerName\":\"Ann\"}");
            Assert.Equal(NameClaimOutcome.ExistsUnowned, SharedWrite.ClaimName(theirs, true, "C24"));

            var stale = Assert.Throws<SharedWriteRefusedException>(() =>
                SharedWrite.CheckRevision("material C24", 1, null, 2, null, "OTHER\\ann", "Ann", DateTime.UtcNow));
            Assert.Equal(SharedRefusal.Stale, stale.Refusal);
            // Equal revisions whose hashes differ only in case pass.
            SharedWrite.CheckRevision("material C24", 2, "ab", 2, "AB", null, null, null);

            var foreign = Assert.Throws<SharedWriteRefusedException>(() => SharedOwnership.RequireOwner("material C24", "OTHER\\ann", "Ann"));
            Assert.Equal(SharedRefusal.NotOwner, foreign.Refusal);
            // The refusal names the owner as "Name (account)".
            Assert.Contains("Ann (OTHER\\ann)", foreign.Message);
            SharedOwnership.RequireOwner("material S355", SharingIdentity.Current.Account, null);

            // WithClaim returns the action's result and removes the claim file when done.
            int written = SharedWrite.WithClaim(SharedWrite.ClaimPathForEntry(mine), "material S355", () => 7);
            Assert.Equal(7, written);
            Assert.False(File.Exists(SharedWrite.ClaimPathForEntry(mine)));
        }

        [Fact]
        public void AModelFindsItsSharedProjectByKeyFileOrProjectNumber()
        {
            SharingSettings.Configure(new SharingSettings(_shared, null, 120, true));
            // A sibling of the shared folder, so the model sits outside it and Dispose's delete of
            // _shared does not reach it.
            string model = Path.Combine(_shared, "..", Path.GetFileName(_shared) + "-model");
            Directory.CreateDirectory(model);
            try
            {
                // The number " 2024/17 A " is trimmed and its '/' and spaces become '-', giving
                // 2024-17-A under ProjectsKind. The model name is recorded as seen.
                var byNumber = SharedProject.Resolve("Hall", model, " 2024/17 A ", null);
                Assert.Equal("2024-17-A", byNumber.Key);
                Assert.Equal(Path.Combine(_shared, SharingSettings.ProjectsKind, "2024-17-A"), byNumber.Folder);
                Assert.Contains("Hall", SharedProject.ReadFile(byNumber.Folder!)!.ModelNamesSeen);

                // A key file in the model folder wins over the project number.
                File.WriteAllText(Path.Combine(model, ProjectKey.FileName), "site.north\n");
                Assert.Equal("site.north", SharedProject.Resolve("Hall", model, "2024/17", null).Key);

                File.Delete(Path.Combine(model, ProjectKey.FileName));
                // A blank number with no key file gives no folder and a note.
                var none = SharedProject.Resolve("Hall", model, "  ", null);
                Assert.Null(none.Folder);
                Assert.NotNull(none.Note);
            }
            finally
            {
                Directory.Delete(model, true);
            }
        }

        [Fact]
        public void WhileTheFolderIsOfflineTheLocalCopyIsRead()
        {
            var settings = new SharingSettings(_shared, null, 120, true);
            SharingSettings.Configure(settings);
            SharedWrite.WriteFileAtomic(Path.Combine(_shared, "rules", "a.md"), "rule");

            // A sync while the folder is reachable fills the local copy.
            var sync = SharedMirror.SyncNow(settings);
            Assert.True(sync.Ran && sync.Reachable && sync.Error == null);
            Assert.True(sync.Copied >= 1);

            // Forced offline, the folder is read from the local copy and writes are refused.
            SharedFolderProbe.ForcedOffline = true;
            var read = SharedMirror.ReadRoot(Path.Combine(_shared, "rules"));
            Assert.True(read.Offline);
            Assert.Equal("rule", File.ReadAllText(Path.Combine(read.Folder, "a.md")));
            Assert.Contains("local copy", read.OfflineNote);
            Assert.Throws<SharedWriteRefusedException>(() => SharedMirror.RequireOnline());
        }
    }
}
