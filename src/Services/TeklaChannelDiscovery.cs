/*
 * Lists the names in the current session's kernel named-object directory through ntdll and picks
 * out the ones shaped like Tekla Structures server channels. Discover and DiscoverFamilies each
 * work out the session directory from the process session id, walk it with ListObjectDirectory,
 * drop the "$S" suffix and parse what remains. DiscoverFamilies also asks TeklaInstances for each
 * channel's host over IPC. Those two methods and TeklaObjectsWithTypes catch every exception and
 * return empty lists instead of throwing. ChannelExists tests one name by opening its event rather
 * than walking the directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>
/// Finds Tekla Structures sessions.
/// <para>
/// Server channels are named objects of the form
/// <c>Tekla.Structures-&lt;version&gt;-&lt;pid&gt;:&lt;suffix&gt;$S</c> in the current
/// session's named-object directory. Other Tekla objects sit in the same
/// directory; they are returned alongside the channels for diagnostics.
/// </para>
/// <para>
/// The directory is walked through <c>NtOpenDirectoryObject</c> /
/// <c>NtQueryDirectoryObject</c> in <c>ntdll.dll</c>.
/// </para>
/// </summary>
internal static class TeklaChannelDiscovery
{
    private const string ChannelPrefix = "Tekla.Structures-";
    private const string ServerEventSuffix = "$S";
    /// <summary>
    /// Starting size of the query buffer; ListObjectDirectory doubles it whenever one entry does
    /// not fit.
    /// </summary>
    private const int DirectoryBufferBytes = 4096;
    private const uint DirectoryQueryAccess = 0x0001; // DIRECTORY_QUERY
    /// <summary>
    /// Both 0 and this status mean an entry was returned; the two overflow codes below trigger the
    /// buffer regrowth.
    /// </summary>
    private const int StatusMoreEntries = 0x00000105;
    private const int StatusNoMoreEntries = unchecked((int)0x8000001A);
    private const int StatusBufferOverflow = unchecked((int)0x80000005);
    private const int StatusBufferTooSmall = unchecked((int)0xC0000023);

    [DllImport("ntdll.dll", EntryPoint = "NtOpenDirectoryObject")]
    private static extern int NtOpenDirectoryObject(out IntPtr directoryHandle, uint desiredAccess, ref ObjectAttributes objectAttributes);

    [DllImport("ntdll.dll", EntryPoint = "NtQueryDirectoryObject")]
    private static extern int NtQueryDirectoryObject(
        IntPtr directoryHandle,
        IntPtr buffer,
        int length,
        [MarshalAs(UnmanagedType.U1)] bool returnSingleEntry,
        [MarshalAs(UnmanagedType.U1)] bool restartScan,
        ref uint context,
        out uint returnLength);

    [DllImport("ntdll.dll", EntryPoint = "NtClose")]
    private static extern int NtClose(IntPtr handle);

    public static ChannelDiscoveryResult Discover()
    {
        try
        {
            // Session 0 uses the global directory; any other session uses its own, e.g. session 2
            // gives \Sessions\2\BaseNamedObjects.
            using var self = Process.GetCurrentProcess();
            // The named-object directory of the current session.
            var directory = self.SessionId == 0
                ? @"\BaseNamedObjects"
                : $@"\Sessions\{self.SessionId}\BaseNamedObjects";

            // Every name containing "Tekla" in any case is kept and sorted ordinally, so the
            // diagnostic list is stable from call to call.
            var objects = ListObjectDirectory(directory)
                .Where(n => n.IndexOf("Tekla", StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            // Only names with the exact prefix and "$S" end are parsed, and the suffix is cut
            // first. OrderBy is stable, so entries whose IsPidSuffixed is false come first and
            // keep their name order.
            var channels = objects
                .Where(n =>
                    n.StartsWith(ChannelPrefix, StringComparison.Ordinal)
                    && n.EndsWith(ServerEventSuffix, StringComparison.Ordinal))
                .Select(n => TryParse(n[..^ServerEventSuffix.Length]))
                .OfType<DiscoveredChannel>()
                .OrderBy(c => c.IsPidSuffixed)
                .ToList();
            return new ChannelDiscoveryResult(channels, objects);
        }
        catch (Exception ex)
        {
            // The exception type has to reach the reader: diagnostics that
            // collapse "present but unreadable" to "absent" turn an
            // environment problem into an ordinary looking diagnostic.
            return new ChannelDiscoveryResult(
                Array.Empty<DiscoveredChannel>(),
                Array.Empty<string>(),
                $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Every Tekla Structures channel family in the current session, each with
    /// the PID and start time of its host where that could be read.
    /// On failure the list is empty and the second item carries the exception
    /// type and message.
    /// </summary>
    public static (List<FamilyChannel> Families, string? Failure) DiscoverFamilies()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            var directory = self.SessionId == 0
                ? @"\BaseNamedObjects"
                : $@"\Sessions\{self.SessionId}\BaseNamedObjects";
            // The prefix has no dash, so any name beginning "Tekla.Structures" and ending "$S"
            // reaches ParseFamily, which takes the text before the first dash as the family.
            var families = ListObjectDirectory(directory)
                .Where(n => n.StartsWith("Tekla.Structures", StringComparison.Ordinal)
                            && n.EndsWith(ServerEventSuffix, StringComparison.Ordinal))
                .Select(n => ParseFamily(n[..^ServerEventSuffix.Length]))
                .OfType<FamilyChannel>()
                // The host of each channel is read over IPC.
                .Select(f => {
                    // When no PID comes back, the channel is still listed and carries the failure
                    // text; otherwise a copy gets the PID and start time.
                    var detailed = TeklaInstances.ReadHostDetailed(f.ChannelName, false);
                    if (detailed.Pid is not { } pid)
                        return f with { HostReadFailure = detailed.Failure };
                    return f with { HostPid = pid, HostStartUtc = detailed.StartUtc };
                })
                .OrderBy(f => f.ChannelName, StringComparer.Ordinal)
                .ToList();
            // A null second item marks success, even when the list is empty.
            return (families, null);
        }
        catch (Exception ex)
        {
            return (new List<FamilyChannel>(), $"{ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: "Tekla.Structures-2024.0-1234:7" gives family "Tekla.Structures", rest
    /// "2024.0-1234:7", v1 = 6 and colon = 11, so the parts are "2024.0", "1234" and "7".
    /// </summary>
    public static FamilyChannel? ParseFamily(string channelName)
    {
        if (channelName is null || !channelName.StartsWith("Tekla.Structures", StringComparison.Ordinal))
            return null;
        var dash = channelName.IndexOf('-');
        if (dash <= 0)
            return null;
        var family = channelName[..dash];
        // The family is the text before the first dash, so a colon there means the name is not in
        // family-version-pid:suffix form.
        if (family.IndexOf(':') >= 0)
            return null;
        var rest = channelName[(dash + 1)..];
        var v1 = rest.IndexOf('-');
        var colon = rest.LastIndexOf(':');
        // The rules are a non-empty version, at least one character between the dash and the last
        // colon, and a non-empty text after that colon.
        if (v1 <= 0 || colon <= v1 + 1 || colon == rest.Length - 1)
            return null;
        return new FamilyChannel(
            family,
            channelName,
            rest[..v1],
            rest[(v1 + 1)..colon],
            rest[(colon + 1)..],
            HostPid: null,
            HostStartUtc: null);
    }

    public static bool ChannelExists(string channelName)
    {
        try
        {
            // Only the server event ("$S") is probed. The handle just proves the name exists, so
            // it is released at once.
            if (!EventWaitHandle.TryOpenExisting(channelName + ServerEventSuffix, out var handle))
                return false;
            handle.Dispose();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied is reported as absent, the same as a missing name.
            return false;
        }
    }

    /// <summary>Splits a <c>Tekla.Structures-&lt;version&gt;-&lt;pid&gt;:&lt;suffix&gt;</c> object name into its parts; null when the name does not have that shape.</summary>
    private static DiscoveredChannel? TryParse(string channelName)
    {
        // The caller has already checked ChannelPrefix, so slicing it off cannot run past the
        // start.
        var rest = channelName[ChannelPrefix.Length..];
        var firstDash = rest.IndexOf('-');
        var lastColon = rest.LastIndexOf(':');
        // The same shape rules as ParseFamily, applied after the fixed prefix.
        if (firstDash <= 0 || lastColon <= firstDash + 1 || lastColon == rest.Length - 1)
            return null;
        return new DiscoveredChannel(
            channelName,
            rest[..firstDash],
            rest[(firstDash + 1)..lastColon],
            rest[(lastColon + 1)..]);
    }

    /// <summary>Every object name carrying "Tekla" in the current session's named-object directory, with its kernel object type name, for diagnostics.</summary>
    public static List<string> TeklaObjectsWithTypes()
    {
        try
        {
            using var self = Process.GetCurrentProcess();
            var directory = self.SessionId == 0
                ? @"\BaseNamedObjects"
                : $@"\Sessions\{self.SessionId}\BaseNamedObjects";
            var types = new List<string>();
            // The callback runs for every entry. A missing type buffer shows as "?".
            ListObjectDirectory(directory, (name, type) =>
            {
                if (name.IndexOf("Tekla", StringComparison.OrdinalIgnoreCase) >= 0)
                    types.Add(name + " (" + (type ?? "?") + ")");
            });
            return types.OrderBy(t => t, StringComparer.Ordinal).ToList();
        }
        catch
        {
            // Failures give an empty list with no reason, unlike Discover and DiscoverFamilies.
            return new List<string>();
        }
    }

    /// <summary>Enumerates every object name in an Object Manager directory through the NT native API.</summary>
    private static List<string> ListObjectDirectory(string path, Action<string, string?>? withType = null)
    {
        var names = new List<string>();
        // The UNICODE_STRING Length counts bytes without the terminator, and MaximumLength counts
        // it too. For "\BaseNamedObjects" (17 chars) that gives 34 and 36.
        var pathBuffer = Marshal.StringToHGlobalUni(path);
        var pathString = new UnicodeString
        {
            Length = (ushort)(path.Length * 2),
            MaximumLength = (ushort)(path.Length * 2 + 2),
            Buffer = pathBuffer,
        };
        // ObjectAttributes holds a pointer to the path string, so the string is copied into
        // unmanaged memory that lives until the finally block.
        var pathStruct = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
        var bufferSize = DirectoryBufferBytes;
        var buffer = Marshal.AllocHGlobal(bufferSize);
        // Zero until the open succeeds, so the finally block only closes a handle that was
        // actually opened.
        var handle = IntPtr.Zero;
        try
        {
            Marshal.StructureToPtr(pathString, pathStruct, false);
            var oa = new ObjectAttributes
            {
                Length = Marshal.SizeOf<ObjectAttributes>(),
                ObjectName = pathStruct,
                Attributes = 0x40, // OBJ_CASE_INSENSITIVE
            };
            // A nonzero status throws with the status in hex, and the finally block still frees
            // the memory.
            var status = NtOpenDirectoryObject(out handle, DirectoryQueryAccess, ref oa);
            if (status != 0)
                throw new InvalidOperationException($"NtOpenDirectoryObject({path}) failed: NTSTATUS 0x{status:X8}.");
            // The kernel advances context between calls to mark the position. restart stays true
            // until an entry has been read.
            uint context = 0;
            var restart = true;
            while (true)
            {
                // One entry per call keeps the parsing to a single ObjectDirectoryInformation at
                // the start of the buffer.
                status = NtQueryDirectoryObject(
                    handle, buffer, bufferSize, true, restart, ref context, out _);
                if (status == StatusNoMoreEntries)
                    break;
                // restart is not cleared here, so an overflow on the first call retries from the
                // beginning with the larger buffer.
                if (status is StatusBufferOverflow or StatusBufferTooSmall)
                {
                    // A single entry should fit in the buffer; if it ever does not,
                    // double it and continue the walk from here.
                    Marshal.FreeHGlobal(buffer);
                    bufferSize *= 2;
                    buffer = Marshal.AllocHGlobal(bufferSize);
                    continue;
                }
                // Any status other than 0 or StatusMoreEntries ends the walk with an exception.
                if (status != 0 && status != StatusMoreEntries)
                    throw new InvalidOperationException($"NtQueryDirectoryObject({path}) failed: NTSTATUS 0x{status:X8}.");
                restart = false;
                // Name and TypeName point at the string data the call wrote. They are turned into
                // managed strings here, before the next call reuses the buffer.
                var info = Marshal.PtrToStructure<ObjectDirectoryInformation>(buffer);
                if (info.Name.Buffer != IntPtr.Zero)
                {
                    // Length is in bytes, so it is halved to get the UTF-16 character count.
                    var name = Marshal.PtrToStringUni(info.Name.Buffer, info.Name.Length / 2)!;
                    names.Add(name);
                    if (withType is not null)
                    {
                        string? type = info.TypeName.Buffer == IntPtr.Zero
                            ? null
                            : Marshal.PtrToStringUni(info.TypeName.Buffer, info.TypeName.Length / 2);
                        withType(name, type);
                    }
                }
            }
        }
        finally
        {
            // Runs on success and on throw. The query buffer freed here may be the regrown one,
            // because the variable was reassigned.
            if (handle != IntPtr.Zero)
                NtClose(handle);
            Marshal.FreeHGlobal(buffer);
            Marshal.FreeHGlobal(pathStruct);
            Marshal.FreeHGlobal(pathBuffer);
        }
        return names;
    }

    /// <summary>
    /// Managed mirror of the native OBJECT_ATTRIBUTES passed to NtOpenDirectoryObject. Field order
    /// and types set the layout and must not change.
    /// </summary>
    private struct ObjectAttributes
    {
        public int Length;
        public IntPtr RootDirectory;
        public IntPtr ObjectName;
        public uint Attributes;
        public IntPtr SecurityDescriptor;
        public IntPtr SecurityQualityOfService;
    }

    /// <summary>
    /// The layout of one entry returned by NtQueryDirectoryObject: the object name, then its type
    /// name.
    /// </summary>
    private struct ObjectDirectoryInformation
    {
        public UnicodeString Name;
        public UnicodeString TypeName;
    }

    /// <summary>
    /// Length and MaximumLength are byte counts, and Buffer points at UTF-16 text that need not end
    /// in a terminator.
    /// </summary>
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public IntPtr Buffer;
    }
}
