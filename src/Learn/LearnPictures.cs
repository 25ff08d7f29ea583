using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Learn
{
    // Pictures of the learned joints
    //
    // Design profiles carry prose (what each joint type means); a picture is what a reader needs in
    // order to see what Tekla actually modelled. For a steelwork design that is one example of the
    // most common joint groups and joint recipes that the model really contains, the members and
    // parts cut to a box around the joint, drawn isometrically and along each member, together with
    // an overview of the analysed scope.
    public static class LearnPictures
    {
        public const int DefaultMax = 12;
        public const int HardMax = 30;
        // The overview shows at most this many members (the heaviest columns and beams plus a thinning
        // of the braces).
        public const int OverviewMembers = 500;
        // At most this many parts in one joint picture.
        public const int MaxJointParts = 40;
        public const string OverviewFile = "overview.png";
        // Steel-group pictures, kept separate from the per-recipe ones because their captions name
        // profiles rather than a joint type.
        public const int MaxGroupPictures = 3;
        public static string PicturesFolder(string profileFile)
        {
            return Path.ChangeExtension(profileFile, ".pictures");
        }

        // The file name of joint recipe example #rank (1-based), lower-cased.
        public static string RecipeFile(int rank, string jointType)
        {
            StringBuilder safe = new StringBuilder();
            string jt = (jointType ?? string.Empty).ToLowerInvariant();
            for (int i = 0; i < jt.Length; i++)
            {
                char c = jt[i];
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9'))
                {
                    safe.Append(c);
                }
                else if (safe.Length > 0 && safe[safe.Length - 1] != '-')
                {
                    safe.Append('-');
                }
            }
            string slug = safe.ToString().Trim('-');
            // a long joint type name is cut so the file name stays short
            if (slug.Length > MaxJointParts)
            {
                slug = slug.Substring(0, MaxJointParts).Trim('-');
            }
            // The rank is padded to two digits, e.g. rank 3 of "Shear tab" gives
            // "recipe-03-shear-tab.png". A null or all-symbol type gives "recipe-03.png".
            return "recipe-" + rank.ToString("00", CultureInfo.InvariantCulture)
                + (slug.Length == 0 ? string.Empty : "-" + slug) + ".png";
        }

        // A picture the server is willing to serve: a plain .png name inside the pictures folder.
        public static bool IsPictureFile(string name)
        {
            // Comparing with Path.GetFileName rejects any name that carries a directory part, so a
            // caption's file name cannot reach outside the folder.
            return !string.IsNullOrEmpty(name)
                && name == Path.GetFileName(name)
                && name.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                // overview, recipe-NN and group-NN files only: other files that share the folder
                // are never served by name.
                && (name.Equals(OverviewFile, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("recipe-", StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith("group-", StringComparison.OrdinalIgnoreCase));
        }

        public static string GroupFile(int rank, string name)
        {
            // same safe-name convention as recipe-NN
            string recipe = RecipeFile(rank, name);
            // This swaps the prefix, so group rank 2 named "BE02" becomes "group-02-be02.png".
            return "group-" + recipe.Substring("recipe-".Length);
        }

        // Decide what to draw from the profile that was just saved. Kept deliberately small: an
        // overview and one example of up to MaxGroupPictures of the most common steel groups and of
        // the most common joint recipes, up to max pictures in all.
        public static List<PicturePlan> Plan(DesignProfile profile, LearnInput input, int max)
        {
            List<PicturePlan> plan = new List<PicturePlan>();
            if (max < 1)
            {
                return plan;
            }

            // one view of every member the learning saw; steel roles follow the same
            // classification learning used (PartRoles), so the overview shows exactly what was learned
            List<(int Id, string Role, double Weight)> members = input.Parts
                .Where(p => p.Start != null && p.Start.Length == 3 && p.End != null && p.End.Length == 3)
                .Select(p => (p.Id, PartRoles.RoleOf(p), p.Weight ?? p.Length ?? 0.0)).ToList();
            // the overview balances the scope: the heaviest columns and beams and a thinning of the
            // braces, which alone can run to thousands in a big braced design.
            List<int> mainMembers = members.Where(m => m.Role == "column" || m.Role == "beam")
                .OrderByDescending(m => m.Weight).Select(m => m.Id).ToList();
            List<int> braceMembers = members.Where(m => m.Role == "brace").Select(m => m.Id).ToList();
            int total = mainMembers.Count + braceMembers.Count;
            if (total > 0)
            {
                List<int> drawn = mainMembers.Take(OverviewMembers).ToList();
                int budget = OverviewMembers - drawn.Count;
                // Ceiling division, so the thinned braces never exceed the budget left by the
                // columns and beams. For example, 120 main members leave a budget of 380, and
                // 1,000 braces give step (1000 + 379) / 380 = 3, so every 3rd brace is drawn, 334
                // of them. If there are no braces the step is 0, and so is a budget of 0 or less.
                int step = budget <= 0 ? 0 : (braceMembers.Count + budget - 1) / budget;
                if (step > 0)
                {
                    // The index is the brace's position in the unsorted list, so the kept braces
                    // are spread through it rather than taken from the front.
                    drawn.AddRange(braceMembers.Where((_, i) => i % step == 0));
                }
                List<string> ids = drawn.Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
                // The counts compare equal only when nothing was cut: every column and beam fits,
                // and the step is 1 or there are no braces.
                string overviewCaption = "Overview of the learned scope: " + (ids.Count == total
                    ? "all " + total.ToString("N0", CultureInfo.InvariantCulture) + " column, beam and brace member(s)"
                    : ids.Count + " of "
                        + total.ToString("N0", CultureInfo.InvariantCulture) + " members ("
                        + (mainMembers.Count <= OverviewMembers
                            ? "every column and beam"
                            : "the heaviest " + OverviewMembers + " of "
                                + mainMembers.Count.ToString("N0", CultureInfo.InvariantCulture)
                                + " columns and beams")
                        + (step > 1 ? ", every " + Ordinal(step) + " brace" : step == 1 ? ", every brace" : ", no braces")
                        + ")") + ", 3D view, no connections.";
                plan.Add(new PicturePlan("overview", OverviewFile, "Overview",
                    overviewCaption, null, null, ids, string.Empty, Array.Empty<int>(), null, null));
            }

            int groupShown = 0;
            // Inferred groups are never drawn. Groups share the max with the overview and with the
            // recipes, and they are planned before the recipes, so they take precedence when max
            // is small.
            foreach (var g in (profile.JointRecipes?.Groups ?? new List<JointGroup>())
                .Where(g => !g.Inferred && g.Examples.Count > 0 && g.Count > 0)
                .OrderByDescending(g => g.Count).Take(MaxGroupPictures))
            {
                if (plan.Count >= max)
                {
                    break;
                }
                // The rank is counted only for groups actually planned, so file numbers run 1, 2,
                // 3 without gaps.
                groupShown++;
                JointGroupExample ex = g.Examples[0];
                // the example's own members, stays and detail parts, at most MaxJointParts of them
                List<int> ids = new List<int> { ex.PrimaryId };
                if (ex.SecondaryId is int secondary) ids.Add(secondary);
                ids.AddRange(ex.StayIds);
                ids.AddRange(ex.DetailIds);
                // Distinct runs before Take, so a part listed both as a stay and as a detail uses
                // one slot of the MaxJointParts limit.
                List<string> idList = ids.Distinct().Take(MaxJointParts)
                    .Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
                // the title names the group, its profiles and its stays, e.g.
                //   "BE02: CJL_250.550.13.19 to IPER_406.178.54 + C_300.90.9.13 P2 + FPRO_200.20 pA + HEA_100 pB"
                string overviewTitle = g.Name + ": " + g.SecondaryProfile + " to " + g.PrimaryProfile
                    + " + " + string.Join(" + ", g.Stays.Select(s => s.Profile + " " + s.Name));
                string placeAt = (ex.Level is string lv && lv.Length > 0) ? " at " + lv : string.Empty;
                string groupCaption = g.Description.TrimEnd('.', ' ') + ". One of "
                    + g.Count.ToString("N0", CultureInfo.InvariantCulture)
                    + " such group(s) " + string.Format("({0} of the {1} analysed joints of the pair have stays)",
                    g.PairWithStays, g.PairJoints)
                    + "; example" + placeAt
                    + ", parts cut to a box around the group"
                    + ", drawn iso, along each member and in plan or elevation.";
                plan.Add(new PicturePlan("group", GroupFile(groupShown, g.Name), overviewTitle,
                    groupCaption, g.Count, g.Signature, idList, g.JointType, ex.DetailIds, ex.PrimaryId, ex.SecondaryId)
                {
                    StayIds = ex.StayIds.ToList(),
                    BoxCentre = ex.Centre,
                    BoxHalf = ex.Half
                });
            }

            // then the most common joint recipes
            var recipes = (profile.JointRecipes?.Recipes
                ?? new List<JointRecipe>()).Where(r => r.Examples.Count > 0 && r.Count > 0)
                .OrderByDescending(r => r.Count).ToList();
            int recipeShown = 0;
            foreach (var r in recipes)
            {
                if (plan.Count >= max)
                {
                    break;
                }
                recipeShown++;
                RecipeExample ex = r.Examples[0];
                // Only detail parts are passed as boxed. The primary and secondary members are
                // added to the ids but not to that list.
                List<int> boxed = ex.DetailIds.Distinct().ToList();
                List<int> ids = new List<int> { ex.PrimaryId };
                if (ex.SecondaryId is int secondary) ids.Add(secondary);
                ids.AddRange(boxed);
                List<string> idList = ids.Distinct().Take(MaxJointParts)
                    .Select(i => i.ToString(CultureInfo.InvariantCulture)).ToList();
                string profiles = r.SecondaryProfile.Length > 0
                    ? r.SecondaryProfile + " to " + r.PrimaryProfile : r.PrimaryProfile;
                string title = r.JointType.Length > 0 ? r.JointType + ": " + profiles : profiles;
                string placeAt = (ex.Level is string lv && lv.Length > 0) ? " at " + lv : string.Empty;
                string caption = (r.Description.Length > 0 ? r.Description : title).TrimEnd('.', ' ')
                    + ". One of " + r.Count.ToString("N0", CultureInfo.InvariantCulture)
                    + " joint(s) made this way; example joint" + placeAt
                    + ", parts cut to a box around the joint, drawn iso, along each member and in plan or elevation.";
                plan.Add(new PicturePlan("recipe", RecipeFile(recipeShown, r.JointType), title,
                    caption, r.Count, r.Signature, idList, r.JointType, boxed, ex.PrimaryId, ex.SecondaryId));
            }

            return plan;
        }

        private static string Ordinal(int n)
        {
            string number = n.ToString(CultureInfo.InvariantCulture);
            int mod100 = n % 100;
            // 11, 12 and 13 (and 111 and so on) take "th" ahead of the last-digit rule. So 2 gives
            // "2nd", 12 gives "12th" and 22 gives "22nd".
            string suffix = (mod100 >= 11 && mod100 <= 13) ? "th" : (n % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th"
            };
            return number + suffix;
        }

        // Render the planned pictures, within the given time budget.
        public static readonly TimeSpan DrawBudget = TimeSpan.FromSeconds(45);
        public static List<DrawnPicture> Draw(LearnPictureJob job, TimeSpan budget, Action<int, string> progress = null)
        {
            List<DrawnPicture> drawn = new List<DrawnPicture>();
            Stopwatch gather = Stopwatch.StartNew();
            for (int k = 0; k < job.Reads.Count; k++)
            {
                PictureRead read = job.Reads[k];
                // pictures come near the end of learning, so progress stays below 100 here
                progress?.Invoke(98 + Math.Min(1, k * 2 / Math.Max(1, job.Reads.Count)),
                    string.Format("drawing picture {0} of {1}", k + 1, job.Reads.Count));
                // A read without a scene or view is noted and skipped before the budget check, so
                // it never counts against the time.
                if (read.Scene == null || read.View == null)
                {
                    job.Notes.Add("Picture '" + read.Plan.Title + "' was not drawn: "
                        + (read.Error ?? "its parts could not be read") + ".");
                    continue;
                }
                // The budget is checked only before a picture starts, so the one already being
                // drawn can run past it. The count includes every read from k on, even ones that
                // would later have been skipped for having no scene.
                if (gather.Elapsed > budget)
                {
                    job.Notes.Add((job.Reads.Count - k) + " picture(s) were not drawn: the "
                        + budget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s picture budget ran out.");
                    break;
                }
                try
                {
                    // the overview is 1000 px wide without labels, bolts or welds; joint pictures
                    // are 900 px wide with them; grids, levels and hidden lines are left out
                    var options = new SketchOptions
                    {
                        WidthPx = read.Plan.Kind == "overview" ? 1000 : 900,
                        Labels = read.Plan.Kind != "overview",
                        Grids = false,
                        Levels = false,
                        Bolts = read.Plan.Kind != "overview",
                        Welds = read.Plan.Kind != "overview",
                        HiddenLines = false,
                        MaxHeightPx = 900
                    };
                    // The overview is always a single view. Joint pictures use several panels only
                    // when JointViews returns more than one.
                    var panels = read.Plan.Kind == "overview" ? null : JointViews.Panels(read.Scene, read.View, read.Plan);
                    if (panels != null && panels.Count > 1)
                    {
                        // several panels get a wider and taller frame
                        options.WidthPx = panels.Count > 4 ? 1200 : 1000;
                        options.MaxHeightPx = 1200;
                    }
                    SketchImage image = Compose(read, panels, options);
                    // keep each picture under 400 KB by drawing it smaller
                    for (int attempt = 0; attempt < 3 && image.Png.Length > 400 * 1024; attempt++)
                    {
                        options.WidthPx = Math.Max(300, (int)(options.WidthPx * 0.75));
                        image = Compose(read, panels, options);
                    }
                    drawn.Add(new DrawnPicture(read.Plan, image.Png, image.Legend.WidthPx, image.Legend.HeightPx));
                }
                catch (Exception e)
                {
                    // A failure is noted and drawing goes on, so one bad picture does not lose the
                    // rest.
                    job.Notes.Add("Picture '" + read.Plan.Title + "' could not be drawn: " + e.Message);
                }
            }
            return drawn;
        }

        // Save the drawn PNGs into each profile's picture folder and record the picture captions
        // in the profiles themselves, so the monitor's design profiles page can show them as a gallery.
        public static List<ProfilePicture> Save(LearnPictureJob job, IReadOnlyList<DrawnPicture> drawn, IEnumerable<string> profileFiles)
        {
            List<ProfilePicture> all = drawn.Select(d => new ProfilePicture
            {
                Kind = d.Plan.Kind, File = d.Plan.File, Title = d.Plan.Title, Caption = d.Plan.Caption,
                Joints = d.Plan.Joints, Signature = d.Plan.Signature
            }).ToList();
            foreach (string file in profileFiles.Where(f => !string.IsNullOrEmpty(f))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    string folder = PicturesFolder(file);
                    // Clearing runs even when nothing was drawn, so an empty run leaves no stale
                    // pictures behind. The profile's Pictures list is then set to null to match.
                    ClearFolder(folder); // pictures no longer planned must not linger
                    if (all.Count > 0)
                    {
                        Directory.CreateDirectory(folder);
                        foreach (DrawnPicture d in drawn)
                        {
                            // Every profile gets the same PNGs under the same names, so the
                            // captions recorded in each stay valid for its own folder.
                            File.WriteAllBytes(Path.Combine(folder, d.Plan.File), d.Png);
                        }
                    }
                    DesignProfile profile = DesignProfileStore.Load(file);
                    if (profile != null)
                    {
                        // Each profile gets its own copies, so the ProfilePicture objects are not
                        // shared between profiles or with the returned list.
                        profile.Pictures = all.Count == 0 ? null : all.Select(Copy).ToList();
                        DesignProfileStore.Save(file, profile);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
                {
                    job.Notes.Add("The pictures of " + file + " could not be saved: " + e.Message);
                }
            }
            return all;
        }

        // The reply of the learn call that asked: attach the pictures and tell the engineer where they are.
        public static LearnDesignResultDto Finish(LearnDesignResultDto result, LearnPictureJob job,
            int sendCount, Action<int, string> progress, out List<DrawnPicture> drawn)
        {
            drawn = Draw(job, DrawBudget, progress);
            var files = new List<string>();
            // A profile or library file that is null is not saved to. With neither, the pictures
            // exist only in the reply.
            if (result.ProfileFile is string profileFile)
            {
                files.Add(profileFile);
            }
            if (result.LibraryFile is string libraryFile)
            {
                files.Add(libraryFile);
            }
            List<ProfilePicture> captions = Save(job, drawn, files);
            // Paths in the reply point at the first file's folder, which is the profile when there
            // is one, otherwise the library entry.
            string folder = files.Count == 0 ? null : PicturesFolder(files[0]);
            var infos = captions.Select((c, i) => new LearnPictureInfoDto(
                c.Kind, c.Title, c.Caption, c.Joints, folder == null ? null : Path.Combine(folder, c.File), i < sendCount)).ToList();
            var notes = result.Notes.Concat(job.Notes).ToList();
            string message = result.Message + " "
                + (captions.Count == 0
                    ? "No pictures were drawn (see notes)."
                    : folder == null
                        ? $"Drew {captions.Count} picture(s); they are returned here only and were not saved (save=false and no saveAs)."
                        : $"Drew {captions.Count} picture(s) (an overview and one example joint of the top recipes), saved as PNG files in {folder}"
                          + (files.Count > 1 ? " and beside the library entry" : string.Empty)
                          + "; the monitor's design profiles page shows them as a gallery.");
            return result with { Message = message, Notes = notes, Pictures = infos };
        }

        private static ProfilePicture Copy(ProfilePicture p) => new ProfilePicture
        {
            Kind = p.Kind, File = p.File, Title = p.Title, Caption = p.Caption,
            Joints = p.Joints, Signature = p.Signature
        };

        // Delete the pictures of these profile files (a new learn of the same name starts bare).
        public static void ClearFor(IEnumerable<string> profileFiles)
        {
            foreach (string file in profileFiles.Where(f => !string.IsNullOrEmpty(f)))
            {
                try
                {
                    ClearFolder(PicturesFolder(file));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                }
            }
        }

        // Remove every PNG this server writes in a picture folder (overview.png, recipe-NN-*.png
        // or group-NN-*.png); other PNGs in the folder are left alone.
        private static void ClearFolder(string folder)
        {
            if (Directory.Exists(folder))
            {
                foreach (string file in Directory.GetFiles(folder, "*.png"))
                {
                    // Only file names this server writes are deleted, so other PNGs a user puts in
                    // the folder survive.
                    if (IsPictureFile(Path.GetFileName(file)))
                    {
                        File.Delete(file);
                    }
                }
            }
        }

        // The pictures stored for a profile file, in saved order, with full paths.
        public static List<(ProfilePicture Info, string Path)> Resolve(string profileFile, DesignProfile profile)
        {
            var result = new List<(ProfilePicture, string)>();
            List<ProfilePicture> pictures = profile?.Pictures;
            if (pictures == null || pictures.Count <= 0)
            {
                return result;
            }
            string folder = PicturesFolder(profileFile);
            foreach (ProfilePicture info in pictures)
            {
                // Entries whose name fails the check, or whose file is gone, are silently left
                // out, so the result can be shorter than the stored list.
                if (IsPictureFile(info.File) && File.Exists(Path.Combine(folder, info.File)))
                {
                    result.Add((info, Path.Combine(folder, info.File)));
                }
            }
            return result;
        }

        /// <summary>
        /// The number of stored pictures that can actually be served. A read failure counts as
        /// none.
        /// </summary>
        public static int Count(string profileFile)
        {
            try
            {
                return Resolve(profileFile, DesignProfileStore.Load(profileFile)).Count;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is InvalidOperationException)
            {
                return 0;
            }
        }
        private static SketchImage Compose(PictureRead read, List<MultiViewSketch.Panel> panels, SketchOptions options)
        {
            // A single panel, or none, is drawn as one plain view.
            if (panels == null || panels.Count <= 1)
            {
                return SketchRenderer.Render(read.Scene, read.View, options);
            }
            return MultiViewSketch.Render(read.Scene, panels, read.Plan.Title, options, null);
        }
    }
}
