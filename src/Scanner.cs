/*
 * Finds which processes keep a given file or folder in use and returns them in a ScanResult, along
 * with notes for the user. Scan normalizes the path, lists the files to look up (at most 4000 for
 * a folder), then runs several probes: open Explorer windows, the Restart Manager, each process's
 * working directory and, when deep is set, the system handle table. Every probe adds to one shared
 * dictionary of Holder objects keyed by process id. GetHolder is the only place a Holder is
 * created, so its process info and critical flag are set once, and later probes only add kinds and
 * details. At the end, holders get their final kinds and killable flags and are sorted for
 * display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace FileUnlock
{
    internal static class Scanner
    {
        /// <summary>
        /// Lower-case process names without ".exe". GetHolder lower-cases a holder's name, strips
        /// ".exe" and looks for an exact match here. A match marks the holder Critical, and Scan
        /// then makes it unkillable.
        /// </summary>
        public static readonly string[] ProtectedNames = new string[]
        {
            "system", "idle", "registry", "smss", "csrss", "wininit", "winlogon",
            "services", "lsass", "lsaiso", "svchost", "dwm", "fontdrvhost",
            "sihost", "logonui", "audiodg", "memory compression", "secure system"
        };

        /// <summary>
        /// If the identity or role lookup throws, the result is false, so a failure reads as not
        /// elevated.
        /// </summary>
        public static bool IsAdmin()
        {
            try
            {
                using (var wi = WindowsIdentity.GetCurrent())
                {
                    return new WindowsPrincipal(wi).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Example: the input with spaces and quotes around C:\Data\ is trimmed, unquoted, trimmed
        /// again, made absolute by GetFullPath and stripped of its trailing separator, giving
        /// "C:\Data". Empty or blank input throws ArgumentException, and GetFullPath can throw on
        /// malformed paths, so every caller wraps this in try/catch.
        /// </summary>
        public static string NormalizePath(string path)
        {
            string p = (path ?? "").Trim();
            // The length check of more than 1 stops a lone quote character from being cut to a
            // negative-length substring.
            if (p.Length > 1 && p[0] == '"' && p[p.Length - 1] == '"') p = p.Substring(1, p.Length - 2);
            p = p.Trim();
            if (p.Length == 0) throw new ArgumentException("路径为空");
            p = Path.GetFullPath(p);
            // Paths of three characters or fewer, such as "C:\", keep their separator, so a drive
            // root still ends with one, as IsSameOrUnder expects.
            if (p.Length > 3) p = p.TrimEnd('\\', '/');
            return p;
        }

        /// <summary>
        /// Both paths are expected in NormalizePath form. The separator check keeps "C:\foobar"
        /// from counting as under "C:\foo"; a drive root such as "C:\" already ends with one.
        /// </summary>
        public static bool IsSameOrUnder(string candidate, string root)
        {
            if (string.Equals(candidate, root, StringComparison.OrdinalIgnoreCase)) return true;
            if (candidate.Length <= root.Length) return false;
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return false;
            if (root.EndsWith("\\") || root.EndsWith("/")) return true;
            return candidate[root.Length] == '\\' || candidate[root.Length] == '/';
        }

        /// <summary>
        /// Converts paths returned by GetFinalPathNameByHandle into the form NormalizePath gives,
        /// so they can be compared with the target: "\\?\C:\x" becomes "C:\x" and
        /// "\\?\UNC\srv\share" becomes "\\srv\share". The UNC test must come first, because that
        /// prefix also starts with "\\?\".
        /// </summary>
        public static string StripDevicePrefix(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) return @"\\" + path.Substring(8);
            if (path.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase)) return path.Substring(4);
            if (path.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase)) return path.Substring(4);
            return path;
        }

        public static ScanResult Scan(string path, bool deep, CancellationToken token, Action<string> progress)
        {
            var res = new ScanResult();
            // Admin state, integrity level and the debug-privilege attempt are recorded before the
            // path is checked, so even an error result carries them.
            res.IsAdmin = IsAdmin();
            res.Integrity = TokenInfo.IntegrityLevel();
            bool dbg = TokenInfo.EnableDebugPrivilege();
            var sw = Stopwatch.StartNew();

            // A bad path is reported through Error and ErrorText instead of an exception. Only
            // cancellation leaves Scan as an exception.
            try { res.Target = NormalizePath(path); }
            catch (Exception ex)
            {
                res.Error = true;
                res.ErrorText = "路径无效：" + ex.Message;
                return res;
            }
            if (!Directory.Exists(res.Target) && !File.Exists(res.Target))
            {
                res.Error = true;
                res.ErrorText = "找不到这个文件或文件夹（可能已经被移走、改名或删除了）";
                return res;
            }
            // A file target becomes the single entry in Files. A folder target lists its files
            // recursively.
            res.IsFolder = Directory.Exists(res.Target);

            // 收集目标文件列表（文件夹→枚举子文件）
            if (res.IsFolder)
            {
                try
                {
                    // The enumeration is lazy. An access or IO error raised partway through keeps
                    // the files already added, and the catch blocks only add a note.
                    foreach (var f in Directory.EnumerateFiles(res.Target, "*", SearchOption.AllDirectories))
                    {
                        ThrowIfCancelled(token);
                        res.Files.Add(f);
                        // The 4000 cap also limits the Restart Manager to at most 8 batches of
                        // 500.
                        if (res.Files.Count >= 4000) { res.Notes.Add("文件数量超过 4000 个，只登记前 4000 个文件用于查询（文件夹本身仍会检查）"); break; }
                    }
                }
                catch (UnauthorizedAccessException) { res.Notes.Add("有子文件夹没有访问权限，列举文件在此中断，其后的文件未登记"); }
                catch (IOException) { res.Notes.Add("有子文件夹读取失败，列举文件在此中断，其后的文件未登记"); }
                res.Notes.Add("文件夹内共有 " + res.Files.Count + " 个文件参与检查");
            }
            else res.Files.Add(res.Target);

            AddEnvironmentNotes(res);
            if (!dbg) res.Notes.Add("未能启用调试权限（SeDebugPrivilege）：部分进程持有的句柄可能看不到，完整排查请点“管理员权限重启”。");

            // Shared by every probe below. The key is the process id, so one process found by
            // several probes ends up as a single holder.
            var map = new Dictionary<int, Holder>();
            Progress(progress, "正在检查资源管理器窗口…");
            ScanExplorerWindows(res, map);
            Progress(progress, "正在通过系统接口查询谁打开了这些文件…");
            ScanRestartManager(res, map, token);
            Progress(progress, "正在检查各程序的工作目录…");
            ScanCurrentDirectories(res, map, token);
            // For a folder the handle scan runs even with no files, because handles on the folder
            // itself can still match.
            if (deep && (res.Files.Count > 0 || res.IsFolder))
            {
                Progress(progress, "正在深度扫描系统句柄（可能需要几秒）…");
                ScanHandles(res, map, token, progress);
            }

            // Runs after all probes because ScanCurrentDirectories and ScanHandles reassign
            // Killable. Applying the Critical and Explorer rules here makes them override anything
            // a probe set.
            foreach (var h in map.Values)
            {
                if (h.HandleCount > 0) h.AddKind("文件句柄");
                if (h.ServiceName.Length > 0) h.AddKind("系统服务");
                if (h.Critical) h.Killable = false;
                if (h.IsExplorer) h.Killable = false; // 资源管理器单独做重启
            }
            res.Holders = map.Values.OrderBy(h => KindRank(h)).ThenBy(h => h.Name).ToList();
            if (res.Holders.Count == 0)
            {
                res.Notes.Add("没有发现占用者。如果此时仍然无法移动/删除，最常见是资源管理器自身的预览/缩略图缓存——试试“重启资源管理器”，或者关掉预览窗格后再移动。");
            }
            if (!res.IsAdmin) res.Notes.Add("当前不是管理员权限：以 SYSTEM 身份运行的服务、其他用户下的进程可能看不到。若查不到占用者，请点“管理员权限重启”再扫描一次。");

            sw.Stop();
            res.ElapsedMs = sw.ElapsedMilliseconds;
            // Checked once more at the end, so a cancel that arrives during the last probe
            // discards the result instead of returning it.
            ThrowIfCancelled(token);
            return res;
        }

        /// <summary>
        /// Lower ranks sort first, and the first matching test wins. For example, a process with
        /// both an Explorer window and file handles ranks 2. A holder found only by the Restart
        /// Manager ranks 5.
        /// </summary>
        private static int KindRank(Holder h)
        {
            if (!h.Killable && h.IsExplorer) return 1;          // 资源管理器 - 需要重启
            if (h.Kinds.Contains("资源管理器窗口")) return 2;    // 资源管理器窗口
            if (h.Kinds.Contains("文件句柄")) return 3;
            if (h.Kinds.Contains("当前目录")) return 4;
            return 5;
        }

        private static void ThrowIfCancelled(CancellationToken token)
        {
            if (token.IsCancellationRequested) throw new OperationCanceledException(token);
        }

        private static void Progress(Action<string> progress, string message)
        {
            if (progress != null) progress(message);
        }

        /// <summary>
        /// Adds hints that do not depend on finding holders: up to five Office/WPS lock-file names,
        /// whether the target is under the OneDrive folder, whether it is a UNC path, and whether
        /// it carries a reparse point. Failures while reading the variable or the attributes are
        /// swallowed, because these are hints only.
        /// </summary>
        private static void AddEnvironmentNotes(ScanResult res)
        {
            var lockNames = new List<string>();
            foreach (var f in res.Files)
            {
                string name = Path.GetFileName(f);
                if (name.StartsWith("~$") || name.StartsWith(".~lock")) lockNames.Add(name);
                // Stops the walk over Files after five names, so a large folder adds at most five
                // names to the note.
                if (lockNames.Count >= 5) break;
            }
            if (lockNames.Count > 0) res.Notes.Add("发现 Office/WPS 临时锁文件：" + string.Join("、", lockNames.ToArray()) + "（若程序已关闭，这些文件可直接删除，它们不影响内容）");

            string od = Environment.GetEnvironmentVariable("OneDrive");
            if (!string.IsNullOrEmpty(od))
            {
                try
                {
                    string n = Path.GetFullPath(od).TrimEnd('\\');
                    if (res.Target.StartsWith(n, StringComparison.OrdinalIgnoreCase)) res.Notes.Add("目标位于 OneDrive 同步目录内：OneDrive.exe 或云端同步也可能占用文件");
                }
                catch { }
            }
            // After NormalizePath, a leading double backslash can only mean a UNC network path.
            if (res.Target.StartsWith(@"\\")) res.Notes.Add("目标是网络路径：网络断开、服务器响应慢也会表现成“被占用”");
            try
            {
                var attr = File.GetAttributes(res.Target);
                if ((attr & FileAttributes.ReparsePoint) != 0) res.Notes.Add("目标带“重解析点”属性（可能是 OneDrive 占位文件或目录链接）");
            }
            catch { }
        }

        /// <summary>
        /// Creates a holder the first time a pid is seen and returns that same object on every
        /// later call. Example: the name "Svchost.exe" is lowered and stripped to "svchost", which
        /// matches ProtectedNames, so Critical becomes true. A holder named "PID n" after a failed
        /// lookup never matches.
        /// </summary>
        private static Holder GetHolder(Dictionary<int, Holder> map, int pid)
        {
            Holder h;
            if (!map.TryGetValue(pid, out h))
            {
                h = new Holder();
                h.Pid = pid;
                // Must run before the Critical test, because that test reads Name, which this call
                // sets.
                FillProcessInfo(h);
                string nm = h.Name.ToLowerInvariant();
                if (nm.EndsWith(".exe")) nm = nm.Substring(0, nm.Length - 4);
                h.Critical = ProtectedNames.Contains(nm);
                // A process whose info could not be read stays unkillable.
                h.Killable = h.Killable && !h.Critical && !h.IsExplorer;
                map[pid] = h;
            }
            return h;
        }

        /// <summary>
        /// If the whole lookup fails, for instance because the process has exited, the name becomes
        /// "PID n" and Killable is cleared. Title and MainModule are read in separate try blocks,
        /// so either can fail without losing the name. The image path then falls back to
        /// GetImagePath, which needs only limited query rights.
        /// </summary>
        private static void FillProcessInfo(Holder h)
        {
            try
            {
                var p = Process.GetProcessById(h.Pid);
                h.Name = p.ProcessName + ".exe";
                try { h.Title = p.MainWindowTitle; } catch { }
                try { h.ExePath = p.MainModule.FileName; } catch { }
                if (string.IsNullOrEmpty(h.ExePath)) h.ExePath = GetImagePath(h.Pid);
            }
            catch
            {
                h.Name = "PID " + h.Pid;
                h.Killable = false;
            }
        }

        /// <summary>
        /// Returns an empty string rather than null on any failure, to match how ExePath is tested
        /// in FillProcessInfo. The buffer holds 1024 characters, and size passes that capacity to
        /// QueryFullProcessImageName.
        /// </summary>
        private static string GetImagePath(int pid)
        {
            IntPtr hp = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
            if (hp == IntPtr.Zero) return "";
            try
            {
                var sb = new StringBuilder(1024);
                int size = sb.Capacity;
                return Native.QueryFullProcessImageName(hp, 0, sb, ref size) ? sb.ToString() : "";
            }
            finally { Native.CloseHandle(hp); }
        }

        /// <summary>
        /// Compares each open shell window's folder with the target. For a file target only an
        /// exact match counts; for a folder target any window at or under it counts. Each match is
        /// added to res.Windows and marks its holder unkillable.
        /// </summary>
        private static void ScanExplorerWindows(ScanResult res, Dictionary<int, Holder> map)
        {
            var raw = new List<ExplorerWin>();
            // The shell query runs on its own STA thread. The wait is capped at 5 s so a hung
            // shell cannot stall the scan; a query that is late is not read, since it may still be
            // adding to the list.
            var th = new Thread(() => { raw.AddRange(ShellWindows.Query()); });
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
            // Join returns false on timeout, and an empty list is used in that case.
            var windows = th.Join(5000) ? raw : new List<ExplorerWin>();
            int explPid = 0;
            foreach (var w in windows)
            {
                if (string.IsNullOrEmpty(w.Path)) continue;
                string p;
                try { p = NormalizePath(w.Path); } catch { continue; }
                bool exact = string.Equals(p, res.Target, StringComparison.OrdinalIgnoreCase);
                bool under = res.IsFolder && IsSameOrUnder(p, res.Target);
                if (!(exact || under)) continue;
                // A window without a pid is assigned to the first Explorer process. That pid is
                // looked up at most once per scan and reused. If the lookup returns 0, the next
                // such window looks it up again.
                if (w.Pid == 0)
                {
                    if (explPid == 0) explPid = ShellWindows.FirstExplorerPid();
                    w.Pid = explPid;
                }
                var win = new ExplorerWin { Hwnd = w.Hwnd, Pid = w.Pid, Path = p };
                res.Windows.Add(win);
                var h = GetHolder(map, w.Pid);
                h.AddKind("资源管理器窗口");
                h.WindowCount++;
                h.AddDetail(exact ? "资源管理器窗口正打开此文件夹" : "资源管理器窗口打开其子文件夹：" + p);
                h.Killable = false;
            }
        }

        private static void ScanRestartManager(ScanResult res, Dictionary<int, Holder> map, CancellationToken token)
        {
            // Files are queried in slices of 500. For example, 1203 files give the ranges 0–499,
            // 500–999 and 1000–1202. If one batch throws, it is skipped and the remaining batches
            // still run.
            if (res.Files.Count == 0) return;
            // RM 按批查询，每批最多 500 个文件
            for (int i = 0; i < res.Files.Count; i += 500)
            {
                ThrowIfCancelled(token);
                var batch = new List<string>();
                int end = Math.Min(i + 500, res.Files.Count);
                for (int j = i; j < end; j++) batch.Add(res.Files[j]);
                List<RmHit> hits;
                try { hits = RestartManager.Query(batch); }
                catch { continue; }
                foreach (var hit in hits)
                {
                    // Hits with process id 4 or lower are dropped and never get a holder.
                    if (hit.Pid <= 4) continue;
                    var h = GetHolder(map, hit.Pid);
                    h.AddKind("打开文件");
                    // The first service name seen for a process is kept. Each hit still names its
                    // own service in the detail line.
                    if (h.ServiceName.Length == 0 && !string.IsNullOrEmpty(hit.ServiceName)) h.ServiceName = hit.ServiceName;
                    string desc = string.IsNullOrEmpty(hit.AppName) ? h.Name : hit.AppName;
                    string extra = string.IsNullOrEmpty(hit.ServiceName) ? "" : "（服务：" + hit.ServiceName + "）";
                    h.AddDetail("系统登记为正在使用这些文件：" + desc + extra);
                }
            }
        }

        /// <summary>
        /// Runs only for folder targets. It reads every other process's working directory and
        /// records processes whose directory is at or under the target. Cancellation is checked
        /// when idx reaches 32, 64, 96 and so on, because (++idx &amp; 31) is zero only at
        /// multiples of 32.
        /// </summary>
        private static void ScanCurrentDirectories(ScanResult res, Dictionary<int, Holder> map, CancellationToken token)
        {
            if (!res.IsFolder) return;
            Process[] procs;
            try { procs = Process.GetProcesses(); }
            catch { return; }
            int idx = 0;
            foreach (var p in procs)
            {
                if ((++idx & 31) == 0) ThrowIfCancelled(token);
                int pid;
                try { pid = p.Id; } catch { continue; }
                if (pid <= 4 || pid == (int)Native.GetCurrentProcessId()) continue;
                string cwd = GetCurrentDirectory(pid);
                if (string.IsNullOrEmpty(cwd)) continue;
                try { cwd = NormalizePath(cwd); } catch { continue; }
                if (!IsSameOrUnder(cwd, res.Target)) continue;
                var h = GetHolder(map, pid);
                h.AddKind("当前目录");
                h.AddDetail("程序的工作目录在此文件夹内：" + cwd);
                // Being found through its working directory makes a process killable unless it is
                // critical or Explorer.
                h.Killable = !h.Critical && !h.IsExplorer;
            }
        }

        /// <summary>
        /// Follows the target process's PEB to its process parameters and reads the
        /// CurrentDirectory string. Every failure returns null, which ScanCurrentDirectories skips.
        /// The nested finally blocks release the reader, both unmanaged buffers and the process
        /// handle on every path, including the early returns.
        /// </summary>
        private static string GetCurrentDirectory(int pid)
        {
            // 需要 PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_VM_READ
            IntPtr hp = Native.OpenProcess(Native.PROCESS_QUERY_LIMITED_INFORMATION | Native.PROCESS_VM_READ, false, pid);
            if (hp == IntPtr.Zero) return null;
            try
            {
                IntPtr pbi = Marshal.AllocHGlobal(64);
                try
                {
                    int retLen;
                    if (Native.NtQueryInformationProcess(hp, 0, pbi, 6 * IntPtr.Size, out retLen) != 0) return null; // PBI 为 6 个指针宽：64 位 48 字节，32 位 24 字节
                    // PebBaseAddress is the second field of the basic information block, one
                    // pointer past the start.
                    IntPtr peb = Marshal.ReadIntPtr(pbi, IntPtr.Size);
                    if (peb == IntPtr.Zero) return null;
                    var rd = new RemoteReader(hp);
                    try
                    {
                        // When this process is 64-bit, the target may be a 32-bit WOW64 process.
                        // Such a process reports a non-zero 32-bit PEB address; a native 64-bit
                        // process reports zero and falls through to the 64-bit layout below.
                        if (IntPtr.Size == 8)
                        {
                            // 先尝试 PEB32（目标是 32 位进程：Wow64 PEB 指针，RTL_USER_PROCESS_PARAMETERS32，路径在偏移 36）
                            IntPtr pw = Marshal.AllocHGlobal(8);
                            try
                            {
                                if (Native.NtQueryInformationProcess(hp, 26, pw, 8, out retLen) == 0) // 26 = ProcessWow64Information
                                {
                                    IntPtr wpeb = Marshal.ReadIntPtr(pw);
                                    if (wpeb != IntPtr.Zero)
                                    {
                                        // Pointers inside a 32-bit PEB are 4 bytes wide, so the
                                        // field is read as UInt32 instead of a native pointer.
                                        long up = rd.ReadUInt32(wpeb + 0x10); // PEB32.ProcessParameters
                                        if (up != 0)
                                        {
                                            return rd.ReadUnicodeString((IntPtr)up + 0x24, true); // CurrentDirectory @36
                                        }
                                    }
                                }
                            }
                            finally { Marshal.FreeHGlobal(pw); }

                            // 再尝试 PEB64（64 位进程：ProcessParameters 在偏移 32，_CURDIR @56）
                            IntPtr up64 = rd.ReadPointer(peb + 0x20);
                            if (up64 == IntPtr.Zero) return null;
                            return rd.ReadUnicodeString(up64 + 0x38, false);
                        }
                        // 32 位当前进程只会调用到这里：
                        IntPtr up32 = rd.ReadPointer(peb + 0x10);
                        if (up32 == IntPtr.Zero) return null;
                        return rd.ReadUnicodeString(up32 + 0x24, false);
                    }
                    finally { rd.Dispose(); }
                }
                finally { Marshal.FreeHGlobal(pbi); }
            }
            finally { Native.CloseHandle(hp); }
        }

        /// <summary>
        /// Reads the whole system handle table and works out which type index means a file object.
        /// Each file handle owned by another process is then duplicated into this process, its
        /// final path is read, and the path is compared with the target. Process handles opened for
        /// duplication are cached per pid, and the finally block closes them together with the
        /// reference handles and the table buffer.
        /// </summary>
        private static void ScanHandles(ScanResult res, Dictionary<int, Holder> map, CancellationToken token, Action<string> progress)
        {
            // 自己先打开两个参照句柄（系统 notepad.exe 与目标本身），用来在句柄表中识别 File 对象的类型编号。
            IntPtr refNotepad = Native.CreateFileW(Path.Combine(Environment.SystemDirectory, "notepad.exe"), 0x00100080, Native.SHARE_ALL, IntPtr.Zero, Native.OPEN_EXISTING, 0, IntPtr.Zero);
            // CreateFileW signals failure with -1, so both zero and -1 are treated as no handle.
            bool haveRef = refNotepad != IntPtr.Zero && refNotepad != new IntPtr(-1);
            // The backup-semantics flag lets this open a directory, so a folder target can also
            // serve as a reference handle.
            IntPtr refProbe = Native.CreateFileW(res.Target, 0x00100080, Native.SHARE_ALL, IntPtr.Zero, Native.OPEN_EXISTING, 0x02000000 /*BACKUP_SEMANTICS*/, IntPtr.Zero);
            bool haveProbe = refProbe != IntPtr.Zero && refProbe != new IntPtr(-1);
            IntPtr handlesPtr = IntPtr.Zero;
            var procCache = new Dictionary<int, IntPtr>();
            try
            {
                // The buffer starts at 8 MB with up to 8 tries. Only status 0xC0000004 leads to a
                // retry with a bigger buffer. The new size is the larger of double the old size
                // and the reported length plus 1 MB; for example, 8 MB with a reported 9 MB gives
                // max(16 MB, 10 MB) = 16 MB. Any other failing status ends the loop.
                int bufSize = 8 * 1024 * 1024;
                int retLen = 0;
                bool ok = false;
                int last = 0;
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    ThrowIfCancelled(token);
                    handlesPtr = Marshal.AllocHGlobal(bufSize);
                    int st = Native.NtQuerySystemInformation(64 /*SystemExtendedHandleInformation*/, handlesPtr, bufSize, out retLen);
                    last = st;
                    if (st == 0) { ok = true; break; }
                    // Each failed buffer is freed before the next try, so at most one buffer is
                    // alive when the loop exits.
                    Marshal.FreeHGlobal(handlesPtr); handlesPtr = IntPtr.Zero;
                    if (st != unchecked((int)0xC0000004)) break;
                    bufSize = Math.Max(bufSize * 2, retLen + 1024 * 1024);
                }
                if (!ok)
                {
                    // X8 prints the status as eight upper-case hex digits. The same text is shown
                    // in the note.
                    res.HandleStatus = "0x" + last.ToString("X8");
                    res.Notes.Add("无法读取系统句柄表（NTSTATUS=" + res.HandleStatus + "），本次只能依赖前面的检查结果。请点“管理员权限重启”后用管理员身份再扫描；如果已经是管理员仍然失败，通常是安全软件拦截了对系统信息的查询。");
                    return;
                }

                // The count is read at pointer width so it fits both 32-bit and 64-bit layouts.
                long count = Marshal.ReadIntPtr(handlesPtr).ToInt64();
                long entriesBase = handlesPtr.ToInt64() + 2 * IntPtr.Size; // Count(ULONG_PTR) + Reserved(ULONG_PTR)
                int entrySize = Marshal.SizeOf(typeof(Native.HANDLE_ENTRY));
                int ourPid = (int)Native.GetCurrentProcessId();
                int fileTypeIdx = -1;
                var freq = new Dictionary<int, int>(); // 类型→出现次数
                // The first pass counts the handles of each type and looks for this process's own
                // reference handles to learn the file type. It keeps counting after finding the
                // type, because freq also supplies the fallback choice and fileHandles.
                for (long i = 0; i < count; i++)
                {
                    if ((i & 1023) == 0) ThrowIfCancelled(token);
                    var e = (Native.HANDLE_ENTRY)Marshal.PtrToStructure(new IntPtr(entriesBase + i * entrySize), typeof(Native.HANDLE_ENTRY));
                    if (!freq.ContainsKey(e.ObjectTypeIndex)) freq[e.ObjectTypeIndex] = 0;
                    freq[e.ObjectTypeIndex]++;
                    if (fileTypeIdx < 0 && e.UniqueProcessId.ToInt64() == ourPid)
                    {
                        if (haveRef && e.HandleValue == refNotepad) fileTypeIdx = e.ObjectTypeIndex;
                        else if (haveProbe && e.HandleValue == refProbe) fileTypeIdx = e.ObjectTypeIndex;
                    }
                }
                if (fileTypeIdx < 0)
                {
                    // 回退：取句柄表中出现次数最多的类型
                    int bestIdx = -1, best = -1;
                    // Because the comparison is strict, the first type seen with the highest count
                    // wins a tie. An empty table leaves -1, which no entry matches.
                    foreach (var kv in freq)
                        if (kv.Value > best) { best = kv.Value; bestIdx = kv.Key; }
                    fileTypeIdx = bestIdx;
                    res.Notes.Add("未能精确识别句柄类型，已按最常见的类型推断（一般仍然准确）");
                }

                int fileHandles = freq.ContainsKey(fileTypeIdx) ? freq[fileTypeIdx] : 0;
                long scanned = 0, lastReportedScanned = 0;
                for (long i = 0; i < count; i++)
                {
                    // Cancellation is checked every 256 entries. Progress is reported at most once
                    // per 8192 entries, for example at i = 8192 and then at 16384.
                    if ((i & 255) == 0)
                    {
                        ThrowIfCancelled(token);
                        if (progress != null && i - lastReportedScanned >= 8192)
                        {
                            lastReportedScanned = i;
                            progress("正在检查句柄 " + i.ToString("N0") + " / " + count.ToString("N0") + " …");
                        }
                    }
                    var he = (Native.HANDLE_ENTRY)Marshal.PtrToStructure(new IntPtr(entriesBase + i * entrySize), typeof(Native.HANDLE_ENTRY));
                    if (he.ObjectTypeIndex != fileTypeIdx) continue;
                    long upid = he.UniqueProcessId.ToInt64();
                    // Skipping this process also skips refProbe, which is open on the target
                    // itself and would otherwise be reported as a holder.
                    if (upid == 0 || upid == 4 || upid == ourPid) continue;
                    int pid = (int)upid;
                    IntPtr hp;
                    // A failed OpenProcess is cached as zero, so that process is not opened again
                    // for each of its handles.
                    if (!procCache.TryGetValue(pid, out hp))
                    {
                        hp = Native.OpenProcess(Native.PROCESS_DUP_HANDLE, false, pid);
                        procCache[pid] = hp;
                    }
                    if (hp == IntPtr.Zero) continue;
                    IntPtr dup;
                    if (!Native.DuplicateHandle(hp, he.HandleValue, Native.GetCurrentProcess(), out dup, 0, false, Native.DUPLICATE_SAME_ACCESS)) continue;
                    scanned++;
                    string path = null;
                    try
                    {
                        // Only disk files have their path queried. The continue inside try still
                        // runs the finally block, so the duplicate is always closed.
                        if (Native.GetFileType(dup) != 1 /*FILE_TYPE_DISK*/) continue;
                        path = GetHandlePath(dup);
                    }
                    finally { Native.CloseHandle(dup); }
                    if (string.IsNullOrEmpty(path)) continue;
                    path = StripDevicePrefix(path);
                    // A folder target matches any path at or under it. A file target needs an
                    // exact case-insensitive match.
                    bool match = res.IsFolder ? IsSameOrUnder(path, res.Target) : string.Equals(path, res.Target, StringComparison.OrdinalIgnoreCase);
                    if (!match) continue;
                    var h = GetHolder(map, pid);
                    h.HandleCount++;
                    h.AddDetail(path);
                    h.Killable = !h.Critical && !h.IsExplorer;
                }
                res.HandlesScanned = scanned;
                // The note is added only when the chosen type had entries in the table.
                if (fileHandles > 0) res.Notes.Add("共检查文件句柄 " + scanned.ToString("N0") + " 个");
            }
            finally
            {
                if (handlesPtr != IntPtr.Zero) Marshal.FreeHGlobal(handlesPtr);
                if (haveRef) Native.CloseHandle(refNotepad);
                if (haveProbe) Native.CloseHandle(refProbe);
                foreach (var hp in procCache.Values)
                    if (hp != IntPtr.Zero) Native.CloseHandle(hp);
            }
        }

        /// <summary>
        /// GetFinalPathNameByHandle returns the length without the terminator on success, or the
        /// size it needs when the buffer is too small. A result of at least the capacity therefore
        /// triggers one retry with r + 2 characters. If the retry is still too small or fails, the
        /// result is null.
        /// </summary>
        private static string GetHandlePath(IntPtr handle)
        {
            var sb = new StringBuilder(2048);
            uint r = Native.GetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, 0);
            if (r == 0) return null;
            if (r >= sb.Capacity)
            {
                sb = new StringBuilder((int)r + 2);
                r = Native.GetFinalPathNameByHandle(handle, sb, (uint)sb.Capacity, 0);
                if (r == 0 || r >= sb.Capacity) return null;
            }
            return sb.ToString();
        }
    }
}
