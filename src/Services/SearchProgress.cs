using System;
using System.Globalization;

namespace TeklaMcpServer.Services;

/// <summary>
/// The percent ranges of one metered <c>find_joints</c>/<c>apply_joints</c> call, reported
/// through <see cref="ToolProgress"/>:
/// - the model read: <see cref="CollectRange"/> 0-10% only when a measurement follows it;
/// - the measurement: <see cref="MeasureRange"/> 10-70%, or 0-70% without the model read;
/// - the connection search: <see cref="ComponentRange"/> up to 85% (100% without the through search);
/// - the through search: <see cref="ThroughRange"/> 85-100%.
/// Without a measurement the connection search takes 0-40% (0-100% alone) and the through search 40-100%.
/// </summary>
internal sealed class SearchProgress
{
    /// <summary>
    /// Without a collect flag the model read gets no range and the measurement starts at 0%.
    /// </summary>
    public SearchProgress(bool measuring, bool through)
        : this(measuring, through, collecting: false)
    {
    }

    /// <summary>
    /// <paramref name="collecting"/> is only meaningful with a measurement step on the call: the
    /// first 10 % of the meter then belong to the model-read phase.
    /// </summary>
    public SearchProgress(bool measuring, bool through, bool collecting)
    {
        //the model-read phase has a range only before a measurement step
        CollectRange = measuring && collecting ? (0, 10) : (0, 0);
        // With a measurement, the measure phase always ends at 70%, so the connection search and
        // the through search share the last 30%.
        if (measuring)
        {
            MeasureRange = (collecting ? 10 : 0, 70);
            // Without a through search the connection search runs to 100%, and ThroughRange is
            // then never reached.
            ComponentRange = (70, through ? 85 : 100);
            ThroughRange = (85, 100);
        }
        else
        {
            MeasureRange = (0, 0);
            ComponentRange = (0, through ? 40 : 100);
            // Without a measurement, the connection search spans 0-40% and the through search
            // 40-100%.
            ThroughRange = (40, 100);
        }
    }

    /// <summary>The call's percent for a part's own <paramref name="done"/> of <paramref name="total"/> across <paramref name="range"/>.</summary>
    public static int Percent((int From, int To) range, int done, int total) =>
        total > 0 ? range.From + (int)Math.Floor((range.To - range.From) * Math.Min(1.0, Math.Max(0, done) / (double)total)) : range.To;

    public (int From, int To) MeasureRange { get; }
    public (int From, int To) ComponentRange { get; }
    public (int From, int To) ThroughRange { get; }

    /// <summary>The model-read phase's range, (0, 0) when the call has no measurement step to follow it.</summary>
    public (int From, int To) CollectRange { get; }

    /// <summary>How many of the guids are resolved so far.</summary>
    public void Collected(int done, int total) =>
        ToolProgress.Report(Percent(CollectRange, done, total), 100,
            string.Format(CultureInfo.InvariantCulture, "reading the members: {0} of {1} guids resolved", done, total));

    /// <summary>How many of the run's members have been measured.</summary>
    public void Measured(int done, int total) =>
        ToolProgress.Report(Percent(MeasureRange, done, total), 100, MeasuredText(done, total));

    /// <summary>
    /// Kept static and public so callers can word the same text without reporting progress.
    /// </summary>
    public static string MeasuredText(int done, int total) =>
        string.Format(CultureInfo.InvariantCulture, "measured {0} of {1} members", done, total);

    /// <summary>On how many joints the connections were read so far.</summary>
    public void Components(int done, int total) =>
        ToolProgress.Report(Percent(ComponentRange, done, total), 100,
            string.Format(CultureInfo.InvariantCulture, "read the connections on {0} of {1} joints", done, total));

    /// <summary>How many member ends the plate-joint search has examined so far.</summary>
    public void Through(int done, int total) =>
        ToolProgress.Report(Percent(ThroughRange, done, total), 100,
            string.Format(CultureInfo.InvariantCulture, "plate-joint search: {0} of {1} member ends", done, total));
}
