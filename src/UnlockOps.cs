/*
 * Carries out the unlock actions after a scan. It can post close messages to folder windows, ask
 * holder processes to close and then kill them, stop a service through the service control
 * manager, restart explorer, bring a process window forward, and re-check the target by trying to
 * open each path. Each action reports its outcome as Chinese log lines or a message string for the
 * caller to show. CloseExplorerWindows removes handled entries from the ScanResult's window list,
 * so later calls only see what is left. Report turns a ScanResult into a readable text report or a
 * hand-built JSON string, and every JSON string value passes through Esc.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace FileUnlock
{
    // 解锁操作（关闭文件夹窗口、结束进程、停止服务、重启资源管理器）
    // 和报告导出。
    internal static class UnlockOps
    {
        /// <summary>
        /// Windows without a handle are logged and left in res.Windows. Handled or vanished ones
        /// are removed, so a second call only retries the handle-less ones.
        /// </summary>
        public static List<string> CloseExplorerWindows(ScanResult res)
        {
            List<string> logs = new List<string>();
            // Iterates a ToArray snapshot because the loop removes entries from res.Windows, and
            // removing from a List while enumerating it throws.
            foreach (ExplorerWin w in res.Windows.ToArray())
            {
                if (w.Hwnd == IntPtr.Zero) { logs.Add("这个窗口无法自动关闭（没有拿到窗口句柄）：" + w.Path); continue; }
                // 优先发送给顶层窗口，取不到时才用原窗口。
                IntPtr target = Native.GetAncestor(w.Hwnd, Native.GA_ROOT);
                if (target == IntPtr.Zero) target = w.Hwnd;
                // A window that no longer exists is dropped from the list and never gets a
                // message.
                if (!Native.IsWindow(target)) { logs.Add("窗口已经不存在：" + w.Path); res.Windows.Remove(w); continue; }
                // PostMessage queues WM_CLOSE and returns without waiting, and its result is
                // ignored. The success line below is logged even if the window has not closed yet.
                Native.PostMessage(target, Native.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                logs.Add("已关闭资源管理器窗口：" + w.Path);
                res.Windows.Remove(w);
            }
            return logs;
        }

        /// <summary>
        /// Works in two passes over the killable holders. First it makes a polite CloseMainWindow
        /// request, then after a pause it force-kills whatever is still running. Holders that are
        /// not killable are only logged.
        /// </summary>
        public static List<string> KillHolders(List<Holder> holders)
        {
            List<string> logs = new List<string>();
            List<Holder> target = new List<Holder>();
            foreach (Holder h in holders)
            {
                if (!h.Killable)
                {
                    // Explorer is skipped with a pointer to RestartExplorer. Any other holder that
                    // is not killable is reported as a critical system process.
                    if (h.IsExplorer) logs.Add("跳过资源管理器（请用“重启资源管理器”，它会自动恢复）");
                    else logs.Add("跳过 " + h.Name + "（系统关键进程，不能结束）");
                }
                else target.Add(h);
            }
            // Gives processes with a main window a chance to exit cleanly. Exceptions are
            // swallowed because the process may already be gone or inaccessible, and the second
            // pass reports those cases.
            foreach (Holder h in target)
            {
                try
                {
                    Process p = Process.GetProcessById(h.Pid);
                    if (p.MainWindowHandle != IntPtr.Zero) { if (p.CloseMainWindow()) logs.Add("已请求 " + h.Name + " 正常关闭窗口"); }
                }
                catch { }
            }
            // One shared 800 ms pause covers all targets, and it is skipped when nothing is
            // killable.
            if (target.Count > 0) Thread.Sleep(800);
            foreach (Holder h in target)
            {
                try
                {
                    // The process is looked up again by PID. GetProcessById throws
                    // ArgumentException when no process has that id, and that is logged as already
                    // exited.
                    Process p = Process.GetProcessById(h.Pid);
                    if (p.HasExited) { logs.Add(h.Name + " 已自行退出"); continue; }
                    p.Kill();
                    // Waits at most 4000 ms after Kill. A process still alive by then is logged as
                    // possibly protected rather than as an error.
                    bool exited = p.WaitForExit(4000);
                    logs.Add(exited ? ("已结束 " + h.Name + "（PID " + h.Pid + "）") : (h.Name + " 未能在 4 秒内结束（可能受保护）"));
                }
                catch (ArgumentException) { logs.Add(h.Name + " 已经退出"); }
                catch (Exception ex) { logs.Add("结束 " + h.Name + " 失败：" + ex.Message + (Scanner.IsAdmin() ? "" : "（请用管理员权限重试）")); }
            }
            return logs;
        }

        /// <summary>
        /// Opens the service control manager with connect rights, then the service with stop and
        /// query rights. The nested finally blocks close both handles on every return path, the
        /// service handle first.
        /// </summary>
        public static string StopService(string serviceName)
        {
            IntPtr scm = Native.OpenSCManager(null, null, Native.SC_MANAGER_CONNECT);
            if (scm == IntPtr.Zero) return "无法连接服务管理器（需要管理员权限）";
            try
            {
                IntPtr svc = Native.OpenService(scm, serviceName, Native.SERVICE_STOP | Native.SERVICE_QUERY_STATUS);
                if (svc == IntPtr.Zero) return "无法打开服务 " + serviceName + "（需要管理员权限，或服务名不存在）";
                try
                {
                    Native.SERVICE_STATUS st = new Native.SERVICE_STATUS();
                    // A true result only means the stop control was accepted, not that the service
                    // has already stopped.
                    if (Native.ControlService(svc, Native.SERVICE_CONTROL_STOP, ref st)) return "已请求停止服务 " + serviceName;
                    return "停止服务 " + serviceName + " 失败（错误码 " + Marshal.GetLastWin32Error() + "）";
                }
                finally { Native.CloseServiceHandle(svc); }
            }
            finally { Native.CloseServiceHandle(scm); }
        }

        /// <summary>
        /// Kills every process named explorer, waits 1.5 s, and starts explorer.exe only if none is
        /// running by then. If an instance is already back, it logs that explorer restarted on its
        /// own instead of starting a second copy.
        /// </summary>
        public static List<string> RestartExplorer()
        {
            List<string> logs = new List<string>();
            try
            {
                foreach (Process p in Process.GetProcessesByName("explorer"))
                {
                    // A kill failure for one instance is logged and the loop moves on to the rest.
                    try { p.Kill(); logs.Add("已结束资源管理器（PID " + p.Id + "）"); }
                    catch (Exception ex) { logs.Add("结束资源管理器失败：" + ex.Message); }
                }
                Thread.Sleep(1500);
                if (Process.GetProcessesByName("explorer").Length == 0)
                {
                    Process.Start("explorer.exe");
                    logs.Add("已重新启动资源管理器");
                }
                else logs.Add("资源管理器已自动重启");
            }
            catch (Exception ex) { logs.Add("重启资源管理器失败：" + ex.Message); }
            return logs;
        }

        /// <summary>
        /// Restores the process's main window and brings it to the foreground. If there is no main
        /// window, or the lookup throws, it shows a message box instead.
        /// </summary>
        public static void FocusProcess(int pid)
        {
            try
            {
                Process p = Process.GetProcessById(pid);
                IntPtr h = p.MainWindowHandle;
                if (h == IntPtr.Zero)
                {
                    MessageBox.Show("这个程序没有可见的主窗口（可能是后台程序或系统服务）。\n\n程序路径：" + SafePath(p), "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return;
                }
                Native.ShowWindow(h, Native.SW_RESTORE);
                Native.SetForegroundWindow(h);
            }
            catch (Exception ex) { MessageBox.Show("无法切换到该程序窗口：" + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); }
        }

        /// <summary>
        /// Reading MainModule can throw for processes the caller cannot inspect, so a placeholder
        /// text is returned instead.
        /// </summary>
        static string SafePath(Process p) { try { return p.MainModule.FileName; } catch { return "（无法读取）"; } }

        // ----- 操作后复核：逐个尝试打开，判断是否仍被占用 -----
        public static VerifyResult Verify(string target)
        {
            // -1 is the invalid-handle value that CreateFileW returns on failure.
            IntPtr BAD = new IntPtr(-1);
            VerifyResult r = new VerifyResult();
            List<string> check = new List<string>();
            try
            {
                // A folder is checked as itself plus every file under it, recursively. A plain
                // file or a missing path is checked as the single target.
                if (Directory.Exists(target))
                {
                    check.Add(target);
                    foreach (string f in Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories))
                    {
                        check.Add(f);
                        // The list is capped at 4000 entries including the folder itself, so at
                        // most 3999 files are tested. Files past the cap are skipped without any
                        // note in the result.
                        if (check.Count >= 4000) break;
                    }
                }
                else check.Add(target);
            }
            // A listing that stops early leaves files unchecked, so the result can't say unlocked.
            catch (Exception ex) { r.Unknown.Add(target + "（未能列出全部文件：" + ex.Message + "）"); }

            foreach (string p in check)
            {
                // Checked counts every attempted open, whether it succeeds or fails.
                r.Checked++;
                IntPtr h = Native.CreateFileW(p, 0x10000u, Native.SHARE_ALL, IntPtr.Zero, Native.OPEN_EXISTING, 0x02000000u, IntPtr.Zero);
                // A successful open means nothing blocks this path, and the handle is closed right
                // away.
                if (h != BAD && h != IntPtr.Zero) { Native.CloseHandle(h); continue; }
                int err = Marshal.GetLastWin32Error();
                // Sharing and lock violations mean another handle still holds the path. Access
                // denied is kept apart because it does not show whether the path is in use, and
                // any other error goes to Unknown with its code.
                if (err == Native.ERROR_SHARING_VIOLATION || err == Native.ERROR_LOCK_VIOLATION) r.Locked.Add(p);
                else if (err == Native.ERROR_ACCESS_DENIED) r.Denied.Add(p);
                else r.Unknown.Add(p + "（错误码 " + err + "）");
            }
            return r;
        }
    }

    internal static class Report
    {
        /// <summary>
        /// Joins the holder's kinds with the Chinese enumeration comma.
        /// </summary>
        public static string KindText(Holder h) { return string.Join("、", h.Kinds.ToArray()); }
        /// <summary>
        /// Shows only the first detail plus a total. For example, three details give the first one
        /// followed by "等 3 项". With no details it falls back to Title, or to an empty string if
        /// Title is null.
        /// </summary>
        public static string DetailText(Holder h)
        {
            if (h.Detail.Count == 0) return h.Title ?? "";
            string s = h.Detail[0];
            if (h.Detail.Count > 1) s += " 等 " + h.Detail.Count + " 项";
            return s;
        }

        public static string ToText(ScanResult res)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("文件 / 文件夹占用扫描报告");
            sb.AppendLine("目标：" + res.Target);
            sb.AppendLine("类型：" + (res.IsFolder ? ("文件夹（含 " + res.Files.Count + " 个文件）") : "文件"));
            sb.AppendLine("权限：" + (res.IsAdmin ? "管理员" : "普通用户"));
            // Milliseconds become seconds with one decimal (2345 gives "2.3"). The handle count is
            // formatted with group separators.
            sb.AppendLine("耗时：" + (res.ElapsedMs / 1000.0).ToString("0.0") + " 秒，检查文件句柄 " + res.HandlesScanned.ToString("N0") + " 个");
            sb.AppendLine();
            // When the scan failed, the report stops after the header with the error text and
            // lists no holders.
            if (res.Error) { sb.AppendLine("扫描失败：" + res.ErrorText); return sb.ToString(); }
            sb.AppendLine("占用者：" + res.Holders.Count + " 个");
            // Holders are numbered from 1 in list order.
            int i = 1;
            foreach (Holder h in res.Holders)
            {
                sb.AppendLine();
                sb.AppendLine("[" + i + "] " + h.Name + "  PID " + h.Pid);
                sb.AppendLine("    占用方式：" + KindText(h));
                if (!string.IsNullOrEmpty(h.ExePath)) sb.AppendLine("    程序路径：" + h.ExePath);
                if (!string.IsNullOrEmpty(h.Title)) sb.AppendLine("    窗口标题：" + h.Title);
                if (!string.IsNullOrEmpty(h.ServiceName)) sb.AppendLine("    服务名：" + h.ServiceName);
                foreach (string d in h.Detail) sb.AppendLine("    明细：" + d);
                sb.AppendLine("    可直接结束：" + (h.Killable ? "是" : "否"));
                i++;
            }
            if (res.Notes.Count > 0) { sb.AppendLine(); sb.AppendLine("备注："); foreach (string n in res.Notes) sb.AppendLine(" - " + n); }
            return sb.ToString();
        }

        /// <summary>
        /// Builds the JSON by hand with keys in a fixed order. Strings go through Esc, so a null
        /// string is written as "" rather than as JSON null. Numbers and booleans are written
        /// without quotes.
        /// </summary>
        public static string ToJson(ScanResult res)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("{");
            sb.Append("\"target\":\"").Append(Esc(res.Target)).Append("\",");
            sb.Append("\"isFolder\":").Append(res.IsFolder ? "true" : "false").Append(",");
            sb.Append("\"isAdmin\":").Append(res.IsAdmin ? "true" : "false").Append(",");
            sb.Append("\"error\":").Append(res.Error ? "true" : "false").Append(",");
            sb.Append("\"errorText\":\"").Append(Esc(res.ErrorText)).Append("\",");
            sb.Append("\"stackTrace\":\"").Append(Esc(res.StackTrace)).Append("\",");
            sb.Append("\"integrity\":\"").Append(Esc(res.Integrity)).Append("\",");
            sb.Append("\"handleStatus\":\"").Append(Esc(res.HandleStatus)).Append("\",");
            sb.Append("\"elapsedMs\":").Append(res.ElapsedMs).Append(",");
            sb.Append("\"handlesScanned\":").Append(res.HandlesScanned).Append(",");
            sb.Append("\"fileCount\":").Append(res.Files.Count).Append(",");
            sb.Append("\"notes\":[");
            // Commas go before every element except the first, so arrays have no trailing comma.
            for (int i = 0; i < res.Notes.Count; i++) { if (i > 0) sb.Append(","); sb.Append("\"").Append(Esc(res.Notes[i])).Append("\""); }
            sb.Append("],\"holders\":[");
            for (int i = 0; i < res.Holders.Count; i++)
            {
                Holder h = res.Holders[i];
                if (i > 0) sb.Append(",");
                sb.Append("{");
                sb.Append("\"pid\":").Append(h.Pid).Append(",");
                sb.Append("\"name\":\"").Append(Esc(h.Name)).Append("\",");
                sb.Append("\"exe\":\"").Append(Esc(h.ExePath)).Append("\",");
                sb.Append("\"title\":\"").Append(Esc(h.Title)).Append("\",");
                sb.Append("\"kinds\":[");
                for (int k = 0; k < h.Kinds.Count; k++) { if (k > 0) sb.Append(","); sb.Append("\"").Append(Esc(h.Kinds[k])).Append("\""); }
                sb.Append("],");
                sb.Append("\"details\":[");
                for (int k = 0; k < h.Detail.Count; k++) { if (k > 0) sb.Append(","); sb.Append("\"").Append(Esc(h.Detail[k])).Append("\""); }
                sb.Append("],");
                sb.Append("\"handleCount\":").Append(h.HandleCount).Append(",");
                sb.Append("\"windowCount\":").Append(h.WindowCount).Append(",");
                sb.Append("\"service\":\"").Append(Esc(h.ServiceName)).Append("\",");
                sb.Append("\"killable\":").Append(h.Killable ? "true" : "false");
                sb.Append("}");
            }
            sb.Append("]}");
            return sb.ToString();
        }

        static string Esc(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length + 8);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '"': sb.Append("\\\""); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                        else sb.Append(ch);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
