using System;
using System.Collections.Generic;
using System.IO;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.SavedTools
{
    /// <summary>
    /// The example tools shipped beside the server, kept as saved-tool files that a person may
    /// copy into one of their own locations.
    /// </summary>
    public static class SavedToolExamples
    {
        /// <summary>Where the shipped examples are kept, under the install folder.</summary>
        public static string Folder
        {
            // The examples sit under the install folder, not the user profile, and have their own
            // "example" scope.
            get { return Path.Combine(ServerPaths.InstallFolder, "saved-tools", "examples"); }
        }

        public static SavedToolLocation Location
        {
            get { return new SavedToolLocation("example", null, Folder); }
        }

        public static List<SavedToolEntry> List()
        {
            return SavedToolStore.List(Location);
        }

        /// <summary>Copies an example into <paramref name="target"/> under its own name.</summary>
        public static SavedToolEntry Install(string name, SavedToolLocation target, bool replace)
        {
            var entry = SavedToolStore.Find(new[] { Location }, name)
                        ?? throw new ArgumentException("There is no example tool named '" + name + "' in " + Folder + ".");
            if (entry.Definition == null)
                throw new InvalidOperationException("The example " + entry.Path + " could not be read: " + entry.LoadError);
            // This is the listed definition object itself, not a clone. Setting CreatedBy changes
            // that instance before it is saved into the target.
            var copy = entry.Definition;
            copy.CreatedBy = "example";
            // The replace flag is passed to SavedToolStore.Save, which decides what happens when a
            // tool with the same name already exists in the target.
            return SavedToolStore.Save(target, copy, replace);
        }
    }
}
