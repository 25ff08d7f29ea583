/*
 * Holds the data for one logged activity as a mutable class that System.Text.Json can serialize,
 * with small immutable records for its elicited and sampled sub-entries. FullMessage and
 * DisplayTool carry JsonIgnore, so they stay in memory and are left out of the JSON. AddElicited
 * and AddSampled lock on the record itself and create their list on first use, so concurrent
 * appends go into one shared list. Assigning the list properties directly takes no lock.
 */
namespace TeklaMcpServer.Services
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;

    public sealed class ActivityRecord
    {
        public int V { get; set; } = 1;

        public string Id { get; set; } = string.Empty;

        public int Pid { get; set; }

        public string Client { get; set; }

        public DateTimeOffset Started { get; set; }

        public long Ms { get; set; }

        public string Tool { get; set; } = string.Empty;

        public string Target { get; set; }

        public string PlanStep { get; set; }

        public bool? DryRun { get; set; }

        public bool? Commit { get; set; }

        /// <summary>
        /// Outcome starts as "ok", so a record that is never marked otherwise is written with that
        /// value.
        /// </summary>
        public string Outcome { get; set; } = "ok";

        public string Message { get; set; }

        /// <summary>
        /// Problems, Args and the other reference or nullable members stay null unless set.
        /// </summary>
        public List<string> Problems { get; set; }

        public JsonElement? Args { get; set; }

        public string ArgsText { get; set; }

        [JsonIgnore]
        public string FullMessage { get; set; }

        public int ResultChars { get; set; }

        public string Model { get; set; }

        public int? TeklaPid { get; set; }

        public int? Images { get; set; }

        public long? ImageBytes { get; set; }

        public List<ElicitedEntry> Elicited { get; set; }

        public List<SampledEntry> Sampled { get; set; }

        /// <summary>Thread-safe append of one elicited entry.</summary>
        public void AddElicited(ElicitedEntry entry)
        {
            // Both Add methods lock the same monitor (this), so creating the list and adding to it
            // cannot interleave between two threads. Readers of the lists do not take this lock.
            lock (this)
            {
                (Elicited ?? (Elicited = new List<ElicitedEntry>())).Add(entry);
            }
        }

        /// <summary>Thread-safe append of one sampled entry.</summary>
        public void AddSampled(SampledEntry entry)
        {
            lock (this)
            {
                (Sampled ?? (Sampled = new List<SampledEntry>())).Add(entry);
            }
        }

        public bool? Replayed { get; set; }

        /// <summary>Display tool for list rows: "tool > target".</summary>
        [JsonIgnore]
        public string DisplayTool => string.IsNullOrEmpty(Target) ? Tool : Tool + " > " + Target;
    }

    /// <summary>
    /// As positional records, these entries compare by value and cannot be changed after
    /// construction.
    /// </summary>
    public sealed record ElicitedEntry(string Question, string Kind, string Outcome, string Answer, long Ms);

    public sealed record SampledEntry(
        int RequestChars, int Images, int AnswerChars, string Outcome, long Ms, string Model);
}
