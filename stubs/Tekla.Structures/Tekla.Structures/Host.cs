// Stand-in for the CAD host's Open API (Tekla.Structures): written from the callers in src, not the
// host's own code. The host's settings, edition and version, and the enums shared by its assemblies.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tekla.Structures
{
    /// <summary>The kinds of object in the model database, as filters compare them.</summary>
    public enum TeklaStructuresDatabaseTypeEnum
    {
        UNKNOWN = 0,
        PART = 1,
        ASSEMBLY = 2,
        CONNECTION = 3,
        COMPONENT = 4,
        BOLT = 5,
        WELD = 6,
        REBAR = 7,
        BENT_PLATE = 8,
    }

    /// <summary>The value type of a user-defined property.</summary>
    public enum PropertyTypeEnum
    {
        PROPERTY_INTEGER = 0,
        PROPERTY_DOUBLE = 1,
        PROPERTY_STRING = 2,
    }

    /// <summary>
    /// The host's advanced options. The stand-in host reads each option from the environment
    /// variable of the same name; a list of paths is separated by ';'.
    /// </summary>
    public static class TeklaStructuresSettings
    {
        public static bool GetAdvancedOption(string name, ref string value)
        {
            string found = Environment.GetEnvironmentVariable(name);
            if (found == null) return false;
            value = found;
            return true;
        }

        public static bool GetAdvancedOptionPaths(string name, out List<string> paths, string defaultValue = null)
        {
            string found = Environment.GetEnvironmentVariable(name) ?? defaultValue;
            paths = (found ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .ToList();
            return found != null;
        }
    }

    /// <summary>The program version of the running host.</summary>
    public static class TeklaStructuresInfo
    {
        public static string GetCurrentProgramVersion() =>
            typeof(TeklaStructuresInfo).Assembly.GetName().Version.ToString();
    }

    /// <summary>The editions (configurations) the host runs under.</summary>
    public enum ProgramConfigurationEnum
    {
        CONFIGURATION_VIEWER = 0,
        CONFIGURATION_FULL = 1,
    }

    /// <summary>The host's licensed modules; the stand-in host runs as the full edition.</summary>
    public static class ModuleManager
    {
        public static ProgramConfigurationEnum Configuration => ProgramConfigurationEnum.CONFIGURATION_FULL;
    }
}
