using System;
using System.Collections.Generic;
using System.IO;
using TeklaMcpServer.Services.Licensing;
using Xunit;

namespace TeklaMcpServer.Tests.ServicesIM
{
    /// <summary>
    /// The licence switches (LicenceCli) on a computer without a licence: the licence file the variable
    /// names does not exist, and no licence server is set, so every way in stays refused.
    /// </summary>
    [Collection("process environment")]
    public sealed class LicenceTests : IDisposable
    {
        /// <summary>
        /// The constant names and the plain names are all cleared, so no setting of the machine
        /// points at a licence file or server during the test.
        /// </summary>
        private static readonly string[] Variables =
        {
            Licence.FileVariable, "OBDEDOR_LICENCE_FILE", LicenceService.ServerVariable, "OBDEDOR_LICENCE_SERVER",
        };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _root = Path.Combine(Path.GetTempPath(), "sim-licence-" + Guid.NewGuid().ToString("N"));

        public LicenceTests()
        {
            Directory.CreateDirectory(_root);
            foreach (string name in Variables)
            {
                _saved[name] = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, null);
            }
            // A path inside the new, empty folder, where no licence file is ever written.
            Environment.SetEnvironmentVariable(Licence.FileVariable, Path.Combine(_root, "licence.json"));
            Licence.Refresh();
        }

        public void Dispose()
        {
            foreach (string name in Variables) Environment.SetEnvironmentVariable(name, _saved[name]);
            Licence.Refresh();
            // Only an IOException is swallowed, so a file still held open does not fail the test
            // after it has passed.
            try { Directory.Delete(_root, true); } catch (IOException) { }
        }

        [Fact]
        public void StatusWithoutALicenceAnswersUnlicensedAndEveryToolIsRefused()
        {
            // Status without a licence exits with 1.
            Assert.Equal(1, LicenceCli.Run(new[] { LicenceCli.StatusFlag }));
            LicenceStatus status = Licence.Current;
            Assert.False(status.Valid);
            Assert.Equal(LicenceRules.Missing, status.Code);
            // A tool outside the open set gets a refusal naming the missing licence.
            Assert.Contains("no valid licence", Licence.Refusal("obdedor_get_connection_status"));
            // The tools that stay open answer even so.
            Assert.Null(Licence.Refusal("obdedor_find_tools"));
        }

        [Fact]
        public void InstallingAFileWhoseSignatureDoesNotMatchIsRefused()
        {
            string file = Path.Combine(_root, "offered.json");
            // A signature of all 'A's does not match the payload, so the install must answer
            // ExitNotGenuine.
            File.WriteAllText(file, "{\"format\":1,\"kid\":\"obdedor-2026-1\",\"payload\":\"eyJraW5kIjoiY29udHJhY3QifQ\",\"signature\":\"" + new string('A', 86) + "\"}");
            // The existing user file is noted first, so the check holds on a machine with or
            // without one: a refused install neither creates nor removes it.
            bool hadUserFile = File.Exists(Licence.UserLicenceFile);

            Assert.Equal(LicenceInstallResult.ExitNotGenuine, LicenceCli.Run(new[] { LicenceCli.InstallFlag, file, LicenceCli.ForceFlag }));
            Assert.Equal(hadUserFile, File.Exists(Licence.UserLicenceFile));
            Assert.False(Licence.Current.Valid);
        }

        [Fact]
        public void ActivateWithoutALicenceServerReachesNoServerAndRefreshHasNothingToRenew()
        {
            // A key of the right form passes the offline check; without a server it is never sent.
            Assert.Equal(3, LicenceCli.Run(new[] { LicenceCli.ActivateFlag, "OBDEDOR-23456-789AB-CDEFG-HJKMN" }));
            // A key of the wrong form is refused with 1 before any server is asked.
            Assert.Equal(1, LicenceCli.Run(new[] { LicenceCli.ActivateFlag, "OBDEDOR-0000" }));
            // Even a forced refresh does not run when there is no licence to renew.
            Assert.False(LicenceRefresher.RunIfDue(force: true).Ran);
            Assert.False(Licence.Current.Valid);
        }

        [Fact]
        public void AccountKeysAreReadWithTheirPrefixAndMasked()
        {
            // Spaces and lower case are turned into the dashed upper-case form.
            string key = AccountKey.Normalise("obdedor 23456 789ab cdefg hjkmn", out string problem);
            Assert.Null(problem);
            Assert.Equal("OBDEDOR-23456-789AB-CDEFG-HJKMN", key);
            // Only the prefix and the last four characters stay readable.
            Assert.Equal("OBDEDOR-*****-*****-*****-*JKMN", AccountKey.Masked(key));
            // A '0' makes the key invalid: the result is null and the problem names the character.
            Assert.Null(AccountKey.Normalise("OBDEDOR-23456-789AB-CDEFG-HJKM0", out problem));
            Assert.Contains("'0'", problem);
        }
    }
}
