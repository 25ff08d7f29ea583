using System;
using TeklaMcpServer.Services.Licensing;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesIM
{
    /// <summary>The refusals a licence read meets (LicenceRules, LicenceFile) and when the online refresh falls due.</summary>
    public sealed class LicenceRuleTests
    {
        /// <summary>
        /// A fixed UTC clock keeps the expiry and update checks independent of the day the tests
        /// run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2027, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Account DOM\ann and seat-a match the payloads below unless a case overrides them.
        /// </summary>
        private static LicenceStatus Evaluate(LicencePayload payload, DateTime? released, string seat = "seat-a", string account = "DOM\\ann") =>
            LicenceRules.EvaluateFor(new LicenceRead("licence.json", payload, null), "searched", account, seat, null, released, Now);

        [Fact]
        public void EachRuleRefusesWithItsOwnCode()
        {
            var contract = new LicencePayload { Kind = "contract", Company = "acme", CompanyName = "Acme", UpdatesUntil = new DateTime(2027, 12, 31), Perpetual = true };
            Assert.Equal(LicenceRules.Missing, LicenceRules.EvaluateFor(null, "searched", "a", "s", null, Now, Now).Code);
            // The trial expired one minute before Now.
            Assert.Equal(LicenceRules.TrialExpired, Evaluate(new LicencePayload { Kind = "trial", Company = "acme", UpdatesUntil = contract.UpdatesUntil, ExpiresUtc = Now.AddMinutes(-1) }, Now.Date).Code);
            Assert.Equal(LicenceRules.SeatMismatch, Evaluate(new LicencePayload { Kind = "contract", Company = "acme", UpdatesUntil = contract.UpdatesUntil, Perpetual = true, Seat = "seat-b" }, Now.Date).Code);
            // The licence names a seat, but the caller has none, which is also a mismatch.
            Assert.Equal(LicenceRules.SeatMismatch, Evaluate(new LicencePayload { Kind = "contract", Company = "acme", UpdatesUntil = contract.UpdatesUntil, Perpetual = true, Seat = "seat-a" }, Now.Date, seat: null).Code);
            Assert.Equal(LicenceRules.UserNotListed, Evaluate(new LicencePayload { Kind = "contract", Company = "acme", UpdatesUntil = contract.UpdatesUntil, Perpetual = true, Users = new[] { "DOM\\bob" } }, Now.Date).Code);
            // A build released on 2028-01-01 falls after UpdatesUntil 2027-12-31, so updates have
            // ended even on a perpetual licence.
            Assert.Equal(LicenceRules.UpdatesEnded, Evaluate(contract, new DateTime(2028, 1, 1)).Code);
            // No release date counts as updates ended too.
            Assert.Equal(LicenceRules.UpdatesEnded, Evaluate(contract, null).Code);
            var read = new LicenceRead("licence.json", contract, null);
            // A pack read that carries a problem text counts as damaged.
            Assert.Equal(LicenceRules.PackDamaged, LicenceRules.EvaluateFor(read, "s", "DOM\\ann", "seat-a", new PackIdentity("pack.json", null, null, "not JSON"), Now.Date, Now).Code);
            Assert.Equal(LicenceRules.PackMismatch, LicenceRules.EvaluateFor(read, "s", "DOM\\ann", "seat-a", new PackIdentity("pack.json", "other", 1, null), Now.Date, Now).Code);
            // The licence is not perpetual and its term ended on 2027-01-31, before Now on
            // 2027-03-01. The release on 2027-01-01 falls inside the term, so only TermEnded
            // applies.
            Assert.Equal(LicenceRules.TermEnded, Evaluate(new LicencePayload { Kind = "contract", Company = "acme", UpdatesUntil = new DateTime(2027, 1, 31) }, new DateTime(2027, 1, 1)).Code);
        }

        [Fact]
        public void APackFileNamesItsCompanyOrSaysWhyItCannot()
        {
            string file = System.IO.Path.GetTempFileName();
            try
            {
                System.IO.File.WriteAllText(file, "{\"company\":\"Acme\",\"revision\":3}");
                PackIdentity pack = PackIdentity.Read(file);
                // "Acme" in the file becomes "acme".
                Assert.Equal(("acme", 3, (string)null), (pack.Company, pack.Revision, pack.Problem));
                // Swapping the core version for "1.0.0" keeps the check independent of this
                // build's version. Only the "+acme.3" suffix is tested.
                Assert.Equal("1.0.0+acme.3", "1.0.0" + BuildInfo.StampFor(pack).Substring(BuildInfo.CoreVersion.Length));
                System.IO.File.WriteAllText(file, "{\"revision\":3}");
                Assert.Contains("names no company", PackIdentity.Read(file).Problem);
            }
            finally { System.IO.File.Delete(file); }
        }

        [Fact]
        public void AFileIsRefusedBeforeItsSignatureIsCheckedWhenItsEnvelopeIsWrong()
        {
            // In order: no format, format 2 unknown to the build, fields missing, and a key id the
            // build does not know. Each is refused before any signature check.
            Assert.Contains("no format", LicenceFile.Verify("f", "{\"kid\":\"x\"}", LicenceKeys.Public).Problem);
            Assert.Contains("not known to this build", LicenceFile.Verify("f", "{\"format\":2}", LicenceKeys.Public).Problem);
            Assert.Contains("kid, payload or signature is missing", LicenceFile.Verify("f", "{\"format\":1,\"kid\":\"obdedor-2026-1\"}", LicenceKeys.Public).Problem);
            Assert.Contains("does not know", LicenceFile.Verify("f", "{\"format\":1,\"kid\":\"other\",\"payload\":\"e30\",\"signature\":\"AA\"}", LicenceKeys.Public).Problem);
        }

        [Fact]
        public void TheRefreshIsDueDailyAndAfterAFailureHourly()
        {
            DateTimeOffset now = new DateTimeOffset(Now);
            Assert.True(LicenceRefresher.IsDue(new RefreshState(null, null, null), now));
            // Two hours after a success, the refresh is not due. At 25 hours it is.
            Assert.False(LicenceRefresher.IsDue(new RefreshState(now.AddHours(-2), now.AddHours(-2), null), now));
            Assert.True(LicenceRefresher.IsDue(new RefreshState(now.AddHours(-25), now.AddHours(-25), null), now));
            // After an unreachable failure, the retry waits an hour: not due at 30 minutes, due at
            // 2 hours.
            Assert.False(LicenceRefresher.IsDue(new RefreshState(now.AddMinutes(-30), now.AddDays(-2), "unreachable: x"), now));
            Assert.True(LicenceRefresher.IsDue(new RefreshState(now.AddHours(-2), now.AddDays(-2), "unreachable: x"), now));
            // An accountEnded failure is not retried at 2 hours as an unreachable one is.
            Assert.False(LicenceRefresher.IsDue(new RefreshState(now.AddHours(-2), now.AddDays(-2), "accountEnded: gone"), now));
            // A success stamped ahead of the clock does not hold the refresh off.
            Assert.True(LicenceRefresher.IsDue(new RefreshState(null, now.AddHours(3), null), now));
        }
    }
}
