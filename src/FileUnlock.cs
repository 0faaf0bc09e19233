/*
 * Provides the pieces a file-unlock tool uses to find out what holds a file. TokenInfo enables the
 * debug privilege and names the process integrity level. RestartManager asks the Windows Restart
 * Manager which processes use a list of files. ShellWindows lists open Explorer folder windows
 * through the Shell.Application COM object, and RemoteReader reads pointers, integers and
 * UNICODE_STRING values out of another process. Holder, ExplorerWin, ScanResult, RmHit and
 * VerifyResult carry results between these helpers. The queries mostly report failure by returning
 * an empty list, zero, false, null or a fallback string rather than throwing, so a failed query
 * often looks like an empty answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace FileUnlock
{
    internal static class TokenInfo
    {
        /// <summary>
        /// Turns on SeDebugPrivilege in the current process token and returns true only when it was
        /// actually enabled. The token is opened with TOKEN_ADJUST_PRIVILEGES (0x20) and
        /// TOKEN_QUERY (0x08), and once opened it is closed in finally on every path.
        /// </summary>
        public static bool EnableDebugPrivilege()
        {
            IntPtr token;
            if (!Native.OpenProcessToken(Native.GetCurrentProcess(), 0x0020u | 0x0008u, out token))
            {
                return false;
            }
            try
            {
                Native.LUID luid;
                if (!Native.LookupPrivilegeValue(null, "SeDebugPrivilege", out luid))
                {
                    return false;
                }
                Native.TOKEN_PRIVILEGES tp = new Native.TOKEN_PRIVILEGES();
                tp.PrivilegeCount = 1;
                tp.Luid = luid;
                // 2 is SE_PRIVILEGE_ENABLED; the single LUID entry matches PrivilegeCount = 1.
                tp.Attributes = 2;
                if (!Native.AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero))
                {
                    return false;
                }
                // AdjustTokenPrivileges returns true even when the token does not hold the
                // privilege (ERROR_NOT_ALL_ASSIGNED), so success also needs the last error to be
                // 0; a token lacking the privilege therefore gets false here.
                return Marshal.GetLastWin32Error() == 0;
            }
            finally
            {
                Native.CloseHandle(token);
            }
        }

        /// <summary>
        /// Reads the mandatory integrity label of the current process and turns its RID into a
        /// name, returning the same fallback text when any step fails.
        /// </summary>
        public static string IntegrityLevel()
        {
            IntPtr token;
            if (!Native.OpenProcessToken(Native.GetCurrentProcess(), 0x0008u, out token))
            {
                return "未知";
            }
            try
            {
                int needed;
                // Class 25 is TokenIntegrityLevel; this call with a zero-length buffer is expected
                // to fail and only reports the size needed.
                Native.GetTokenInformation(token, 25, IntPtr.Zero, 0, out needed);
                if (needed <= 0)
                {
                    return "未知";
                }
                IntPtr buf = Marshal.AllocHGlobal(needed);
                try
                {
                    if (!Native.GetTokenInformation(token, 25, buf, needed, out needed))
                    {
                        return "未知";
                    }
                    // The buffer starts with a TOKEN_MANDATORY_LABEL whose first field points to
                    // the label SID; that SID lies inside buf, so it must be read before buf is
                    // freed.
                    IntPtr sid = Marshal.ReadIntPtr(buf);
                    if (sid == IntPtr.Zero)
                    {
                        return "未知";
                    }
                    IntPtr countPtr = Native.GetSidSubAuthorityCount(sid);
                    if (countPtr == IntPtr.Zero)
                    {
                        return "未知";
                    }
                    int count = Marshal.ReadByte(countPtr);
                    if (count <= 0)
                    {
                        return "未知";
                    }
                    // The integrity RID is the last sub-authority of the label SID, hence index
                    // count - 1.
                    IntPtr last = Native.GetSidSubAuthority(sid, (uint)(count - 1));
                    if (last == IntPtr.Zero)
                    {
                        return "未知";
                    }
                    uint rid = (uint)Marshal.ReadInt32(last);
                    switch (rid)
                    {
                        case 0x0000: return "Untrusted";
                        case 0x1000: return "Low";
                        case 0x2000: return "Medium";
                        case 0x3000: return "High";
                        case 0x4000: return "System";
                        // A RID outside the table is shown in hex, e.g. 0x2100 becomes "0x2100".
                        default: return "0x" + rid.ToString("X");
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(buf);
                }
            }
            finally
            {
                Native.CloseHandle(token);
            }
        }
    }

    /// <summary>
    /// One process found holding the target, merged from several sources; Kinds records which
    /// checks reported it and Detail keeps sample evidence.
    /// </summary>
    internal sealed class Holder
    {
        public int Pid;
        public string Name = "";
        public string ExePath = "";
        public string Title = "";
        public int WindowCount;
        public int HandleCount;
        public string ServiceName = "";
        public bool Killable = true;
        public bool Critical;
        public readonly List<string> Kinds = new List<string>();
        public readonly List<string> Detail = new List<string>();

        public bool IsExplorer
        {
            get { return string.Equals(Name, "explorer.exe", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Adds a source label only once, so Kinds stays free of duplicates and in first-seen
        /// order.
        /// </summary>
        public void AddKind(string kind)
        {
            if (!Kinds.Contains(kind))
            {
                Kinds.Add(kind);
            }
        }

        public void AddDetail(string text)
        {
            // Keeps at most 8 distinct lines so a process with many matching handles does not
            // flood the report; the ninth and later lines are dropped silently.
            if (Detail.Count < 8 && !Detail.Contains(text))
            {
                Detail.Add(text);
            }
        }
    }

    internal sealed class ExplorerWin
    {
        public IntPtr Hwnd;
        public int Pid;
        public string Path = "";
    }

    /// <summary>
    /// Collects everything one scan of a file or folder produced; Error with ErrorText and
    /// StackTrace record a failed scan.
    /// </summary>
    internal sealed class ScanResult
    {
        public string Target = "";
        public bool IsFolder;
        public bool IsAdmin;
        public bool Error;
        public string ErrorText = "";
        public List<string> Files = new List<string>();
        public List<Holder> Holders = new List<Holder>();
        public List<ExplorerWin> Windows = new List<ExplorerWin>();
        public List<string> Notes = new List<string>();
        public long ElapsedMs;
        public string Integrity = "";
        public string StackTrace = "";
        public string HandleStatus = "";
        public long HandlesScanned;
    }

    /// <summary>
    /// Result of checking the target files one by one, sorted into three lists.
    /// </summary>
    internal sealed class VerifyResult
    {
        public List<string> Locked = new List<string>();
        public List<string> Denied = new List<string>();
        public List<string> Unknown = new List<string>();
        public int Checked;

        /// <summary>
        /// Only Locked and Unknown block modification; Denied does not. With nothing checked all
        /// lists are empty and this is true.
        /// </summary>
        public bool CanModify
        {
            get { return Locked.Count == 0 && Unknown.Count == 0; }
        }
    }

    /// <summary>
    /// One process reported by the Restart Manager; AppType is the raw RM_APP_TYPE value.
    /// </summary>
    internal sealed class RmHit
    {
        public int Pid;
        public string AppName = "";
        public string ServiceName = "";
        public int AppType;
    }

    internal static class RestartManager
    {
        /// <summary>
        /// Fixed name lengths from the Restart Manager API; the struct below adds 1 to each for the
        /// terminating null so the marshalled layout matches RM_PROCESS_INFO.
        /// </summary>
        private const int CCH_RM_MAX_APP_NAME = 255;
        private const int CCH_RM_MAX_SVC_NAME = 63;

        /// <summary>
        /// Pairs a PID with the process start time so a reused PID can be told apart; only the PID
        /// is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RM_UNIQUE_PROCESS
        {
            public int dwProcessId;
            public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)]
            public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)]
            public string strServiceShortName;
            public int ApplicationType;
            public uint AppStatus;
            public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)]
            public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmStartSession(out uint sessionHandle, int sessionFlags, string sessionKey);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmEndSession(uint sessionHandle);

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        private static extern int RmRegisterResources(uint sessionHandle, uint fileCount,
            string[] fileNames, uint applicationCount, RM_UNIQUE_PROCESS[] applications,
            uint serviceCount, string[] serviceNames);

        [DllImport("rstrtmgr.dll")]
        private static extern int RmGetList(uint sessionHandle, out uint processesNeeded,
            ref uint processCount, [In, Out] RM_PROCESS_INFO[] affectedApps, ref uint rebootReasons);

        /// <summary>
        /// Asks the Restart Manager which processes and services have any of the files open. A
        /// session is started with a fresh GUID key and the files are registered. RmGetList is then
        /// called twice: first with no array to learn the count, then with an array of that size.
        /// Any non-zero return code yields an empty list instead of an exception, and once a
        /// session exists it is ended in finally.
        /// </summary>
        public static List<RmHit> Query(List<string> files)
        {
            List<RmHit> result = new List<RmHit>();
            if (files == null || files.Count == 0)
            {
                return result;
            }
            uint session;
            string key = Guid.NewGuid().ToString();
            if (RmStartSession(out session, 0, key) != 0)
            {
                return result;
            }
            try
            {
                if (RmRegisterResources(session, (uint)files.Count, files.ToArray(), 0, null, 0, null) != 0)
                {
                    return result;
                }
                uint needed = 0;
                uint count = 0;
                uint reasons = 0;
                int rc = RmGetList(session, out needed, ref count, null, ref reasons);
                // 234 is ERROR_MORE_DATA, the normal answer to the sizing call when any process is
                // found; a return of 0 here means no process holds the files. If another process
                // opens a file between the two calls, the second call can return 234 again and
                // nothing is added.
                if (rc == 234 && needed > 0)
                {
                    RM_PROCESS_INFO[] infos = new RM_PROCESS_INFO[needed];
                    count = needed;
                    rc = RmGetList(session, out needed, ref count, infos, ref reasons);
                    if (rc == 0)
                    {
                        // count is the number of entries actually filled; the check against
                        // infos.Length also keeps a larger count from running past the array.
                        for (int i = 0; i < count && i < infos.Length; i++)
                        {
                            RmHit hit = new RmHit();
                            hit.Pid = infos[i].Process.dwProcessId;
                            hit.AppName = infos[i].strAppName ?? "";
                            hit.ServiceName = infos[i].strServiceShortName ?? "";
                            hit.AppType = infos[i].ApplicationType;
                            result.Add(hit);
                        }
                    }
                }
            }
            finally
            {
                RmEndSession(session);
            }
            return result;
        }
    }

    internal static class ShellWindows
    {
        /// <summary>
        /// Lists open Shell windows that show a file-system folder, calling the Shell.Application
        /// COM object through late-bound reflection. Each window is read inside its own try, so a
        /// window that fails any step is skipped without losing the others. A failure in the outer
        /// setup returns whatever was collected, often an empty list.
        /// </summary>
        public static List<ExplorerWin> Query()
        {
            List<ExplorerWin> list = new List<ExplorerWin>();
            try
            {
                Type shellType = Type.GetTypeFromProgID("Shell.Application");
                if (shellType == null)
                {
                    return list;
                }
                object shell = Activator.CreateInstance(shellType);
                object windows = shellType.InvokeMember("Windows", BindingFlags.GetProperty, null, shell, null);
                if (windows == null)
                {
                    return list;
                }
                Type winColType = windows.GetType();
                int count = Convert.ToInt32(winColType.InvokeMember("Count", BindingFlags.GetProperty, null, windows, null));
                for (int i = 0; i < count; i++)
                {
                    try
                    {
                        object item = winColType.InvokeMember("Item", BindingFlags.InvokeMethod, null, windows, new object[] { i });
                        if (item == null)
                        {
                            continue;
                        }
                        Type itemType = item.GetType();
                        // Windows whose Document has no Folder, or whose folder item has no Path,
                        // are skipped by the null checks below.
                        object doc = itemType.InvokeMember("Document", BindingFlags.GetProperty, null, item, null);
                        if (doc == null)
                        {
                            continue;
                        }
                        Type docType = doc.GetType();
                        object folder = docType.InvokeMember("Folder", BindingFlags.GetProperty, null, doc, null);
                        if (folder == null)
                        {
                            continue;
                        }
                        object folderSelf = folder.GetType().InvokeMember("Self", BindingFlags.GetProperty, null, folder, null);
                        if (folderSelf == null)
                        {
                            continue;
                        }
                        string path = Convert.ToString(folderSelf.GetType().InvokeMember("Path", BindingFlags.GetProperty, null, folderSelf, null));
                        if (string.IsNullOrEmpty(path))
                        {
                            continue;
                        }
                        ExplorerWin win = new ExplorerWin();
                        win.Path = path;
                        try
                        {
                            // Convert.ToInt32 throws if the HWND value does not fit in an int; the
                            // empty catch then leaves Hwnd as zero and the window is still listed.
                            int hwnd = Convert.ToInt32(itemType.InvokeMember("HWND", BindingFlags.GetProperty, null, item, null));
                            win.Hwnd = new IntPtr(hwnd);
                        }
                        catch
                        {
                        }
                        uint pid = 0;
                        if (win.Hwnd != IntPtr.Zero)
                        {
                            Native.GetWindowThreadProcessId(win.Hwnd, out pid);
                        }
                        // Pid stays 0 when the window handle is unknown or
                        // GetWindowThreadProcessId finds no owner.
                        win.Pid = (int)pid;
                        list.Add(win);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        /// <summary>
        /// Returns the ID of the first process named explorer in the order GetProcessesByName
        /// gives, or 0 when none runs or the lookup throws; with several Explorer processes the
        /// pick is arbitrary.
        /// </summary>
        public static int FirstExplorerPid()
        {
            try
            {
                Process[] procs = Process.GetProcessesByName("explorer");
                if (procs.Length > 0)
                {
                    return procs[0].Id;
                }
            }
            catch
            {
            }
            return 0;
        }
    }

    /// <summary>
    /// Reads small blocks of another process's memory into one 1024-byte unmanaged buffer. The
    /// process handle is borrowed: Dispose frees only the buffer, so the caller keeps ownership of
    /// the handle. Every read overwrites the same buffer, so each helper decodes its value before
    /// the next read.
    /// </summary>
    internal sealed class RemoteReader : IDisposable
    {
        private readonly IntPtr _process;
        private IntPtr _buffer;

        public RemoteReader(IntPtr process)
        {
            _process = process;
            _buffer = Marshal.AllocHGlobal(1024);
        }

        public void Dispose()
        {
            if (_buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = IntPtr.Zero;
            }
        }

        public bool Read(IntPtr address, int size)
        {
            // Refuses a null address and any size outside 1 to 1024 bytes, so a read can never run
            // past the buffer.
            if (address == IntPtr.Zero || size <= 0 || size > 1024)
            {
                return false;
            }
            IntPtr read;
            // The byte count actually read is ignored; success rests on the Win32 return value
            // alone.
            return Native.ReadProcessMemory(_process, address, _buffer, (IntPtr)size, out read);
        }

        public IntPtr ReadPointer(IntPtr address)
        {
            // Reads a pointer of this process's own width (IntPtr.Size); a failed read yields
            // IntPtr.Zero, which looks the same as a stored null pointer.
            if (!Read(address, IntPtr.Size))
            {
                return IntPtr.Zero;
            }
            return Marshal.ReadIntPtr(_buffer);
        }

        public uint ReadUInt32(IntPtr address)
        {
            // A failed read returns 0, which callers cannot tell apart from a stored zero.
            if (!Read(address, 4))
            {
                return 0;
            }
            return (uint)Marshal.ReadInt32(_buffer);
        }

        /// <summary>
        /// Decodes a UNICODE_STRING at address: a 16-bit byte length and a 16-bit maximum length,
        /// then the buffer pointer at offset 4 in the 32-bit layout or at offset 8 after padding in
        /// the 64-bit layout, which gives header sizes of 8 and 16.
        /// </summary>
        public string ReadUnicodeString(IntPtr address, bool is32Bit)
        {
            int headerSize = is32Bit ? 8 : 16;
            if (!Read(address, headerSize))
            {
                return null;
            }
            int len = Marshal.ReadInt16(_buffer, 0);
            // len counts bytes. Values below 2 are refused, including the negative values read
            // when the 16-bit field exceeds 32767. Read itself refuses more than 1024 bytes, so a
            // string longer than 512 characters also returns null despite the 4096 limit here.
            if (len < 2 || len > 4096)
            {
                return null;
            }
            IntPtr data = is32Bit ? (IntPtr)Marshal.ReadInt32(_buffer, 4) : Marshal.ReadIntPtr(_buffer, 8);
            if (data == IntPtr.Zero)
            {
                return null;
            }
            if (!Read(data, len))
            {
                return null;
            }
            // UTF-16 uses two bytes per unit, e.g. len 20 gives 10 characters; the length comes
            // from the header, so the data need not end with a null.
            return Marshal.PtrToStringUni(_buffer, len / 2);
        }
    }
}
