using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Reads the geometry behind the pictures a <c>obdedor_learn_design</c> brief carries,
    /// so the rendering step is a matter of drawing these scenes rather than of
    /// re-reading the model. Best effort: a reading that fails is kept with its error.
    /// </summary>
    internal static class LearnPictureReader
    {
        /// <summary>
        /// How long the reading is allowed to take, measured from the start of the loop.
        /// Pictures not read when this budget runs out are noted and skipped.
        /// </summary>
        public static readonly TimeSpan ReadBudget = TimeSpan.FromSeconds(40);

        /// <summary>
        /// Fills <paramref name="job"/> with its reads, reporting <paramref name="progress"/>
        /// over 93..95%.
        /// </summary>
        /// <remarks>
        /// A joint scene is clipped to its box before it is kept.
        /// </remarks>
        public static void Collect(
            Model model,
            LearnPictureJob job,
            DesignProfile profile,
            LearnInput input,
            ILogger logger,
            Action<int, string>? progress)
        {
            // The plan list is bounded by job.Max.
            List<PicturePlan> plans = LearnPictures.Plan(profile, input, job.Max);
            if (plans.Count == 0)
            {
                // An empty plan list ends the work with one explanatory note and no reads.
                job.Notes.Add(
                    "No pictures were drawn: the scope has no column, beam or brace member "
                    + "and no joint recipe with an example.");
                return;
            }

            Stopwatch clock = Stopwatch.StartNew();
            for (int i = 0; i < plans.Count; i++)
            {
                PicturePlan plan = plans[i];

                // The budget is checked before each picture, so a read already started can run
                // past 40 s. The note counts what is left: with 10 plans and the budget gone at i
                // = 7, it reports 3.
                if (clock.Elapsed > ReadBudget)
                {
                    job.Notes.Add(string.Format(
                        "{0} picture(s) were not read: the {1} s picture budget ran out.",
                        plans.Count - i,
                        ReadBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)));
                    return;
                }

                // Integer progress of 93 + i*3/n. With n = 4 this gives 93, 93, 94, 95, so it
                // stays below 96.
                progress?.Invoke(
                    93 + (i * 3 / plans.Count),
                    string.Format(
                        "reading the geometry for picture {0} of {1} ({2})",
                        i + 1,
                        plans.Count,
                        plan.Title));

                try
                {
                    // Overviews get no labels; other pictures are labelled with the profiles. Grids
                    // are left out of every picture.
                    bool overview = plan.Kind == "overview";
                    SketchShowDto show = new SketchShowDto(
                        Labels: overview ? "none" : "profile",
                        Grids: false);
                    SketchRequest request = SketchValidation.Validate(
                        plan.Ids,
                        null,
                        null,
                        null,
                        "iso",
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        show,
                        900,
                        null);

                    SketchRead read = SketchGeometryReader.Read(model, request, logger);
                    SketchScene scene = read.Scene;
                    SketchView view = read.View;

                    // Joint scenes are clipped to their box, and the view origin is moved to the
                    // box so the drawing centres on it.
                    if (!overview)
                    {
                        var (origin, width) = LearnPictureClip.Locate(scene, plan);
                        scene = LearnPictureClip.ToBox(scene, origin, width);
                        view.Origin = new PointDto(origin[0], origin[1], origin[2]);
                    }

                    job.Reads.Add(new PictureRead(plan, scene, view, null));
                }
                catch (Exception ex)
                {
                    // A failed picture is logged and kept with its message, and the loop goes on
                    // to the next plan.
                    logger.LogWarning(
                        "obdedor_learn_design picture '{Title}' could not be read: {Message}",
                        plan.Title,
                        ex.Message);
                    job.Reads.Add(new PictureRead(plan, null, null, ex.Message));
                }
            }
        }
    }
}
