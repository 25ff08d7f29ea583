/*
 * Scans each model folder under the projects root for a "history" subfolder and summarizes its
 * .json files by count and newest write time, newest model first. Load hands a model's history
 * folder to PlanHistory.LoadAll and keeps only the entry half of each returned pair. Fingerprint
 * and Models walk the same folders, so a viewer can compare fingerprints between polls and call
 * Models or Load only when the string differs. The static text helpers render one entry as display
 * columns chosen by its Kind, with any kind other than "call" or "undo" shown as a plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Runs is the number of .json files in the history folder, not a count of parsed entries, and
    /// LastUtc is the newest write time among those files.
    /// </summary>
    internal sealed record ChangeHistoryModel(string Name, string Folder, int Runs, DateTime LastUtc);

    /// Lists the model folders directly under the configured projects root that have a history
    /// folder with entries, and reloads a folder's entries through the journal that writes the
    /// history, so the viewer sees every appended entry and nothing stale.
    internal sealed class ChangeHistoryCatalog
    {
        private readonly ProjectCatalog _projects;

        public ChangeHistoryCatalog(string configFile)
        {
            _projects = new ProjectCatalog(configFile);
        }

        public string ProjectsRoot { get { return _projects.ProjectsRoot; } }

        public List<ChangeHistoryModel> Models()
        {
            var models = new List<ChangeHistoryModel>();
            string root = ProjectsRoot;
            if (!Directory.Exists(root))
                return models;

            foreach (string directory in Directory.GetDirectories(root))
            {
                string history = Path.Combine(directory, "history");
                if (!Directory.Exists(history))
                    continue;

                FileInfo[] files = new DirectoryInfo(history).GetFiles("*.json");
                if (files.Length == 0)
                    continue;   // no journal files, no entry

                // LastUtc drives the ordering below, with ties broken by label ignoring case.
                models.Add(new ChangeHistoryModel(
                    ModelFolderKey.Label(directory),
                    history,
                    files.Length,
                    files.Max(f => f.LastWriteTimeUtc)));
            }

            return models
                .OrderByDescending(m => m.LastUtc)
                .ThenBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static List<PlanHistoryEntry> Load(ChangeHistoryModel model, List<string> problems)
        {
            // The caller's problems list is passed straight through to LoadAll.
            return PlanHistory.LoadAll(model.Folder, problems).Select(e => e.Item2).ToList();
        }

        /// A cheap probe of the journal files, so a polling viewer does not reload every model's
        /// journal files each second when nothing happened.
        public string Fingerprint()
        {
            var s = new StringBuilder();
            try
            {
                string root = ProjectsRoot;
                if (Directory.Exists(root))
                    foreach (string directory in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
                    {
                        string history = Path.Combine(directory, "history");
                        if (!Directory.Exists(history))
                            continue;
                        foreach (FileInfo file in new DirectoryInfo(history).GetFiles("*.json").OrderBy(f => f.Name, StringComparer.Ordinal))
                            s.Append(file.FullName).Append(':').Append(file.LastWriteTimeUtc.Ticks).Append(':').Append(file.Length).Append('\n');
                    }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // IO and access errors still produce a string carrying the error message, so the
                // probe does not throw for them, and a change in the message also counts as a
                // change.
                s.Append("unreadable:").Append(ex.Message);
            }
            return s.ToString();
        }

        public static string KindText(PlanHistoryEntry entry)
        {
            switch (entry.Kind)
            {
                case "call": return "call";
                case "undo": return "undo";
                default: return "plan";
            }
        }

        public static string SummaryText(PlanHistoryEntry entry)
        {
            return entry.Kind == "undo" ? entry.Summary ?? string.Empty : PlanHistory.RunSummary(entry);
        }

        public static string WhatText(PlanHistoryEntry entry)
        {
            switch (entry.Kind)
            {
                // Falls back from the entry's own Tool to the first step's tool, then to the fixed
                // "(call)".
                case "call": return entry.Tool ?? entry.Steps.FirstOrDefault()?.Tool ?? "(call)";
                case "undo": return "undo of " + entry.Undoes;
                default:
                    // Distinct tools keep their first-seen order; steps using A, B, A, C, D, E
                    // give "A, B, C, D, ..." because five distinct tools exceed four.
                    string tools = string.Join(", ", entry.Steps.Select(s => s.Tool).Distinct(StringComparer.Ordinal).Take(4))
                        + (entry.Steps.Select(s => s.Tool).Distinct(StringComparer.Ordinal).Count() > 4 ? ", ..." : string.Empty);
                    return "plan: " + tools;
            }
        }

        public static string UndoneText(PlanHistoryEntry entry)
        {
            // For an undo entry this column reports how many objects it re-created and stays blank
            // when there were none.
            if (entry.Kind == "undo")
                return entry.Recreated != null && entry.Recreated.Count > 0
                    ? entry.Recreated.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + " re-created"
                    : string.Empty;

            PlanHistoryUndone undone = entry.Undone;
            if (undone == null)
                return "no";

            // Shown in local time to the minute, and the Complete flag decides between "undone"
            // and "partly undone".
            return (undone.Complete ? "undone" : "partly undone") + " " + undone.Time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
