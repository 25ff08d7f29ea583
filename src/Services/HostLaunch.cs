using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Licensing;

namespace TeklaMcpServer.Services;

/// <summary>
/// The gate for the internal modes a running server starts this binary in.
///
/// A process handed such a switch is accepted only while it holds a valid hand-off:
/// a token in its environment, a readable request file carrying the same token, and a
/// parent process that is this program and the one the request records. Everything
/// else is refused with no GUI, no terms and no read of the Tekla model
/// (<see cref="Refusal(string)"/>).
/// </summary>
public static class HostLaunch
{
    /// <summary>The environment variable that carries the hand-off token.</summary>
    public const string Variable = "TEKLA_MCP_HOST_LAUNCH";

    /// <summary>Exit code of a switched process that was refused.</summary>
    public const int ExitRefused = 5;

    /// <summary>Entropy of the launch token, before hex encoding.</summary>
    private const int TokenBytes = 32;
    /// <summary>Basic information about a process, used for the parent check.</summary>
    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        IntPtr processHandle,
        int processInformationClass,
        ref PROCESS_BASIC_INFORMATION processInformation,
        int processInformationLength,
        out int returnLength);

    /// <summary>Pseudo process handle for the current process.</summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    private struct PROCESS_BASIC_INFORMATION
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public UIntPtr AffinityMask;
        public IntPtr BasePriority;
        public UIntPtr UniqueProcessId;
        public UIntPtr InheritedFromUniqueProcessId;
    }

    /// <summary>
    /// A new hand-off token: 256 bits from <see cref="RandomNumberGenerator"/>, lower-case
    /// hex.
    /// </summary>
    public static string NewToken()
    {
        // Fresh bytes from the cryptographic generator for every token; the instance is disposed
        // straight after.
        var bytes = new byte[TokenBytes];
        using (var generator = RandomNumberGenerator.Create())
        {
            generator.GetBytes(bytes);
        }

        // Each byte becomes exactly two hex digits, so 32 bytes give 64 characters, e.g. byte 10
        // gives "0a".
        var text = new StringBuilder(TokenBytes * 2);
        foreach (var b in bytes)
        {
            text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        }
        return text.ToString();
    }

    /// <summary>
    /// Whether a switched process may go on: null when it was started by a running
    /// server on its hand-off and the terms and licence gate passes, otherwise the
    /// refusal to report. No GUI, no terms, no read of the Tekla model. The caller stops
    /// on a refusal.
    /// </summary>
    public static string Refusal(string argument)
    {
        // Everything before the first '=' is the mode name used in refusals; with no '=' IndexOf
        // gives -1, Math.Max keeps the length at 0 and the name is empty.
        var name = argument.Substring(0, Math.Max(0, argument.IndexOf('='))).Trim();
        string token;
        try
        {
            // A missing variable or a failure reading it leaves the token null, which the decision
            // below refuses.
            token = EnvVars.Get(Variable);

            // The token has served once, whatever happens next: a request is never read twice.
            EnvVars.SetProcess(Variable, null);
        }
        catch (Exception)
        {
            token = null;
        }

        // Any exception from the checks or the gate is turned into a refusal carrying its type and
        // message, so a switched process never goes on after a failure here.
        try
        {
            return Refusal(name, RequestPathOf(argument), token,
                ParentProcessId(), ProcessNameOf, GateRefusal);
        }
        catch (Exception error)
        {
            return NotAServer(name) + " (" + error.GetType().Name + ": " + error.Message + ")";
        }
    }

    /// <summary>
    /// The decision of <see cref="Refusal(string)"/> with its inputs handed in. Two
    /// proofs, any miss being refusal:
    /// <list type="bullet">
    ///   <item>
    ///     the request file can be read and carries the token this process was given,
    ///     which is at least 64 characters long;
    ///   </item>
    ///   <item>
    ///     the parent process this process reports -- queried from the operating system
    ///     -- is the one the request records, and it is this program.
    ///   </item>
    /// </list>
    /// When both hold, the answer is that of <paramref name="gate"/>.
    /// </summary>
    internal static string Refusal(
        string mode,
        string requestPath,
        string environmentToken,
        int? parentPid,
        Func<int, string> processName,
        Func<string> gate)
    {
        ScriptHostRequest request;
        try
        {
            // A missing, unreadable or malformed file becomes a null request and so a refusal,
            // never an exception.
            request = JsonSerializer.Deserialize<ScriptHostRequest>(File.ReadAllText(requestPath), ScriptWire.Options);
        }
        catch (Exception)
        {
            request = null;
        }

        // The 64-character floor matches a NewToken token: 32 bytes in two hex digits each.
        if (request == null
            || string.IsNullOrEmpty(environmentToken) || environmentToken.Length < 64
            || !SameText(environmentToken, request.LaunchToken))
        {
            return NotAServer(mode);
        }

        // A null parent id never matches; the parent must both be the one recorded and carry this
        // program's name, so a match on the pid alone is not enough.
        if (parentPid != null && parentPid.Value == request.ParentProcessId
            && IsThisProgram(processName(parentPid.Value)))
        {
            return gate();
        }

        return NotAServer(mode);
    }
    /// <summary>The refusal for a switched process that no running server started.</summary>
    private static string NotAServer(string mode)
    {
        return "MibeTia: " + mode + " is an internal mode that only a running MibeTia server starts (for obdedor_run_script, a saved tool or a connection plug-in preview). Started any other way it does nothing: nothing was read from Tekla Structures and nothing was run.";
    }

    /// <summary>
    /// The first-run gate applied to a switched process: null when a valid terms
    /// acceptance and a valid licence are on file, otherwise the refusal to hand back.
    /// No GUI is opened here, ever.
    /// </summary>
    internal static string GateRefusal()
    {
        // Checked in order: terms file readable, terms accepted, licence valid; the first failure
        // is the refusal returned.
        string terms;
        var acceptance = TermsAcceptance.Load(out terms);
        if (acceptance == null)
        {
            return "MibeTia cannot start: " + terms + " Reinstall it.";
        }

        if (!TermsAcceptance.IsAccepted(acceptance))
        {
            return "MibeTia runs nothing until the terms of use (version " + acceptance.Version
                + ") are accepted on this computer; nothing was run.";
        }

        var licence = Licence.Current;
        if (!licence.Valid)
        {
            return "MibeTia has no valid licence on this computer, so nothing was run: " + licence.Reason;
        }

        return null;
    }

    /// <summary>The request file named by the switch: the text after its <c>=</c>.</summary>
    private static string RequestPathOf(string argument)
    {
        // With no '=' IndexOf gives -1 and the whole argument becomes the path; surrounding spaces
        // and quotes are stripped.
        return argument.Substring(argument.IndexOf('=') + 1).Trim().Trim('"');
    }

    private static bool SameText(string a, string b)
    {
        // Empty or different-length texts never match, so a null recorded token always refuses.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b) || a.Length != b.Length)
        {
            return false;
        }
        // Every character is compared, with no early exit, so the time taken does not depend on
        // where the first difference lies.
        var difference = 0;
        for (var i = 0; i < a.Length; i++)
        {
            difference |= a[i] ^ b[i];
        }
        return difference == 0;
    }

    /// <summary>Whether a reported parent process is the program this process was spawned by.</summary>
    private static bool IsThisProgram(string processName)
    {
        if (string.IsNullOrEmpty(processName))
        {
            return false;
        }
        // If the current process name cannot be read, mine stays null and only the program-name
        // check below can still accept.
        string mine = null;
        try
        {
            using (var process = Process.GetCurrentProcess())
            {
                mine = process.ProcessName;
            }
        }
        catch (Exception)
        {
        }

        return string.Equals(processName, mine, StringComparison.OrdinalIgnoreCase)
            || ProgramNames.IsProgramExe(processName);
    }

    /// <summary>The name of a live process by id, or null when it has gone.</summary>
    private static string ProcessNameOf(int pid)
    {
        try
        {
            using (var process = Process.GetProcessById(pid))
            {
                // A pid that has exited counts as no process, as does any lookup failure.
                return process.HasExited ? null : process.ProcessName;
            }
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The parent process id of this one, from the operating system, or null when it
    /// cannot be read.
    /// </summary>
    internal static int? ParentProcessId()
    {
        try
        {
            var pbi = new PROCESS_BASIC_INFORMATION();
            // Information class 0 asks for the basic information; a non-zero status means the
            // query failed and the parent is unknown.
            var queried = NtQueryInformationProcess(
                GetCurrentProcess(), 0, ref pbi, Marshal.SizeOf(typeof(PROCESS_BASIC_INFORMATION)), out _);
            // The parent pid field is pointer-sized and is narrowed to int here.
            return queried == 0 ? (int?)pbi.InheritedFromUniqueProcessId.ToUInt64() : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
