// Stand-in for the CAD host's Open API, written from the callers in src, not the host's own code: the
// folders the host looks its saved settings up in (selection filters, NC settings, report templates),
// in its search order: the model folder and its attributes folder, then the folders of the advanced
// options named (project, firm, system ...). The first file found by a name wins.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tekla.Structures.Model
{
    internal static class SettingFolders
    {
        internal static IEnumerable<string> Of(params string[] options)
        {
            string model = ModelStore.Folder;
            if (model != null)
            {
                yield return model;
                yield return Path.Combine(model, "attributes");
            }
            foreach (string option in options)
                if (TeklaStructuresSettings.GetAdvancedOptionPaths(option, out List<string> paths))
                    foreach (string path in paths) yield return path;
        }

        /// <summary>The first file of that name in the folders of the options, or null.</summary>
        internal static string Find(string fileName, params string[] options) =>
            Of(options).Select(folder => Path.Combine(folder, fileName)).FirstOrDefault(File.Exists);
    }
}
