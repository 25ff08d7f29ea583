namespace TeklaMcpServer.Services;

/// <summary>
/// Refuses switching the drawing editor to another drawing while one is open and something
/// unsaved would be lost.
///
/// <para>
/// The guard records the drawing this server last displayed in the editor and the drawing this
/// server committed a change to without saving it. Nothing shown, or the same drawing shown
/// again, opens freely; a shown drawing with an unsaved commit refuses the switch; a shown
/// drawing this server opened itself may be replaced; anything else is refused too, because it
/// may hold unsaved changes this server knows nothing about.
/// </para>
///
/// <para>
/// Run-scoped: a new run is a new server, so the tracking starts empty with it.
/// </para>
/// </summary>
internal static class DrawingSwitchGuard
{
    /// <summary>
    /// One slot each: a later activation or unsaved commit replaces the earlier record rather than
    /// adding to it.
    /// </summary>
    private static int? _openedByServer;
    private static int? _leftUnsaved;

    private static readonly object Sync = new();

    public enum Verdict
    {
        /// <summary>The switch loses neither the displayed drawing nor unsaved changes.</summary>
        Allowed,

        /// <summary>The displayed drawing holds changes this server committed but did not save.</summary>
        RefuseUnsaved,

        /// <summary>
        /// The displayed drawing is not known to have been opened through this server: it may
        /// hold unsaved changes this server knows nothing about, so switching is not allowed.
        /// </summary>
        RefuseNotOpenedByServer,
    }

    /// <summary>
    /// Pure verdict on switching the editor from the displayed drawing to the target.
    /// <para>
    /// <paramref name="openedByServer"/> is the id of the drawing this server displayed in the
    /// editor; anything the server did not open carries no permission to replace it.
    /// </para>
    /// <para>
    /// <paramref name="leftUnsaved"/> is the id of the drawing this server committed a change to
    /// without saving it; it outranks <paramref name="openedByServer"/>.
    /// </para>
    /// </summary>
    public static Verdict Decide(int? activeId, int targetId, int? openedByServer, int? leftUnsaved)
    {
        if (!activeId.HasValue || activeId == targetId)
        {
            return Verdict.Allowed;
        }

        // The unsaved check comes before the opened-by-server check, so a drawing this server
        // opened but left unsaved is still refused.
        if (leftUnsaved == activeId)
        {
            return Verdict.RefuseUnsaved;
        }

        // A null record never equals an open drawing's id, so after a reset every drawing shown by
        // someone else is refused.
        if (openedByServer != activeId)
        {
            return Verdict.RefuseNotOpenedByServer;
        }

        return Verdict.Allowed;
    }

    /// <summary>
    /// Verdict for a switch to <paramref name="targetId"/>, as its record stands now. Resets the
    /// tracking when the editor is observed empty: Tekla then offers nothing to protect.
    /// </summary>
    public static Verdict Check(int? activeId, int targetId)
    {
        lock (Sync)
        {
            // With no drawing open there is nothing left to lose, so records from before no longer
            // apply and are cleared.
            if (!activeId.HasValue)
            {
                _openedByServer = null;
                _leftUnsaved = null;
            }

            return Decide(activeId, targetId, _openedByServer, _leftUnsaved);
        }
    }

    /// <summary>The drawing this server just displayed in the editor (visible=false opens close nothing).</summary>
    public static void NoteActivated(int id, bool visible)
    {
        lock (Sync)
        {
            // A hidden open replaces nothing on screen, so it leaves no permission to replace the
            // shown drawing.
            _openedByServer = visible ? id : null;
            // The unsaved record is kept only while its own drawing is the one activated.
            if (_leftUnsaved != id)
            {
                _leftUnsaved = null;   // another drawing is shown now: the unsaved one is no longer on screen
            }
        }
    }

    /// <summary>
    /// A change to <paramref name="id"/> this server COMMITTED, and whether it was saved. When
    /// the commit was not saved, every later switch away from that drawing is refused. When it
    /// was saved, an earlier record on the same drawing is cleared; commits to other drawings
    /// leave it standing. <paramref name="saved"/> is <see cref="DrawingCommitResult.Saved"/>.
    /// </summary>
    public static void NoteCommitted(int id, bool saved)
    {
        lock (Sync)
        {
            if (!saved)
            {
                // An unsaved commit replaces any earlier record, even one for another drawing.
                _leftUnsaved = id;
            }
            else if (_leftUnsaved == id)
            {
                _leftUnsaved = null;
            }
        }
    }

    /// <summary>
    /// A committed-unsaved change to <paramref name="id"/> was saved by a caller that did not
    /// commit it (obdedor_active_drawing action=save).
    /// </summary>
    public static void NoteSaved(int id)
    {
        NoteCommitted(id, true);
    }

    /// <summary>The editor has no drawing open: nothing is shown, so nothing is at stake.</summary>
    public static void NoteClosed()
    {
        lock (Sync)
        {
            _openedByServer = null;
            _leftUnsaved = null;
        }
    }

    /// <summary>The refusal text: the verdict named, and the ways out.</summary>
    public static string Refusal(Verdict verdict, string? openMark, string? targetMark, string action)
    {
        // the refusal says what is known: Tekla offers nothing to read the dirty flag back with,
        // so a drawing this server did not open may hold unsaved changes it cannot see
        var detail = verdict == Verdict.RefuseUnsaved
            ? "it holds changes this server committed but did not save"
            : "it may hold unsaved changes (Tekla cannot say whether it does, and this server has no record of opening it and leaving it saved)";
        return $"refused: a drawing ('{openMark ?? "?"}') is open in the drawing editor, and {action} '{targetMark ?? "?"}' would close it: {detail}. Save it first with " +
               "obdedor_active_drawing action=save, or close it with obdedor_active_drawing action=close " +
               "(save=true keeps its changes, save=false discards them and needs confirm), then repeat. " +
               "Nothing was done.";
    }
}
