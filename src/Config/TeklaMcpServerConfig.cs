using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TeklaMcpServer.Config
{
    /// <summary>
    /// The settings of config.json, one section a class. A missing file or key keeps its default;
    /// the keys are the camel-case names of the properties (teklaBinPath, logging.level, ...). The defaults
    /// are the ones the settings' readers (HubSettings, LearnSettings, SharingSettings, JointLimits) and the
    /// monitor's help name.
    /// </summary>
    public sealed class TeklaMcpServerConfig
    {
        private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        public string TeklaBinPath { get; set; }
        public string SessionName { get; set; }
        public string TeklaInstance { get; set; }
        public string TeklaInstanceWhenSeveral { get; set; }
        public LoggingConfig Logging { get; set; } = new LoggingConfig();
        public CallsConfig Calls { get; set; } = new CallsConfig();
        public InstancesConfig Instances { get; set; } = new InstancesConfig();
        public MemoryConfig Memory { get; set; } = new MemoryConfig();
        public LearnConfig Learn { get; set; } = new LearnConfig();
        public ToolsConfig Tools { get; set; } = new ToolsConfig();
        public ScriptsConfig Scripts { get; set; } = new ScriptsConfig();
        public MacrosConfig Macros { get; set; } = new MacrosConfig();
        public ApprovalsConfig Approvals { get; set; } = new ApprovalsConfig();
        public OutputConfig Output { get; set; } = new OutputConfig();
        public ConnectionsConfig Connections { get; set; } = new ConnectionsConfig();
        public ConnectionPluginsConfig ConnectionPlugins { get; set; } = new ConnectionPluginsConfig();
        public OfficeCatalogConfig OfficeCatalog { get; set; } = new OfficeCatalogConfig();
        public SavedToolsConfig SavedTools { get; set; } = new SavedToolsConfig();
        public SharingConfig Sharing { get; set; } = new SharingConfig();
        public ViewsConfig Views { get; set; } = new ViewsConfig();
        public ActivityConfig Activity { get; set; } = new ActivityConfig();
        public MonitorConfig Monitor { get; set; } = new MonitorConfig();
        public UpdatesConfig Updates { get; set; } = new UpdatesConfig();
        public WritesConfig Writes { get; set; } = new WritesConfig();
        public HistoryConfig History { get; set; } = new HistoryConfig();

        /// <summary>The config.json beside the program when there is one, else the one in the home folder.</summary>
        public static string ResolveConfigFilePath()
        {
            var beside = Path.Combine(ServerPaths.InstallFolder, "config.json");
            return File.Exists(beside) ? beside : ServerPaths.ConfigFile;
        }

        public static TeklaMcpServerConfig Load(string path) => Load(path, out _);

        /// <summary>The settings of the file; a missing file gives the defaults, an unreadable one the defaults and the
        /// reason in <paramref name="error"/>.</summary>
        public static TeklaMcpServerConfig Load(string path, out string error)
        {
            error = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new TeklaMcpServerConfig();
                var text = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(text)) return new TeklaMcpServerConfig();
                return JsonSerializer.Deserialize<TeklaMcpServerConfig>(text, ReadOptions) ?? new TeklaMcpServerConfig();
            }
            catch (Exception e)
            {
                error = path + " could not be read (" + e.Message + "); the defaults apply.";
                return new TeklaMcpServerConfig();
            }
        }

        /// <summary>The log file: the environment value, then logging.filePath, then the server default.</summary>
        public string ResolveLogFilePath(string environmentValue)
        {
            var configured = string.IsNullOrWhiteSpace(environmentValue) ? Logging?.FilePath : environmentValue;
            return ServerPaths.ResolveAgainstHome(configured, ServerPaths.DefaultLogFile);
        }

        /// <summary>The folder of the per-model files in server mode: connections.projectsFolder, else the home's projects folder.</summary>
        public string ResolveProjectsFolder() =>
            ServerPaths.ResolveAgainstHome(Connections?.ProjectsFolder, ServerPaths.Projects);

        public sealed class LoggingConfig
        {
            public bool Enabled { get; set; } = true;
            public string Level { get; set; } = "Debug";
            public string FilePath { get; set; }
            public double MaxFileSizeMb { get; set; } = 10;
            public int RetainDays { get; set; }
            public bool ErrorLog { get; set; } = true;
            public bool DebugMode { get; set; }
        }

        public sealed class CallsConfig
        {
            public string Parallel { get; set; } = "queue";
            public bool WatchModelChanges { get; set; } = true;
        }

        public sealed class InstancesConfig
        {
            public bool ServerPerModel { get; set; } = true;
            public int IdleMinutes { get; set; } = 30;
            public int MaxModelServers { get; set; } = 8;
        }

        public sealed class MemoryConfig
        {
            public bool Enabled { get; set; } = true;
            public string AutoLessons { get; set; } = "report";
            public int BriefingMaxChars { get; set; } = 6000;
            public int LessonMinRepeats { get; set; } = 2;
            public bool? AutoApprove { get; set; }
        }

        public sealed class LearnConfig
        {
            // The learn tools are off until the user turns them on in config.json (LearnSettings).
            public bool Enabled { get; set; }
            public int MaxParts { get; set; } = 50000;
            public int TimeBudgetSeconds { get; set; } = 120;
            public int JointsPerGroup { get; set; } = 40;
            public int JointsMax { get; set; } = 30000;
            public int MaxMeasuredMembers { get; set; } = JointLimits.DefaultLearnMaxMeasuredMembers;
            public int MaxDetailParts { get; set; } = JointLimits.DefaultLearnMaxDetailParts;
            public string AnalysisReleases { get; set; }
        }

        public sealed class ToolsConfig
        {
            public bool Dynamic { get; set; }
            public List<string> Groups { get; set; } = new List<string>();
            public double RestoreMaxAgeHours { get; set; } = 12;
            public double ListBudgetKb { get; set; } = TeklaMcpServer.Tools.ToolListBudget.DefaultTotalKb;
        }

        public sealed class ScriptsConfig
        {
            public bool Enabled { get; set; }
            public bool AllowWrites { get; set; }
        }

        public sealed class MacrosConfig
        {
            public List<string> Allowed { get; set; } = new List<string>();
        }

        public sealed class ApprovalsConfig
        {
            public bool AutoApprove { get; set; } = true;
            public bool AutoApproveOthers { get; set; }
            public List<string> TrustedAuthors { get; set; } = new List<string>();
        }

        public sealed class OutputConfig
        {
            public List<string> AllowedShares { get; set; } = new List<string>();
            public bool AllowAnyUncPath { get; set; }
            public bool Images { get; set; } = true;
            public string Folder { get; set; }
        }

        public sealed class ConnectionsConfig
        {
            public string Location { get; set; } = "server";
            public string ProjectsFolder { get; set; }
            public string OfficeFolder { get; set; }
            public string RepeatSave { get; set; }
            public int? RepeatSaveAfter { get; set; }
            public string RepeatSaveScope { get; set; }
            public bool? Pictures { get; set; }
            public int ApplySecondsPerCall { get; set; } = JointLimits.DefaultApplySecondsPerCall;
            public int ApplySearchCacheMinutes { get; set; } = JointLimits.DefaultApplySearchCacheMinutes;
            public int? ApplyMaxJoints { get; set; }
            public int ApplyLinkSeconds { get; set; } = JointLimits.DefaultApplyLinkSeconds;
            public int FindMaxMembers { get; set; } = JointLimits.DefaultFindMaxMembers;
            public int FindListedJoints { get; set; } = JointLimits.DefaultFindListedJoints;
            public int FindMeasureSeconds { get; set; } = JointLimits.DefaultFindMeasureSeconds;
            public int FindComponentSeconds { get; set; } = JointLimits.DefaultFindComponentSeconds;
            public int FindThroughSeconds { get; set; } = JointLimits.DefaultFindThroughSeconds;
            public int SuggestMaxJoints { get; set; } = JointLimits.DefaultSuggestMaxJoints;
            public int SuggestSeconds { get; set; } = JointLimits.DefaultSuggestSeconds;
        }

        public sealed class ConnectionPluginsConfig
        {
            public bool Enabled { get; set; } = true;
            public string LibraryFolder { get; set; }
            public string UserFolder { get; set; }
            public string InstallFolder { get; set; }
            public string BitmapsFolder { get; set; }
            public string NamePrefix { get; set; }
            public string DefaultScope { get; set; }
            public bool RequireApproval { get; set; } = true;
            public bool? AutoApprove { get; set; }
        }

        public sealed class OfficeCatalogConfig
        {
            public string Folder { get; set; }
            public string UserFolder { get; set; }
            public bool RequireApproval { get; set; } = true;
            public bool EnsureOnConnect { get; set; } = true;
            public bool RecordAdditions { get; set; } = true;
            public bool? AutoApprove { get; set; }
        }

        public sealed class SavedToolsConfig
        {
            public string OfficeFolder { get; set; }
            public bool? AutoApprove { get; set; }
        }

        public sealed class SharingConfig
        {
            public string Folder { get; set; }
            public string DisplayName { get; set; }
            public bool Projects { get; set; } = true;
            public int MirrorSeconds { get; set; } = 120;
        }

        public sealed class ViewsConfig
        {
            public string AutoFitWorkArea { get; set; } = "grow";
            public double AutoFitMargin { get; set; } = 500;
        }

        public sealed class ActivityConfig
        {
            public bool Enabled { get; set; } = true;
            public int KeepDays { get; set; } = 30;
        }

        public sealed class MonitorConfig
        {
            public bool OpenOnServerStart { get; set; } = true;
            public string OpenAt { get; set; }
            public bool Shortcuts { get; set; } = true;
            public bool RestartableServers { get; set; } = true;
        }

        /// <summary>The post-write check (PostWriteSettings): unset keys take its defaults.</summary>
        public sealed class WritesConfig
        {
            public bool? Verify { get; set; }
            public double? ToleranceMm { get; set; }
            public string Picture { get; set; }
            public bool? OriginTag { get; set; }
            public string OriginUda { get; set; }
        }

        public sealed class HistoryConfig
        {
            public bool RecordCalls { get; set; } = true;
        }

        public sealed class UpdatesConfig
        {
            public string Check { get; set; }
        }
    }
}
