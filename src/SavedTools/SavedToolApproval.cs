using System;

namespace TeklaMcpServer.SavedTools;

/// <summary>
/// One file's entry in the approval store: where a tool was, which copy passed review, what
/// the file says about who wrote it, and whether somebody has pulled it back since.
/// </summary>
public sealed class SavedToolApproval
{
    /// <summary>The tool's scope; "user" by default.</summary>
    public string Scope
    {
        get;
        // Stays "user" when a stored entry omits the scope.
        set;
    } = "user";

    /// <summary>The subfolder under the scope root; empty is the root.</summary>
    public string Folder
    {
        get;
        set;
    } = string.Empty;

    /// <summary>The tool's file name.</summary>
    public string Name
    {
        get;
        set;
    } = string.Empty;

    /// <summary>The revision number of the file that was approved.</summary>
    public int Revision
    {
        get;
        // The approval covers this one revision; any other revision number is a different copy
        // from the one reviewed.
        set;
    }

    /// <summary>
    /// The hash of the file's content at that revision.
    /// </summary>
    public string ContentHash
    {
        get;
        // Holds the reviewed content's hash, separate from the revision number, so an entry
        // records exactly which copy passed.
        set;
    } = string.Empty;

    /// <summary>When approval was granted.</summary>
    public DateTime ApprovedUtc
    {
        get;
        // No default is assigned, so an entry without a time holds DateTime.MinValue.
        set;
    }

    /// <summary>Who or what granted the approval.</summary>
    public string ApprovedBy
    {
        get;
        set;
    } = string.Empty;

    /// <summary>True when the store approved it rather than somebody.</summary>
    public bool Auto
    {
        get;
        set;
    }

    /// <summary>True when somebody pulled it back.</summary>
    public bool Revoked
    {
        get;
        // A revoked entry is kept rather than deleted, so the record of what was once approved
        // survives.
        set;
    }

    /// <summary>The owner recorded with the approval.</summary>
    public string Owner
    {
        get;
        // Owner, Author and AuthorCheck have no default and may be null when the store holds no
        // value.
        set;
    }

    /// <summary>The author the approved file named.</summary>
    public string Author
    {
        get;
        set;
    }

    /// <summary>
    /// The author recorded for checking the reviewed revision against a later one.
    /// </summary>
    public string AuthorCheck
    {
        get;
        set;
    }
}
