using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace TeklaMcpServer.Services
{
    // One look at the running processes: each process id with its parent's id and its exe name,
    // read from a Windows tool-help snapshot.
    internal static class ProcessSnapshot
    {
        internal readonly struct Entry
        {
            public Entry(int parentPid, string exeName)
            {
                ParentPid = parentPid;
                ExeName = exeName;
            }

            public int ParentPid { get; }
            public string ExeName { get; }
        }

        private const uint SnapProcess = 0x00000002;
        private const uint ProcessQueryLimitedInformation = 0x1000;

        /// <summary>
        /// The field order and types must match the Win32 PROCESSENTRY32W layout; with
        /// CharSet.Unicode, szExeFile is marshalled as 260 wide characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ProcessEntry32
        {
            public uint dwSize;
            public uint cntUsage;
            public uint th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID;
            public uint cntThreads;
            public uint th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szExeFile;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry32 entry);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inheritHandle, int processId);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags, StringBuilder name, ref int size);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        // Every process by id. Throws when the snapshot cannot be taken.
        public static Dictionary<int, Entry> Take()
        {
            IntPtr snapshot = CreateToolhelp32Snapshot(SnapProcess, 0);
            // CreateToolhelp32Snapshot signals failure with INVALID_HANDLE_VALUE (-1), not zero.
            if (snapshot == new IntPtr(-1))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var result = new Dictionary<int, Entry>();
                // dwSize must hold the struct's size before Process32FirstW is called, or the call
                // fails.
                var entry = new ProcessEntry32 { dwSize = (uint)Marshal.SizeOf(typeof(ProcessEntry32)) };
                for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                    result[(int)entry.th32ProcessID] = new Entry((int)entry.th32ParentProcessID, entry.szExeFile);
                return result;
            }
            finally
            {
                // The snapshot handle is closed even when the enumeration throws.
                CloseHandle(snapshot);
            }
        }

        // The full path of a process's exe, or null when the process cannot be opened or read.
        public static string? ImagePath(int pid)
        {
            try
            {
                // Limited-information access is enough for QueryFullProcessImageNameW.
                IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
                // OpenProcess signals failure with zero, unlike the snapshot call.
                if (handle == IntPtr.Zero)
                    return null;
                try
                {
                    var name = new StringBuilder(1024);
                    // size is passed in as the buffer length in characters and comes back as the
                    // length written. A path longer than 1024 characters makes the call fail,
                    // which returns null.
                    int size = name.Capacity;
                    return QueryFullProcessImageNameW(handle, 0, name, ref size) ? name.ToString(0, size) : null;
                }
                finally
                {
                    CloseHandle(handle);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
