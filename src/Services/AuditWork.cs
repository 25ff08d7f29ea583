namespace TeklaMcpServer.Services;

/// <summary>
/// How much of a model audit's wall clock to give to a check (so the progress bar reaches the
/// end in step with the real work, not when the list of checks runs out), measured from the
/// audits it has already run.
/// </summary>
internal static class AuditWork
{
    /// <summary>
    /// The share of a check's time spent reading the model: finding and describing what is wrong
    /// costs about as much again (counting named parts for the listed members, checking the
    /// connections' bolts for the disconnected parts, reading where the numbered parts are). A
    /// rough constant, but unlike a designed-in one it is checked against the wall clocks of real
    /// runs (5.8 s of reads against 5.2 s of checking on a 2,545-part model).
    /// </summary>
    public const double CollectShare = 0.6;

    /// <summary>
    /// What a check costs each part it reads, on a machine seen to read 13,300 elements in 2 s
    /// (60 pages of 250) and 3,025 parts in 25 s (39 pages of 100), about 150 parts a second either
    /// way, the cost being the connection of the program to Tekla's model rather than what is read:
    /// 0.6 items a part because a short page costs as much as a full one and the catalog's short
    /// pages cut the page size down, so the item measure runs well past the parts read; which is
    /// how the check the catalog queries most (member ends) takes 12 minutes where a time measure
    /// read against the catalog's pages said it would take 90 s, all of it with nothing announced.
    /// </summary>
    public const double DefaultMsPerItem = 3d;
    /// <summary>
    /// Items per part, paired with the milliseconds per item above: 3 ms * 0.6 is 1.8 ms of query
    /// time for each part read.
    /// </summary>
    public const double DefaultItemsPerPart = 0.6;

    /// <summary>
    /// The same measure in wall clock instead of queries, for a caller without a query count (the
    /// one-off read of the parts for the listed members). Measured on 6,694 members of a 4,924-part
    /// model in 1.35 s, which with each member naming its parts as well is 0.2 ms a part.
    /// </summary>
    public static double DefaultMsPerPart(string check) => check switch
    {
        "missingData" => 0.2,

        // A one-off pass (one answer for every member), not a query per member: 2,272 members of a
        // 27,827-part model in 0.2 s.
        "shortMembers" => 0.01,

        // Per group rather than per part, for the same kind of pass (the parts list read once).
        "duplicateParts" => 0.05,

        // Per candidate rather than per part, so it gets its own much larger estimate.
        "looseParts" => 1.6,
        "memberEnds" => 6.5,

        // The check's cost measured against the parts in the model, so an estimate gets it right at
        // any size: 5.7 min for 655 connections of a 4,324 part model.
        "boltsThroughOnePart" => 3.3,
        "weldsNotTouching" => 1d,
        _ => 0
    };

    /// <summary>
    /// The fixed cost a phase has whatever the model holds: reading the numbering settings takes a
    /// noticeable time even on a small model, so that phase gets a flat share of the clock rather
    /// than standing still at its start.
    /// </summary>
    public static double FlatMs(string check) => check == "numbering" ? 100 : 0;

    /// <summary>
    /// A phase's relative weight: the fixed cost plus the per-part one, counted at least once so
    /// the survey never divides by zero.
    /// </summary>
    public static double Weight(string check, int parts) =>
        System.Math.Max(1, FlatMs(check) + DefaultMsPerPart(check) * System.Math.Max(0, parts));

    /// <summary>
    /// A check's share of the 10..100 span that <see cref="ModelChecks"/> gives the checks: the
    /// span of every check, divided by the combined estimated work, laid over the work completed
    /// so far plus what it has done inside the current check.
    /// </summary>
    /// <returns>The progress percent, capped against the model holding more items than predicted.</returns>
    public static int Percent(double doneWeight, double current, double fraction, double totalWeight)
    {
        // With no estimated work at all there is nothing to divide by, so the bar sits at the
        // start of the checks' span rather than jumping ahead.
        if (totalWeight <= 0)
        {
            return 10;
        }
        // The fraction inside the current check is clamped to 0..1, so a check reporting past its
        // end or a negative count cannot move the bar outside its own share.
        var share = System.Math.Max(0.0, System.Math.Min(1.0, fraction));

        // Worked example: done 300, current 200 at half done, total 1,000 gives 10 + floor(90 *
        // 0.4) = 46; the outer Min keeps it at 100 when the parts outrun the estimate.
        return 10 + (int)System.Math.Floor(90.0 * System.Math.Min(1.0, (doneWeight + (current * share)) / totalWeight));
    }
}
