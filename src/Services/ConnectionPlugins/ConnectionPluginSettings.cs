using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
	/// <summary>
	/// Where the connection-plugin library lives, where to install it, and how strict to be about a write. The settings are
	/// resolved once, from environment variables with the <c>connectionPlugins</c> config as a fallback.
	///
	/// The install and bitmap folders have one more fallback: the Tekla installation found from its bin folder. The install
	/// folder is then <c>{root}\environments\common\extensions\BelveVio</c> and the bitmaps go to <c>{root}\Bitmaps</c>.
	/// A folder set in config or in an environment variable always comes before the detected one.
	/// </summary>
	public sealed record ConnectionPluginSettings(
		bool Enabled,
		string LibraryFolder,
		string UserFolder,
		string InstallFolder,
		string BitmapsFolder,
		string NamePrefix,
		string DefaultScope,
		bool RequireApproval,
		string TeklaRoot,
		string ConfigFilePath)
	{
		public const string EnabledVariable = "TEKLA_MCP_CONNECTION_PLUGINS_ENABLED";
		public const string LibraryVariable = "TEKLA_MCP_CONNECTION_PLUGINS_LIBRARY";
		public const string InstallVariable = "TEKLA_MCP_CONNECTION_PLUGINS_INSTALL";
		public const string BitmapsVariable = "TEKLA_MCP_CONNECTION_PLUGINS_BITMAPS";
		public const string RequireApprovalVariable = "TEKLA_MCP_CONNECTION_PLUGINS_REQUIRE_APPROVAL";

		/// <summary>The default scope.</summary>
		public const string OfficeScope = "office";
		public const string UserScope = "user";
		public const string ProjectScope = "project";
		public const string CompanyScope = "company";

		/// <summary>The values the default scope may take.</summary>
		public static readonly System.Collections.Generic.IReadOnlyList<string> Scopes = new[] { OfficeScope, UserScope, ProjectScope };

		public static ConnectionPluginSettings Resolve(TeklaMcpServer.Config.TeklaMcpServerConfig.ConnectionPluginsConfig config, string? teklaBinPath, string configFilePath, System.Func<string, string?> environment)
		{
			// All environment lookups go through this delegate, so a caller can supply its own
			// values.
			var get = environment;

			// An empty library option falls back to the office default from the sharing settings.
			var library = TeklaMcpServer.Config.ServerPaths.ResolveAgainstHome((NonBlank(get(LibraryVariable)) ?? config.LibraryFolder) ?? string.Empty, TeklaMcpServer.Services.Sharing.SharingSettings.Current.OfficeDefault("connection-plugins", System.IO.Path.Combine(TeklaMcpServer.Config.ServerPaths.Home, "connection-plugins")));
			// The user folder is resolved against the server's home, with a folder there as its default.
			var user = TeklaMcpServer.Config.ServerPaths.ResolveAgainstHome(config.UserFolder ?? string.Empty, System.IO.Path.Combine(TeklaMcpServer.Config.ServerPaths.Home, "connection-plugins-user"));

			// The Tekla root is the parent of its bin folder.
			string? detected = null;
			// A bad bin path, such as one with illegal characters, leaves no detected installation
			// instead of failing the whole resolve.
			try
			{
				if (!string.IsNullOrWhiteSpace(teklaBinPath) && System.IO.Directory.Exists(teklaBinPath))
				{
					// GetDirectoryName on a path ending in a separator returns that same folder,
					// so the separator is trimmed first to reach the parent. For example
					// C:\Tekla\bin\ gives C:\Tekla.
					detected = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(teklaBinPath).TrimEnd('\\', '/'));
				}
			}
			catch (System.Exception) { detected = null; }

			// The detected folder is passed only when the installation was found, so Folder can
			// report "none" when no source gives a folder.
			var (install, installSource) = Folder(get(InstallVariable), InstallVariable, config.InstallFolder, configFilePath, detected == null ? null : System.IO.Path.Combine(detected, "environments", "common", "extensions", "BelveVio"), detected);
			// The bitmap source is not kept. Only the install source is stored on the settings.
			var (bitmaps, _) = Folder(get(BitmapsVariable), BitmapsVariable, config.BitmapsFolder, configFilePath, detected == null ? null : System.IO.Path.Combine(detected, "Bitmaps"), detected);

			return new ConnectionPluginSettings(
				Enabled: ParseBool(get(EnabledVariable)) ?? config.Enabled,
				LibraryFolder: library,
				UserFolder: user,
				InstallFolder: install,
				BitmapsFolder: bitmaps,
				NamePrefix: config.NamePrefix ?? string.Empty,
				DefaultScope: Scopes.Contains((config.DefaultScope ?? OfficeScope).Trim().ToLowerInvariant()) ? (config.DefaultScope ?? OfficeScope).Trim().ToLowerInvariant() : OfficeScope,
				RequireApproval: ParseBool(get(RequireApprovalVariable)) ?? config.RequireApproval,
				TeklaRoot: detected,
				ConfigFilePath: configFilePath)
			{
				// InstallSource is set through the initializer because it is not a positional
				// parameter.
				InstallSource = installSource
			};
		}

		/// <summary>Where a folder was decided, and the detected one as its fallback: environment, then config, then the detected install.</summary>
		private static (string? Folder, string Source) Folder(string? variable, string variableName, string? configured, string configFilePath, string? detected, string? root)
		{
			var fromEnvironment = NonBlank(variable);
			// Folders from the environment and from config are expanded to full paths. The
			// detected folder is already built from a full path.
			if (fromEnvironment != null) return (Expand(fromEnvironment), variableName);
			var fromConfig = NonBlank(configured);
			if (fromConfig != null) return (Expand(fromConfig), $"connectionPlugins in {configFilePath}");
			if (detected != null) return (detected, $"the detected Tekla at {root}");
			return (null, "none (no Tekla found)");
		}

		public string InstallSource { get; init; } = string.Empty;

		/// <summary>What to tell the operator when no Tekla installation was found.</summary>
		public string NoTeklaNote => $"No Tekla Structures installation was found (teklaBinPath is not set and none was detected), so the install and bitmap folders are not known: set connectionPlugins.installFolder and bitmapsFolder in {ConfigFilePath} (or {InstallVariable} and {BitmapsVariable}).";

		private static string Expand(string value)
		{
			var expanded = System.Environment.ExpandEnvironmentVariables(value.Trim());
			// A leading ~ means the user profile, and the separators after it are dropped so
			// Combine does not treat the rest as rooted. For example ~/plugins gives
			// {profile}\plugins.
			if (expanded.StartsWith("~", System.StringComparison.Ordinal)) expanded = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), expanded.Substring(1).TrimStart('\\', '/'));
			// A relative path is resolved against the process's current directory.
			return System.IO.Path.GetFullPath(expanded);
		}

		private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

		/// <summary>
		/// Any other word, an empty value or null gives null, so the config value applies.
		/// </summary>
		private static bool? ParseBool(string? value) => value?.Trim().ToLowerInvariant() switch
		{
			"1" or "true" or "yes" or "on" => true,
			"0" or "false" or "no" or "off" => false,
			_ => null,
		};
	}
}
