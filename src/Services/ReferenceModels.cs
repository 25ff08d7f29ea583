using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Model;
using Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services {
    /// <summary>
    /// Argument checks for the reference model tool, on their own so they run without Tekla.
    /// </summary>
    public static class ReferenceModelValidation {
        /// <summary>Objects listed per reference model when maxObjects is not given.</summary>
        public const int DefaultObjects = 50;
        /// <summary>Hard ceiling on maxObjects, so one call cannot read without limit.</summary>
        public const int MaxObjects = 500;

        /// <summary>
        /// Checks the argument combinations and returns the object limit to use.
        /// Throws ArgumentException when they do not make sense.
        /// </summary>
        public static int Check(bool project, bool referenceModels, string referenceModel, bool objects, int? maxObjects) {
            // Naming a reference model counts as a listing request, so project=true rejects it the
            // same way as referenceModels=true.
            bool list = referenceModels || !string.IsNullOrWhiteSpace(referenceModel);
            if (project && (list || objects || maxObjects.HasValue))
                throw new ArgumentException("project=true returns the project properties; it cannot be combined with referenceModels, referenceModel, objects or maxObjects.");
            // Only a given but blank name is rejected; null means no narrowing and passes.
            if (referenceModel != null && string.IsNullOrWhiteSpace(referenceModel))
                throw new ArgumentException("referenceModel is blank: give a GUID, a Tekla id or a file name, or omit it.");
            if (objects && string.IsNullOrWhiteSpace(referenceModel))
                throw new ArgumentException("objects=true needs referenceModel (a GUID, a Tekla id or a file name from referenceModels=true): objects are listed for one reference model at a time.");
            // The order of checks matters: maxObjects without objects is reported before its
            // range, so maxObjects=0 with objects=false gets this message.
            if (maxObjects.HasValue && !objects)
                throw new ArgumentException("maxObjects only applies with objects=true.");
            if (maxObjects.HasValue && (maxObjects.Value < 1 || maxObjects.Value > MaxObjects))
                throw new ArgumentException("maxObjects must be 1-" + MaxObjects.ToString(CultureInfo.InvariantCulture) + ".");
            // Returns 50 when maxObjects is omitted; any given value is already within 1-500 here.
            return maxObjects ?? DefaultObjects;
        }

        /// <summary>True when text identifies this reference model: its GUID, its Tekla id, its file name or its title.</summary>
        public static bool Matches(string text, string guid, int id, string file, string title) {
            string t = text.Trim();
            if (string.Equals(t, guid, StringComparison.OrdinalIgnoreCase)) return true;
            int number;
            // A numeric text also matches by Tekla id, so "12" matches id 12 even when another
            // model's file name is "12".
            if (int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out number) && number == id) return true;
            // Both the full path and the bare file name match, so "a.ifc" matches
            // "C:\models\a.ifc".
            if (!string.IsNullOrEmpty(file) && (string.Equals(t, file, StringComparison.OrdinalIgnoreCase) || string.Equals(t, Path.GetFileName(file), StringComparison.OrdinalIgnoreCase))) return true;
            return !string.IsNullOrEmpty(title) && string.Equals(t, title, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// How long counting may take inside one tool call.
    /// </summary>
    public static class ReferenceReadLimits {
        /// <summary>Seconds one call may spend counting objects, across all reference models.</summary>
        public const double CallSeconds = 20;
        /// <summary>Tekla objects counted per reference model before counting stops.</summary>
        public const int CountCap = 10000;

        /// <summary>Why a listed or counted set may be cut short, or null when it is complete.</summary>
        public static string CountNote(int listed, int counted, bool complete, bool objects) {
            CultureInfo i = CultureInfo.InvariantCulture;
            // With objects listed, the "showing" note wins over the "stopped" note, so a cut-short
            // list gets one note only.
            if (objects && counted > listed) return "Showing " + listed.ToString(i) + " of " + (complete ? string.Empty : "at least ") + counted.ToString(i) + " top-level objects.";
            // Counting stops with total equal to CountCap, so counted >= CountCap means the cap
            // ended it and anything lower means the time limit did.
            if (!complete) return "At least " + counted.ToString(i) + " top-level objects (the count stopped at the " + (counted >= CountCap ? "cap of " + CountCap.ToString(i) + ")." : "time limit of " + CallSeconds.ToString(i) + " s for the call).");
            return null;
        }
    }

    internal static class ReferenceModelOperations {
        /// <summary>
        /// Reads the model's reference model objects. <paramref name="which"/> narrows the answer to one
        /// of them by GUID, Tekla id, file name or title; <paramref name="objects"/> adds the top-level
        /// objects inside each, up to <paramref name="maxObjects"/>.
        /// </summary>
        public static ReferenceModelsResultDto Read(Model model, string which, bool objects, int maxObjects) {
            // The stopwatch starts once per call and is passed to every Describe, so CallSeconds
            // is shared across all reference models rather than given to each.
            return GlobalPlane.Run(model, () => ReadGlobal(model, which, objects, maxObjects, Stopwatch.StartNew()));
        }

        private static ReferenceModelsResultDto ReadGlobal(Model model, string which, bool objects, int maxObjects, Stopwatch watch) {
            List<string> notes = new List<string>();
            List<ReferenceModel> all = new List<ReferenceModel>();
            // All reference models are collected first so the no-match message can list every one
            // of them.
            ModelObjectEnumerator enumerator = model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.REFERENCE_MODEL);
            while (enumerator.MoveNext()) {
                ReferenceModel r = enumerator.Current as ReferenceModel;
                if (r != null) all.Add(r);
            }
            List<ReferenceModelDto> result = new List<ReferenceModelDto>();
            int matched = 0;
            foreach (ReferenceModel r in all) {
                string guid = r.Identifier.GUID.ToString();
                if (!string.IsNullOrWhiteSpace(which) && !ReferenceModelValidation.Matches(which, guid, r.Identifier.ID, r.Filename, r.Title)) continue;
                matched++;
                result.Add(Describe(r, guid, objects, maxObjects, watch));
            }
            // A name that matches nothing throws rather than returning an empty list, and the
            // message names every reference model with its file.
            if (!string.IsNullOrWhiteSpace(which) && matched == 0)
                throw new ArgumentException("No reference model matches '" + which + "'. The model has " + all.Count.ToString(CultureInfo.InvariantCulture) + ": " + string.Join("; ", all.Select(r => (r.Title ?? "(no title)") + " [" + r.Filename + "]")) + ".");
            // When the model has none, a given name has already thrown above, so this note appears
            // only for an unnarrowed read.
            if (all.Count == 0) notes.Add("The model has no reference models.");
            // A count stops at these limits, so report who did not get a full one.
            if (result.Any(r => !r.ObjectCountComplete)) notes.Add("Counts marked incomplete stopped at the call's limit of " + ReferenceReadLimits.CallSeconds.ToString(CultureInfo.InvariantCulture) + " s or " + ReferenceReadLimits.CountCap.ToString(CultureInfo.InvariantCulture) + " objects per reference model: they are lower bounds.");
            notes.Add("Read only. Converting IFC reference objects into Tekla objects is not built here.");
            return new ReferenceModelsResultDto(result.Count, result, notes);
        }

        private static ReferenceModelDto Describe(ReferenceModel r, string guid, bool objects, int maxObjects, Stopwatch watch) {
            string note = null;
            List<ReferenceRevisionDto> revisions = new List<ReferenceRevisionDto>();
            int? current = null;
            try {
                // A null revision list is read as no revisions.
                foreach (ReferenceModel.Revision rev in r.GetRevisions() ?? new List<ReferenceModel.Revision>()) {
                    revisions.Add(new ReferenceRevisionDto(rev.Id, rev.Time.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), rev.FileName, rev.IsCurrentRevision));
                    if (rev.IsCurrentRevision) current = rev.Id;
                }
            } catch (Exception ex) {
                // The note ends with a space so later notes can be appended; it is trimmed when
                // the result is built.
                note = "Revisions could not be read (" + ex.Message + "). ";
            }
            // Left null when the active file path is empty or cannot be read.
            bool? referenced = null;
            try {
                string active = r.ActiveFilePath;
                // An empty path gives null rather than false, so "unknown" stays apart from "file
                // missing".
                referenced = string.IsNullOrEmpty(active) ? (bool?)null : File.Exists(active);
            } catch (Exception) { }
            // One walk counts and lists; the limits stop the walk within one call.
            int? counted = null;
            bool complete = false;
            List<ReferenceObjectDto> listed = null;
            try {
                int total = 0;
                listed = objects ? new List<ReferenceObjectDto>() : null;
                // Once the call's time is used up, later reference models get counted = 0 and
                // complete = false without starting a walk.
                if (watch.Elapsed.TotalSeconds <= ReferenceReadLimits.CallSeconds) {
                    ModelObjectEnumerator enumerator = r.GetChildren();
                    complete = true;
                    while (enumerator.MoveNext()) {
                        // Checked before the current object is counted, so the cap stops with
                        // exactly CountCap objects counted.
                        if (watch.Elapsed.TotalSeconds > ReferenceReadLimits.CallSeconds || total >= ReferenceReadLimits.CountCap) { complete = false; break; }
                        // Listing stops at maxObjects but counting goes on, so the count can
                        // exceed the list.
                        if (objects && listed.Count < maxObjects) {
                            ModelObject o = enumerator.Current;
                            // Null children are counted but not listed.
                            if (o != null) listed.Add(ReadObject(o));
                        }
                        total++;
                    }
                }
                counted = total;
                string why = ReferenceReadLimits.CountNote(listed?.Count ?? 0, total, complete, objects);
                // note may still be null here; string concatenation treats null as empty.
                if (why != null) note += why + " ";
            } catch (Exception ex) {
                // counted stays null on failure, so an unread count is told apart from a count of
                // zero.
                note += "Objects could not be read (" + ex.Message + "). ";
            }
            Point p = r.Position;
            return new ReferenceModelDto(r.Identifier?.ID ?? 0, guid, r.Title, r.Filename, SafeString(() => r.ActiveFilePath), referenced, r.Scale, r.Rotation,
                p == null ? null : new { x = p.X, y = p.Y, z = p.Z }, r.Visibility == ReferenceModel.VisibilityEnum.SHOW, revisions, current,
                counted, complete, listed, string.IsNullOrWhiteSpace(note) ? null : note.Trim());
        }

        /// <summary>One top-level object inside a reference model.</summary>
        private static ReferenceObjectDto ReadObject(ModelObject o) {
            string name = Report(o, "NAME");
            string profile = Report(o, "PROFILE");
            string material = Report(o, "MATERIAL");
            // The first non-empty property of the three is used as the entity type.
            string ifc = Report(o, "IFC_ENTITY_TYPE") ?? Report(o, "IFC_ENTITY") ?? Report(o, "TYPE");
            return new ReferenceObjectDto(o.Identifier.ID, o.Identifier.GUID.ToString(), name, ifc, profile, material,
                profile == null ? null : TeklaCatalog.CheckProfile(profile).Status, material == null ? null : TeklaCatalog.CheckMaterial(material).Status);
        }

        private static string Report(ModelObject o, string name) {
            try {
                string value = string.Empty;
                // A property that is missing or whitespace gives null, so the catalog checks below
                // are skipped for it.
                return o.GetReportProperty(name, ref value) && !string.IsNullOrWhiteSpace(value) ? value : null;
            } catch (Exception) { return null; }
        }

        private static string SafeString(Func<string> read) { try { return read(); } catch (Exception) { return null; } }
    }
}
