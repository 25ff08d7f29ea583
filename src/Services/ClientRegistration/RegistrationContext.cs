using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.ClientRegistration
{
    /// <summary>
    /// The folders a connection run reads and writes, the program the entries name, and how the
    /// run reports. With TEKLA_MCP_TEST_CLIENT_PROFILE set, the user profile and both app-data
    /// folders lie in that folder, so a test never touches this PC's real settings.
    /// </summary>
    public sealed class RegistrationContext
    {
        public const string TestProfileVariable = "TEKLA_MCP_TEST_CLIENT_PROFILE";

        private Action<string> _log;
        private bool _testProfile;

        /// <summary>The program the entries start; null when it is not installed and no --exe was given.</summary>
        public string ExePath { get; private set; }

        /// <summary>True when ExePath is the program at its install place.</summary>
        public bool ExePathIsInstalled { get; private set; }

        public string UserProfile { get; private set; } = "";

        /// <summary>%APPDATA% (roaming).</summary>
        public string AppData { get; private set; } = "";

        public string LocalAppData { get; private set; } = "";

        /// <summary>This program's data folder, where the connection record is kept.</summary>
        public string DataHome { get; private set; } = "";

        public bool DryRun { get; private set; }

        /// <summary>True for a quick check that reads files only and runs no client command line.</summary>
        public bool SkipOldInstallChecks { get; private set; }

        /// <summary>Extra variables for a client's command line; null outside a test profile.</summary>
        public IReadOnlyDictionary<string, string> CliEnvironment { get; private set; }

        public static RegistrationContext FromEnvironment(string exe = null, bool dryRun = false, Action<string> log = null)
        {
            var context = new RegistrationContext { DryRun = dryRun, _log = log };
            string profile = EnvVars.Get(TestProfileVariable);
            if (!string.IsNullOrWhiteSpace(profile))
            {
                context._testProfile = true;
                context.UserProfile = Path.GetFullPath(profile.Trim().Trim('"'));
                context.AppData = Path.Combine(context.UserProfile, "AppData", "Roaming");
                context.LocalAppData = Path.Combine(context.UserProfile, "AppData", "Local");
                // A test profile without its own data home keeps the record inside the profile.
                context.DataHome = string.IsNullOrWhiteSpace(EnvVars.Get(ServerPaths.HomeVariable))
                    ? Path.Combine(context.UserProfile, ServerPaths.HomeFolderName) : ServerPaths.Home;
                context.CliEnvironment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["USERPROFILE"] = context.UserProfile,
                    ["HOME"] = context.UserProfile,
                    ["APPDATA"] = context.AppData,
                    ["LOCALAPPDATA"] = context.LocalAppData
                };
            }
            else
            {
                string user = EnvVars.Get("USERPROFILE");
                context.UserProfile = string.IsNullOrWhiteSpace(user) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : user;
                context.AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                context.LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                context.DataHome = ServerPaths.Home;
            }

            string installed = InstallLocation.ExePath(context.LocalAppData);
            context.ExePath = exe ?? (File.Exists(installed) ? installed : null);
            context.ExePathIsInstalled = context.ExePath != null && SamePath(context.ExePath, installed);
            return context;
        }

        /// <summary>The same context for a check that reads files only.</summary>
        public RegistrationContext QuickCheck()
        {
            var quick = (RegistrationContext)MemberwiseClone();
            quick.SkipOldInstallChecks = true;
            return quick;
        }

        public void Log(string line)
        {
            _log?.Invoke(line);
        }

        /// <summary>Whether two paths name the same file, quotes and case aside; false for a path that cannot be read.</summary>
        public static bool SamePath(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            try
            {
                return string.Equals(Full(a), Full(b), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                return false;
            }
        }

        private static string Full(string path)
        {
            return Path.GetFullPath(path.Trim().Trim('"')).TrimEnd('\\', '/');
        }

        /// <summary>
        /// The first of the names found on the PATH, then in the extra folders; null when none is
        /// there. Under a test profile the PATH is not searched, so this PC's clients stay unseen.
        /// </summary>
        public string FindCli(IEnumerable<string> names, IEnumerable<string> extraFolders)
        {
            IEnumerable<string> path = _testProfile ? Enumerable.Empty<string>()
                : (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
            foreach (string folder in path.Concat(extraFolders ?? Enumerable.Empty<string>()))
            {
                if (string.IsNullOrWhiteSpace(folder)) continue;
                foreach (string name in names)
                {
                    try
                    {
                        string candidate = Path.Combine(folder.Trim().Trim('"'), name);
                        if (File.Exists(candidate)) return Path.GetFullPath(candidate);
                    }
                    catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
                    {
                        // A PATH entry that is not a path is skipped.
                    }
                }
            }

            return null;
        }
    }

    /// <summary>Where the setup installs the program for this user.</summary>
    public static class InstallLocation
    {
        public static string Folder(string localAppData)
        {
            return Path.Combine(localAppData ?? "", "Programs", ProgramNames.ProcessName);
        }

        public static string ExePath(string localAppData)
        {
            return Path.Combine(Folder(localAppData), ProgramNames.ExeFileName);
        }
    }
}
