using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TeklaMcpServer.Config
{
  public static class ServerPaths
  {
    /// <summary>The variable that chooses the data folder - logs, approvals, caches, activity history and settings: a rooted
    /// path, used when it is valid. When the variable is not set - or its value is not usable - the default folder applies:
    /// %USERPROFILE%\.mibetia.</summary>
    public const string HomeVariable = "TEKLA_MCP_HOME";

    /// <summary>The data folder's name.</summary>
    public const string HomeFolderName = ".mibetia";

    /// <summary>The data folder's old name. Never read; only noted when found.</summary>
    public const string OldHomeFolderName = ".tekla_mcp";

    public const string LogFileName = "mibetia.log";

    /// <summary>The earlier log file name, superseded by LogFileName.</summary>
    public const string OldLogFileName = "tekla-mcp-server.log";

    /// <summary>A folder (full path) holding the whole product. Without it, the running process's own folder is used.</summary>
    public const string InstallFolderVariable = "TEKLA_MCP_INSTALL_DIR";

    /// <summary>One process's resolution of the home path, settled on first use.</summary>
    private static readonly Lazy<string> HomeFolder = new Lazy<string>(ResolveHome);

    public static string Home => HomeFolder.Value;

    /// <summary>The log folder and the log file the server writes when its command line names none.</summary>
    public static string Logs => Path.Combine(Home, "logs");
    public static string DefaultLogFile => Path.Combine(Logs, LogFileName);
    public static string Activity => Path.Combine(Home, "activity");

    /// <summary>The directory where live instances announce themselves.</summary>
    public static string Instances => Path.Combine(Home, "instances");

    public static string Projects => Path.Combine(Home, "projects");
    public static string ConnectionPluginRuns => Path.Combine(Home, "connection-plugin-runs");
    public static string Probes => Path.Combine(Home, "probes");
    public static string ErrorLogFile => Path.Combine(Logs, "errors.log");

    /// <summary>The folder for the protocol debug log.</summary>
    public static string Debug => Path.Combine(Logs, "debug");

    /// <summary>Per-connection journal files.</summary>
    public static string Memory => Path.Combine(Home, "memory");

    /// <summary>Model-content cache.</summary>
    public static string Cache => Path.Combine(Home, "cache");

    public static string KnowledgeFolder => Path.Combine(Home, "knowledge");

    /// <summary>The single settings file. Absent means every default applies.</summary>
    public static string ConfigFile => Path.Combine(Home, "config.json");

    /// <summary>The monitor's own folder.</summary>
    public static string MonitorFolder => Path.Combine(Home, "monitor");

    /// <summary>The folder that holds this build: the install directory (TEKLA_MCP_INSTALL_DIR), or the folder of the running
    /// process when that is not set or does not exist.</summary>
    public static string InstallFolder
    {
      get
      {
        var install = EnvVars.Get(InstallFolderVariable);
        if (!string.IsNullOrWhiteSpace(install))
        {
          try
          {
            var folder = Path.GetFullPath(install.Trim());
            // A path that does not exist, or cannot be parsed, falls back to the process folder.
            if (Directory.Exists(folder)) return folder;
          }
          catch (Exception) { }
        }
        return AppContext.BaseDirectory;
      }
    }

    public static string ToolGroupsState => Path.Combine(Home, "tool-groups-state.json");

    /// <summary>The older per-user data folder under %LOCALAPPDATA%, or null when there is no such folder path.</summary>
    public static string LegacyHome
    {
      get
      {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!string.IsNullOrEmpty(local))
        {
          return Path.Combine(local, "TeklaMcpServer");
        }
        return null;
      }
    }

    public static string ProbeFile(string fileName)
    {
      // Creates the probes folder as a side effect on every call.
      Directory.CreateDirectory(Probes);
      return Path.Combine(Probes, fileName);
    }

    public static string ExpandUser(string path)
    {
      // Throws on a null path; ResolveAgainstHome guards against that, but HomeOverride reaches
      // here only with text that is not blank.
      var expanded = Environment.ExpandEnvironmentVariables(path.Trim());
      // Only a bare "~" or a "~/" or "~\" prefix is expanded; a form like "~name" is returned
      // unchanged.
      if (expanded == "~") return UserProfile();
      if (expanded.StartsWith("~/", StringComparison.Ordinal) || expanded.StartsWith("~\\", StringComparison.Ordinal))
        return Path.Combine(UserProfile(), expanded.Substring(2));
      return expanded;
    }

    /// <summary>A folder setting that names a relative path means a folder under Home.</summary>
    public static string ResolveAgainstHome(string path, string fallback)
    {
      if (string.IsNullOrWhiteSpace(path)) return fallback;
      try
      {
        var expanded = ExpandUser(path);
        // A relative setting is combined with Home, so calling this resolves Home first.
        return Path.IsPathRooted(expanded) ? Path.GetFullPath(expanded) : Path.GetFullPath(Path.Combine(Home, expanded));
      }
      catch (Exception e)
      {
        NotePathWarning("The path setting '" + path + "' is not a valid Windows path (" + e.Message + "); using " + fallback + " instead.");
        return fallback;
      }
    }

    private static readonly List<string> PathWarningList = new List<string>();

    /// <summary>The notes about path settings that could not be used.</summary>
    public static IReadOnlyList<string> PathWarnings
    {
      // Returns a copy taken under the lock, so callers never enumerate the live list.
      get { lock (PathWarningList) return PathWarningList.ToList(); }
    }

    // Each note is kept and written to the error stream once.
    private static void NotePathWarning(string text)
    {
      lock (PathWarningList)
      {
        // A repeated note is neither stored again nor written again.
        if (PathWarningList.Contains(text)) return;
        PathWarningList.Add(text);
      }
      try { Console.Error.WriteLine("WARNING: " + text); } catch (Exception) { }
    }

    private static string ResolveHome()
    {
      var home = HomeOverride() ?? DefaultHome;
      // Computed inside the Lazy factory, so it runs once per process together with the home
      // resolution.
      _oldHomeNote = ReadOldHomeNote(home);
      return home;
    }

    private static string HomeOverride()
    {
      var value = EnvVars.Get(HomeVariable);
      if (!string.IsNullOrWhiteSpace(value))
      {
        try
        {
          var expanded = ExpandUser(value);
          // A relative path is ignored without any warning, and the default folder applies.
          if (Path.IsPathRooted(expanded)) return Path.GetFullPath(expanded);
        }
        catch (Exception e)
        {
          NotePathWarning("OBDEDOR_HOME or TEKLA_MCP_HOME ('" + value + "') is not a valid Windows path (" + e.Message + "); using the default data folder instead.");
        }
      }
      return null;
    }

    public static string DefaultHome => Path.Combine(UserProfile(), HomeFolderName);
    public static string OldDefaultHome => Path.Combine(UserProfile(), OldHomeFolderName);

    /// <summary>The note about an old data folder, computed while the home folder is resolved; null when there is none.</summary>
    public static string OldHomeNote
    {
      // Reading Home forces ResolveHome, which fills _oldHomeNote, so the note is never read
      // before it is computed.
      get { _ = Home; return _oldHomeNote; }
    }
    private static string _oldHomeNote;

    /// <summary>Only for the default home, when the old default folder exists. Recorded in the process environment.</summary>
    private static string ReadOldHomeNote(string home)
    {
      try
      {
        // A HOME override, or any home other than the default one, means the old folder is not
        // noted.
        if (HomeOverride() != null || !string.Equals(home, DefaultHome, StringComparison.OrdinalIgnoreCase)
            || !Directory.Exists(OldDefaultHome))
        {
          return null;
        }
        var said = Environment.GetEnvironmentVariable(OldHomeFoundVariable);
        // When the new default folder already exists, the note is only repeated if an earlier
        // process in this environment set the variable.
        if (Directory.Exists(DefaultHome) && string.IsNullOrEmpty(said)) return null;
        // Setting the variable in the process environment lets child processes started from here
        // give the note as well.
        Environment.SetEnvironmentVariable(OldHomeFoundVariable, OldDefaultHome);
        return "Found the old data folder " + OldDefaultHome + "; rename it to " + DefaultHome + " to keep your history, licence and settings (close every MibeTia server and monitor first); nothing is read from the old folder.";
      }
      catch (Exception)
      {
        return null;
      }
    }

    public const string OldHomeFoundVariable = "TEKLA_MCP_OLD_HOME_FOUND";

    private static string UserProfile()
    {
      var profile = EnvVars.Get("USERPROFILE");
      if (string.IsNullOrWhiteSpace(profile)) profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
      // With no profile at all the temp folder stands in, so DefaultHome is never built from an
      // empty path.
      return string.IsNullOrWhiteSpace(profile) ? System.IO.Path.GetTempPath() : profile;
    }
  }
}
