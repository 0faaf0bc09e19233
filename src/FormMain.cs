using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FileUnlock
{
    /// <summary>
    /// Main window. It picks a target, runs the scan on a background task, lists the holders, and
    /// runs the unlock actions. Scan and verify results come back to the UI thread through the
    /// captured SynchronizationContext.
    /// </summary>
    internal sealed class FormMain : Form
    {
        private const int EM_SETCUEBANNER = 0x1501;

        private readonly string _prefill;

        // 顶部
        private readonly TextBox _txtPath;
        private readonly Panel _drop;
        private readonly Label _dropHint;
        private Button _btnScan;
        private Button _btnUnlockAll;
        private Button _btnUnlockSel;
        private Button _btnCloseWins;
        private Button _btnRestartExp;
        private Button _btnAdmin;
        private Button _btnVerify;
        private Button _btnCopy;
        private Button _btnClear;
        private readonly CheckBox _chkDeep;

        // 中部列表
        private readonly ListView _list;

        // 底部日志
        private readonly TextBox _log;
        private readonly Label _status;

        // 状态
        private CancellationTokenSource _cts;
        /// <summary>
        /// When true, the scan button acts as "stop". StartScan sets it, and OnScanDone or
        /// OnScanCancelled clears it.
        /// </summary>
        private bool _scanning;
        /// <summary>
        /// Remembers that the next verify result should also open a message box, because the result
        /// arrives asynchronously.
        /// </summary>
        private bool _showVerifyBox;
        /// <summary>
        /// Set by DoUnlock so that the rescan after an unlock runs a verify as soon as it finishes.
        /// </summary>
        private bool _verifyAfterScan;
        /// <summary>
        /// Set by OnDragDrop when a drop stops a running scan, so that the dropped target is
        /// scanned once that scan has stopped.
        /// </summary>
        private bool _scanAfterStop;
        /// <summary>
        /// Last successful scan. It is null during a scan and after a failed one, and every action
        /// handler returns early on null.
        /// </summary>
        private ScanResult _last;

        /// <summary>
        /// Drives the drop-zone border and hint colour in DrawDropZone.
        /// </summary>
        private bool _dragging;

        public FormMain(string prefill)
        {
            _prefill = prefill;

            Text = "解除占用 — 文件/文件夹被占用排查小工具";
            ClientSize = new Size(1000, 700);
            MinimumSize = new Size(880, 620);
            StartPosition = FormStartPosition.CenterScreen;
            // If no icon can be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(246, 247, 249);
            AllowDrop = true;

            _txtPath = new TextBox();
            _drop = new Panel();
            _list = new ListView();
            _log = new TextBox();
            _status = new Label();
            _chkDeep = new CheckBox();
            _dropHint = new Label();

            BuildUi();
            WireEvents();

            // The cue banner is sent once the form is shown. wParam 1 keeps the hint visible even
            // while the box has focus. A failure only means no hint appears.
            Shown += (s, e) =>
            {
                try
                {
                    Native.SendMessage(_txtPath.Handle, EM_SETCUEBANNER, (IntPtr)1,
                        "拖入文件/文件夹，或点右侧按钮选择");
                }
                catch { }
            };

            Log("小工具已启动。把要移动 / 删除的文件或文件夹拖到上面，然后点“扫描占用”。");
            Log("提示：如果提示需要管理员权限，点右下角“管理员权限重启”。");

            // This only fills in the path. No scan starts until the user asks for one.
            if (!string.IsNullOrEmpty(prefill))
                SetTarget(prefill);
        }

        // ---------------- 界面构建 ----------------

        private void BuildUi()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(0)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // 182 = top padding 8 + path row 40 + drop zone 54 + two button rows of 40 each.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 182F)); // 顶部操作区
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));  // 列表
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F)); // 日志
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));  // 状态栏

            // 顶部区域
            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(12, 8, 12, 0)
            };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); // 路径行
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 54F)); // 拖放区
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); // 按钮行
            top.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F)); // 次要按钮行

            // 路径输入 + 浏览按钮
            var pathPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = new Padding(0)
            };
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pathPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            pathPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var lblPath = new Label
            {
                Text = "目标路径：",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 10, 6, 0)
            };
            _txtPath.Dock = DockStyle.Fill;
            _txtPath.Margin = new Padding(0, 7, 8, 4);
            _txtPath.Font = new Font("Microsoft YaHei UI", 10F);
            var btnBrowseFile = NewButton("浏览文件…", 96);
            btnBrowseFile.Margin = new Padding(0, 6, 8, 0);
            btnBrowseFile.Click += (s, e) => BrowseFile();
            var btnBrowseDir = NewButton("浏览文件夹…", 110);
            btnBrowseDir.Margin = new Padding(0, 6, 0, 0);
            btnBrowseDir.Click += (s, e) => BrowseFolder();

            pathPanel.Controls.Add(lblPath, 0, 0);
            pathPanel.Controls.Add(_txtPath, 1, 0);
            pathPanel.Controls.Add(btnBrowseFile, 2, 0);
            pathPanel.Controls.Add(btnBrowseDir, 3, 0);

            // 拖放区
            _drop.Dock = DockStyle.Fill;
            _drop.BackColor = Color.White;
            _drop.Margin = new Padding(0, 2, 0, 6);
            _drop.AllowDrop = true;
            _drop.Cursor = Cursors.Hand;
            _drop.Paint += DrawDropZone;
            _drop.Click += (s, e) => BrowseFolder();

            _dropHint.AutoSize = false;
            _dropHint.Dock = DockStyle.Fill;
            _dropHint.TextAlign = ContentAlignment.MiddleCenter;
            _dropHint.Text = "把要移动 / 删除的文件或文件夹拖到这里";
            _dropHint.ForeColor = Color.FromArgb(120, 128, 138);
            _dropHint.BackColor = Color.Transparent;
            _dropHint.Cursor = Cursors.Hand;
            _dropHint.Click += (s, e) => BrowseFolder();
            _drop.Controls.Add(_dropHint);

            // 主操作按钮行
            var actionRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            _btnScan = NewButton("扫描占用", 120);
            // MakePrimary must run after NewButton, because it overrides the colours NewButton
            // sets.
            MakePrimary(_btnScan, Ok);
            _btnScan.Click += (s, e) => StartScan();

            _btnUnlockAll = NewButton("一键解除全部", 136);
            MakePrimary(_btnUnlockAll, Danger);
            _btnUnlockAll.Click += (s, e) => UnlockAll();

            _btnUnlockSel = NewButton("解除选中", 104);
            _btnUnlockSel.Click += (s, e) => UnlockSelected();

            _btnVerify = NewButton("自检能否移动", 128);
            _btnVerify.Click += (s, e) => StartVerify(true);

            _chkDeep.Text = "深度扫描系统句柄";
            _chkDeep.Checked = true;
            _chkDeep.AutoSize = true;
            _chkDeep.Margin = new Padding(8, 9, 0, 0);
            _chkDeep.ForeColor = Color.FromArgb(70, 78, 88);

            actionRow.Controls.Add(_btnScan);
            actionRow.Controls.Add(_btnUnlockAll);
            actionRow.Controls.Add(_btnUnlockSel);
            actionRow.Controls.Add(_btnVerify);
            actionRow.Controls.Add(_chkDeep);

            // 次要操作行
            var secondRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0)
            };
            _btnCloseWins = NewButton("仅关闭占用窗口", 140);
            _btnCloseWins.Click += (s, e) => CloseWindows();

            _btnRestartExp = NewButton("重启资源管理器", 132);
            _btnRestartExp.Click += (s, e) => RestartExplorer();

            _btnAdmin = NewButton("管理员权限重启", 136);
            _btnAdmin.Click += (s, e) => RelaunchAsAdmin();

            _btnCopy = NewButton("复制报告", 96);
            _btnCopy.Click += (s, e) => CopyReport();

            _btnClear = NewButton("清空日志", 92);
            _btnClear.Click += (s, e) => _log.Clear();

            secondRow.Controls.Add(_btnCloseWins);
            secondRow.Controls.Add(_btnRestartExp);
            secondRow.Controls.Add(_btnAdmin);
            secondRow.Controls.Add(_btnCopy);
            secondRow.Controls.Add(_btnClear);

            top.Controls.Add(pathPanel, 0, 0);
            top.Controls.Add(_drop, 0, 1);
            top.Controls.Add(actionRow, 0, 2);
            top.Controls.Add(secondRow, 0, 3);

            // 列表
            _list.Dock = DockStyle.Fill;
            _list.View = View.Details;
            _list.CheckBoxes = true;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = true;
            _list.GridLines = false;
            _list.Margin = new Padding(12, 0, 12, 4);
            _list.Columns.Add("进程", 170, HorizontalAlignment.Left);
            _list.Columns.Add("PID", 70, HorizontalAlignment.Left);
            _list.Columns.Add("占用方式", 190, HorizontalAlignment.Left);
            _list.Columns.Add("明细", 520, HorizontalAlignment.Left);
            _list.Resize += (s, e) => FitColumns();

            // 日志与状态
            var logPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(12, 0, 12, 4)
            };
            logPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            logPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
            logPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            var logLabel = new Label
            {
                Text = "运行日志",
                AutoSize = true,
                ForeColor = Color.FromArgb(110, 118, 128),
                Margin = new Padding(0, 0, 0, 0)
            };

            _log.Dock = DockStyle.Fill;
            _log.Multiline = true;
            _log.ReadOnly = true;
            _log.ScrollBars = ScrollBars.Vertical;
            _log.WordWrap = false;
            _log.BackColor = Color.White;
            _log.Font = new Font("Consolas", 9F);
            _log.Margin = new Padding(0);

            logPanel.Controls.Add(logLabel, 0, 0);
            logPanel.Controls.Add(_log, 0, 1);

            _status.Dock = DockStyle.Fill;
            _status.TextAlign = ContentAlignment.MiddleLeft;
            _status.Padding = new Padding(12, 0, 0, 0);
            _status.Text = "就绪";
            _status.ForeColor = Color.FromArgb(90, 98, 108);
            _status.BackColor = Color.FromArgb(238, 240, 243);

            root.Controls.Add(top, 0, 0);
            root.Controls.Add(_list, 0, 1);
            root.Controls.Add(logPanel, 0, 2);
            root.Controls.Add(_status, 0, 3);

            Controls.Add(root);

            // 初始状态
            _btnUnlockAll.Enabled = false;
            _btnUnlockSel.Enabled = false;
            _btnCloseWins.Enabled = false;
            _btnVerify.Enabled = false;
            _btnCopy.Enabled = false;
        }

        /// <summary>
        /// Flat button. UseVisualStyleBackColor is false so the custom BackColor actually shows.
        /// </summary>
        private static Button NewButton(string text, int width)
        {
            return new Button
            {
                Text = text,
                Width = width,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = Color.FromArgb(200, 205, 212) },
                BackColor = Color.White,
                ForeColor = Color.FromArgb(40, 46, 54),
                Margin = new Padding(0, 2, 8, 0),
                Cursor = Cursors.Hand,
                UseVisualStyleBackColor = false,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
        }

        private static readonly Color Accent = Color.FromArgb(0, 120, 212);
        private static readonly Color Danger = Color.FromArgb(196, 66, 52);
        private static readonly Color Ok = Color.FromArgb(35, 130, 75);

        private static void MakePrimary(Button button, Color color)
        {
            button.BackColor = color;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderColor = color;
            // The hover colour is the base colour lightened by 15%.
            button.FlatAppearance.MouseOverBackColor = ControlPaint.Light(color, 0.15F);
        }

        private void WireEvents()
        {
            // Enter starts a scan. SuppressKeyPress stops the key from reaching the single-line
            // box, which would otherwise beep.
            _txtPath.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    StartScan();
                }
            };

            // 拖放（主窗口 + 拖放区都接）
            DragEnter += OnDragEnter;
            DragOver += OnDragEnter;
            DragLeave += (s, e) =>
            {
                _dragging = false;
                _drop.Invalidate();
                _dropHint.ForeColor = Color.FromArgb(120, 128, 138);
            };
            DragDrop += OnDragDrop;

            _drop.DragEnter += OnDragEnter;
            _drop.DragOver += OnDragEnter;
            _drop.DragLeave += (s, e) =>
            {
                _dragging = false;
                _drop.Invalidate();
                _dropHint.ForeColor = Color.FromArgb(120, 128, 138);
            };
            _drop.DragDrop += OnDragDrop;

            // 列表勾选限制：不能结束的项不可勾选
            _list.ItemCheck += (s, e) =>
            {
                // Tag holds the Holder that FillList attached to the row.
                var holder = _list.Items[e.Index].Tag as Holder;
                if (holder != null && !holder.Killable && e.NewValue == CheckState.Checked)
                    e.NewValue = CheckState.Unchecked;
            };

            _list.DoubleClick += (s, e) =>
            {
                if (_list.SelectedItems.Count == 0) return;
                // Only the first selected row is used, even though multi-select is on.
                var h = _list.SelectedItems[0].Tag as Holder;
                if (h != null) UnlockOps.FocusProcess(h.Pid);
            };

            var cmenu = new ContextMenuStrip();
            cmenu.Items.Add("显示这个程序的窗口", null, (s, e) =>
            {
                if (_list.SelectedItems.Count == 0) return;
                var h = _list.SelectedItems[0].Tag as Holder;
                if (h != null) UnlockOps.FocusProcess(h.Pid);
            });
            cmenu.Items.Add("结束这个进程", null, (s, e) =>
            {
                if (_list.SelectedItems.Count == 0) return;
                var h = _list.SelectedItems[0].Tag as Holder;
                if (h == null) return;
                if (!h.Killable)
                {
                    MessageBox.Show(this, "这个进程不能直接结束（系统关键进程或资源管理器）。", "提示");
                    return;
                }
                if (MessageBox.Show(this, "确定要结束 " + h.Name + "（PID " + h.Pid + "）吗？\n未保存的数据可能丢失。",
                        "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                // Ends just this one process, then rescans so the list reflects what is still
                // holding the target.
                var results = UnlockOps.KillHolders(new List<Holder> { h });
                foreach (var line in results) Log("  " + line);
                StartScan();
            });
            cmenu.Items.Add("复制这一行", null, (s, e) =>
            {
                if (_list.SelectedItems.Count == 0) return;
                var h = _list.SelectedItems[0].Tag as Holder;
                if (h == null) return;
                try
                {
                    // The clipboard can be busy in another program, so failures are ignored.
                    Clipboard.SetText(Report.ToText(SingleHolderReport(h)));
                }
                catch { }
            });
            _list.ContextMenuStrip = cmenu;
        }

        /// <summary>
        /// Builds a one-holder report for the same target as the last scan. The target is empty if
        /// there is none.
        /// </summary>
        private ScanResult SingleHolderReport(Holder holder)
        {
            return new ScanResult
            {
                Target = _last != null ? _last.Target : "",
                Holders = new List<Holder> { holder }
            };
        }

        /// <summary>
        /// The detail column takes whatever width the first three leave, minus 26 px of slack.
        /// Example: a client width of 1000 minus 170 + 70 + 190 = 430, minus 26, gives 574. If the
        /// remainder is 160 or less, the current width is kept.
        /// </summary>
        private void FitColumns()
        {
            if (_list.Columns.Count != 4) return;
            var fixedTotal = _list.Columns[0].Width + _list.Columns[1].Width + _list.Columns[2].Width;
            int rest = _list.ClientSize.Width - fixedTotal - 26;
            if (rest > 160)
                _list.Columns[3].Width = rest;
        }

        // ---------------- 拖放 ----------------

        private void DrawDropZone(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var borderColor = _dragging ? Accent : Color.FromArgb(186, 193, 202);
            using (var pen = new Pen(borderColor, _dragging ? 2F : 1.4F))
            {
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                // Inset by 1 px, with width and height reduced by 3, so the 2 px dragging pen
                // stays inside the panel.
                g.DrawRectangle(pen, 1, 1, _drop.Width - 3, _drop.Height - 3);
            }
            // The hint colour follows the drag state on every repaint, so leaving or dropping
            // restores it.
            _dropHint.ForeColor = _dragging ? Accent : Color.FromArgb(120, 128, 138);
        }

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // Only file drops are accepted. "Copy" is just the cursor effect; only the dropped
                // path is read.
                e.Effect = DragDropEffects.Copy;
                _dragging = true;
                _drop.Invalidate();
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            _dragging = false;
            _drop.Invalidate();
            try
            {
                // With several items dropped, only the first one is used.
                var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (paths == null || paths.Length == 0) return;
                SetTarget(paths[0]);
                if (_scanning) { _scanAfterStop = true; CancelScan(); }
                else StartScan();
            }
            catch (Exception ex)
            {
                Log("拖入失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Normalizes the path and shows it. A missing path is still put in the box and only
        /// logged, so the scan reports the error itself.
        /// </summary>
        private void SetTarget(string path)
        {
            try
            {
                var full = Scanner.NormalizePath(path);
                _txtPath.Text = full;
                if (Directory.Exists(full)) Log("目标：文件夹 " + full);
                else if (File.Exists(full)) Log("目标：文件 " + full);
                else Log("目标不存在：" + full);
            }
            catch (Exception ex)
            {
                Log("路径无效：" + ex.Message);
            }
        }

        private void BrowseFile()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "选择要解除占用的文件";
                dlg.CheckFileExists = true;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    SetTarget(dlg.FileName);
            }
        }

        private void BrowseFolder()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择要解除占用的文件夹（例如桌面上移不动的文件夹）";
                dlg.ShowNewFolderButton = false;
                // The folder dialog starts at the current target when that is an existing
                // directory.
                if (!string.IsNullOrEmpty(_txtPath.Text) && Directory.Exists(_txtPath.Text))
                    dlg.SelectedPath = _txtPath.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    SetTarget(dlg.SelectedPath);
            }
        }

        // ---------------- 扫描 ----------------

        private void StartScan()
        {
            // An empty path is refused only when no scan runs. While a scan runs, the same button
            // cancels instead of starting another.
            var path = _txtPath.Text.Trim();
            if (path.Length == 0 && !_scanning)
            {
                MessageBox.Show(this, "请先拖入或选择一个文件 / 文件夹。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_scanning)
            {
                CancelScan();
                return;
            }

            _scanning = true;
            // Each scan gets its own token source. The token is captured here so the task never
            // reads the field.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            _btnScan.Text = "停止扫描";
            SetStatus("正在扫描…");
            // The old results and _last are cleared before the scan starts. The action buttons
            // stay disabled until OnScanDone decides again.
            _list.Items.Clear();
            _last = null;
            _btnUnlockAll.Enabled = false;
            _btnUnlockSel.Enabled = false;
            _btnCloseWins.Enabled = false;
            _btnVerify.Enabled = false;
            _btnCopy.Enabled = false;
            Log("");
            Log("===== 开始扫描 =====");
            Log("目标：" + path);
            if (!_chkDeep.Checked) Log("（已跳过深度句柄扫描）");
            var deep = _chkDeep.Checked;

            // Captured on the UI thread. Every status update and result from the task is posted
            // back through it.
            var ctx = SynchronizationContext.Current;

            Task.Run(() =>
            {
                ScanResult result;
                try
                {
                    result = Scanner.Scan(path, deep, token, msg =>
                    {
                        // Progress messages only update the status bar. Convert.ToString turns a
                        // null message into an empty string.
                        if (ctx != null)
                            ctx.Post(s => SetStatus(Convert.ToString(s)), msg);
                    });
                }
                catch (OperationCanceledException)
                {
                    if (ctx != null) ctx.Post(s => OnScanCancelled(), null);
                    return;
                }
                catch (Exception ex)
                {
                    // Any other exception becomes an error result, so OnScanDone handles both
                    // outcomes.
                    result = new ScanResult { Target = path, Error = true, ErrorText = ex.Message };
                }

                if (ctx != null) ctx.Post(s => OnScanDone((ScanResult)s), result);
            });
        }

        /// <summary>
        /// Only requests the stop. The button and state are reset when the task reports back
        /// through OnScanCancelled.
        /// </summary>
        private void CancelScan()
        {
            if (_cts != null) _cts.Cancel();
            SetStatus("正在停止…");
        }

        private void OnScanCancelled()
        {
            _scanning = false;
            _btnScan.Text = "扫描占用";
            SetStatus("已停止扫描");
            Log("扫描已取消。");
            if (_scanAfterStop) { _scanAfterStop = false; StartScan(); }
        }

        private void OnScanDone(ScanResult result)
        {
            _scanning = false;
            _btnScan.Text = "扫描占用";
            _cts = null;
            // A scan that finished before the stop of a drop reached it gives way to the drop.
            if (_scanAfterStop) { _scanAfterStop = false; StartScan(); return; }

            if (result.Error)
            {
                SetStatus("扫描失败：" + result.ErrorText);
                Log("扫描失败：" + result.ErrorText);
                MessageBox.Show(this, result.ErrorText, "扫描失败", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // _last is replaced only on success. After a failed scan it stays null and the actions
            // stay disabled.
            _last = result;
            FillList(result);

            int killable = 0;
            foreach (var h in result.Holders) if (h.Killable) killable++;

            string summary;
            if (result.Holders.Count == 0)
                summary = "没有发现占用者，现在应该可以正常移动 / 删除";
            else
                summary = "发现 " + result.Holders.Count + " 个占用者，其中 " + killable + " 个可以直接结束";
            // Elapsed time has one decimal, so 2345 ms shows as "2.3". Handle counts use group
            // separators, so 123456 shows as "123,456" in an en-US culture.
            SetStatus(summary + " · 用时 " + (result.ElapsedMs / 1000.0).ToString("0.0") + " 秒 · 检查文件句柄 "
                + result.HandlesScanned.ToString("N0") + " 个");

            Log("");
            Log("扫描完成：" + summary);
            if (result.Holders.Count > 0)
            {
                Log("占用者列表：");
                foreach (var h in result.Holders)
                    Log("  · " + h.Name + "（PID " + h.Pid + "）[" + Report.KindText(h) + "] " + Report.DetailText(h));
            }
            foreach (var note in result.Notes)
                Log("  · " + note);

            bool hasHolder = result.Holders.Count > 0;
            _btnUnlockAll.Enabled = hasHolder;
            _btnUnlockSel.Enabled = hasHolder;
            // Closing windows is offered only when the scan found folder windows.
            _btnCloseWins.Enabled = result.Windows.Count > 0;
            _btnVerify.Enabled = true;
            _btnCopy.Enabled = true;

            // 顺手把这次扫描结果写到一个本地日志文件，方便以后回看
            AppendScanLog(result);

            // The flag is cleared before verifying, so a DoUnlock triggers exactly one verify.
            if (_verifyAfterScan)
            {
                _verifyAfterScan = false;
                StartVerify(true);
            }
        }

        private void FillList(ScanResult result)
        {
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                foreach (var h in result.Holders)
                {
                    var item = new ListViewItem(h.Name);
                    item.SubItems.Add(h.Pid.ToString());
                    item.SubItems.Add(Report.KindText(h));
                    item.SubItems.Add(Report.DetailText(h));
                    item.Tag = h;
                    item.Checked = h.Killable;
                    // Colour priority: not killable is red, then an Explorer window is amber, then
                    // a current directory is purple. The first match wins.
                    if (!h.Killable)
                        item.ForeColor = Color.FromArgb(150, 60, 60);
                    else if (h.Kinds.Contains("资源管理器窗口"))
                        item.ForeColor = Color.FromArgb(176, 108, 20);
                    else if (h.Kinds.Contains("当前目录"))
                        item.ForeColor = Color.FromArgb(94, 72, 160);
                    _list.Items.Add(item);
                }
            }
            finally
            {
                _list.EndUpdate();
            }
            FitColumns();
        }

        // ---------------- 解除占用 ----------------

        private List<Holder> CheckedHolders()
        {
            var list = new List<Holder>();
            foreach (ListViewItem item in _list.CheckedItems)
            {
                var h = item.Tag as Holder;
                if (h != null) list.Add(h);
            }
            return list;
        }

        /// <summary>
        /// Lists at most 12 names and then "……". With 15 holders the box shows 12 lines and the
        /// ellipsis.
        /// </summary>
        private bool ConfirmKill(List<Holder> holders)
        {
            var sb = new StringBuilder();
            sb.AppendLine("将要解除以下 " + holders.Count + " 个程序的占用：");
            int shown = 0;
            foreach (var h in holders)
            {
                if (shown >= 12) { sb.AppendLine("……"); break; }
                sb.AppendLine("  · " + h.Name + "（PID " + h.Pid + "）");
                shown++;
            }
            sb.AppendLine();
            sb.AppendLine("注意：结束进程会导致该程序未保存的内容丢失。");
            if (holders.Exists(h => h.IsExplorer))
                sb.AppendLine("其中资源管理器只关闭窗口，不会结束进程。");
            sb.AppendLine();
            sb.Append("确定继续吗？");
            return MessageBox.Show(this, sb.ToString(), "确认解除占用",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        private void UnlockSelected()
        {
            if (_last == null) return;
            var chosen = CheckedHolders();
            if (chosen.Count == 0)
            {
                MessageBox.Show(this, "请先在列表里勾选要解除占用的程序。", "提示");
                return;
            }
            if (!ConfirmKill(chosen)) return;
            DoUnlock(chosen);
        }

        private void UnlockAll()
        {
            if (_last == null || _last.Holders.Count == 0) return;
            if (!ConfirmKill(_last.Holders)) return;
            DoUnlock(_last.Holders);
        }

        /// <summary>
        /// Order: close the folder windows, stop the holders' services, end the processes, then
        /// rescan. The rescan is followed by a verify.
        /// </summary>
        private void DoUnlock(List<Holder> holders)
        {
            if (_last == null) return;

            Log("");
            Log("===== 开始解除占用 =====");

            // 资源管理器相关窗口先处理
            if (_last.Windows.Count > 0)
            {
                // Closes every window from the last scan, not only those belonging to the checked
                // holders.
                var closeLines = UnlockOps.CloseExplorerWindows(_last);
                foreach (var line in closeLines) Log("  " + line);
            }

            // 停掉涉及的服务（跳过系统关键项）
            foreach (var h in holders)
            {
                // Services flagged Critical are never stopped here.
                if (!string.IsNullOrEmpty(h.ServiceName) && !h.Critical)
                {
                    Log("  " + UnlockOps.StopService(h.ServiceName));
                }
            }

            var results = UnlockOps.KillHolders(holders);
            foreach (var line in results) Log("  " + line);

            Log("正在重新扫描，确认是否还有占用…");
            // Set before StartScan so OnScanDone of this rescan starts the verify.
            _verifyAfterScan = true;
            StartScan();
        }

        // ---------------- 其它按钮 ----------------

        private void CloseWindows()
        {
            if (_last == null || _last.Windows.Count == 0)
            {
                MessageBox.Show(this, "没有检测到打开该文件夹的资源管理器窗口。", "提示");
                return;
            }
            var n = _last.Windows.Count;
            if (MessageBox.Show(this, "将关闭 " + n + " 个打开该文件夹的资源管理器窗口。\n\n"
                    + "这不会影响其它窗口，也不会结束资源管理器进程。继续吗？",
                    "关闭占用窗口", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            Log("");
            Log("===== 关闭占用窗口 =====");
            var lines = UnlockOps.CloseExplorerWindows(_last);
            foreach (var line in lines) Log("  " + line);
            // Rescans so the list and the window count match the new state.
            StartScan();
        }

        private void RestartExplorer()
        {
            if (MessageBox.Show(this, "重启资源管理器会让桌面、任务栏和所有文件夹窗口短暂消失后自动恢复。\n\n"
                    + "如果你刚打开着未保存的窗口，请先处理完。继续吗？",
                    "重启资源管理器", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            Log("");
            Log("===== 重启资源管理器 =====");
            var lines = UnlockOps.RestartExplorer();
            foreach (var line in lines) Log("  " + line);
            // No rescan here. The status only suggests one.
            SetStatus("资源管理器已重启，可以再扫描一次或直接尝试移动文件夹");
        }

        /// <summary>
        /// Checks the target of the last scan, not the current text box, so an edited box does not
        /// change what is verified. Passing false does not cancel a box that was already requested.
        /// </summary>
        private void StartVerify(bool showBox)
        {
            if (_last == null) return;
            var target = _last.Target;
            SetStatus("正在检查是否还能移动 / 删除…");
            Log("");
            Log("===== 自检：能否移动 / 删除 =====");
            if (showBox) _showVerifyBox = true;

            var ctx = SynchronizationContext.Current;
            Task.Run(() =>
            {
                VerifyResult verify;
                // Any exception is reported as an "unknown" entry, so OnVerifyDone always receives
                // a result.
                try { verify = UnlockOps.Verify(target); }
                catch (Exception ex)
                {
                    verify = new VerifyResult();
                    verify.Unknown.Add("检查出错：" + ex.Message);
                }
                if (ctx != null) ctx.Post(s => OnVerifyDone((VerifyResult)s), verify);
            });
        }

        private void OnVerifyDone(VerifyResult verify)
        {
            var sb = new StringBuilder();
            // Items that could not be checked for lack of permission are only mentioned. They do
            // not prevent the "can modify" message.
            if (verify.CanModify)
            {
                sb.AppendLine("检查了 " + verify.Checked + " 项，没有被别的程序锁住。");
                sb.AppendLine("现在可以正常移动 / 删除这个文件（夹）了。");
                if (verify.Denied.Count > 0)
                    sb.AppendLine("（另有 " + verify.Denied.Count + " 项因权限不足无法检查，通常是系统只读文件）");
                Log("  · 可以移动 / 删除（检查 " + verify.Checked + " 项，无占用）");
                SetStatus("✅ 自检通过：现在可以正常移动 / 删除");
            }
            else
            {
                sb.AppendLine("还有 " + verify.Locked.Count + " 项被占用"
                    + (verify.Unknown.Count > 0 ? "、" + verify.Unknown.Count + " 项状态未知" : "") + "：");
                int shown = 0;
                // The box lists at most 8 locked items, while the log gets all of them.
                foreach (var s in verify.Locked)
                {
                    if (shown >= 8) { sb.AppendLine("……"); break; }
                    sb.AppendLine("  · " + s);
                    shown++;
                }
                sb.AppendLine();
                sb.AppendLine("可以再点“扫描占用”看看是谁，或者试试点“一键解除全部”。");
                Log("  · 仍有 " + verify.Locked.Count + " 项被占用");
                foreach (var s in verify.Locked) Log("      " + s);
                SetStatus("⚠ 仍有 " + verify.Locked.Count + " 项被占用");
            }

            // The box appears once per request, then the flag is reset.
            if (_showVerifyBox)
            {
                _showVerifyBox = false;
                MessageBox.Show(this, sb.ToString(),
                    verify.CanModify ? "现在可以移动了" : "仍有占用",
                    MessageBoxButtons.OK, verify.CanModify ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        private void CopyReport()
        {
            if (_last == null) return;
            try
            {
                Clipboard.SetText(Report.ToText(_last));
                SetStatus("报告已复制到剪贴板，可以直接粘贴给别人看");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "复制失败：" + ex.Message);
            }
        }

        /// <summary>
        /// The new instance is elevated through the "runas" verb and gets the current path as one
        /// quoted argument, its trailing backslashes doubled so that they do not escape the quote.
        /// </summary>
        private void RelaunchAsAdmin()
        {
            if (Scanner.IsAdmin())
            {
                MessageBox.Show(this, "当前已经是管理员权限了。");
                return;
            }
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Application.ExecutablePath,
                    Verb = "runas",
                    UseShellExecute = true
                };
                var target = _txtPath.Text.Trim();
                if (target.Length > 0)
                    psi.Arguments = "\"" + System.Text.RegularExpressions.Regex.Replace(target, @"(\\+)$", "$1$1") + "\"";
                // If the elevation prompt is declined, Start throws and this window stays open.
                // Close runs only after a successful start.
                System.Diagnostics.Process.Start(psi);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "无法以管理员身份启动：" + ex.Message
                    + "\n\n（如果是你在提示框里点了“否”，忽略即可）", "提示");
            }
        }

        // ---------------- 工具 ----------------

        private void Log(string text)
        {
            // Once the log exceeds 200,000 characters, the whole box is cleared before the next
            // line is appended.
            if (_log.TextLength > 200000) _log.Clear();
            _log.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + Environment.NewLine);
        }

        private void SetStatus(string text)
        {
            _status.Text = text;
        }

        /// <summary>
        /// The log file is scan.log in a "FileUnlockHelper" folder under the user's local
        /// application data.
        /// </summary>
        private static string LogDirectory
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FileUnlockHelper");
            }
        }

        private static string LogFile
        {
            get { return Path.Combine(LogDirectory, "scan.log"); }
        }

        /// <summary>
        /// Appends one line per scan in the form "[time] target | 占用者 N | 句柄 N | 管理员 是/否 |
        /// name#pid[kinds]; …". Every failure is ignored so logging never interrupts the UI.
        /// </summary>
        private void AppendScanLog(ScanResult result)
        {
            try
            {
                Directory.CreateDirectory(LogDirectory);
                var sb = new StringBuilder();
                sb.Append("[").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("] ");
                sb.Append(result.Target).Append(" | 占用者 ").Append(result.Holders.Count);
                sb.Append(" | 句柄 ").Append(result.HandlesScanned);
                sb.Append(" | 管理员 ").Append(result.IsAdmin ? "是" : "否");
                if (result.Holders.Count > 0)
                {
                    sb.Append(" | ");
                    for (int i = 0; i < result.Holders.Count; i++)
                    {
                        if (i > 0) sb.Append("; ");
                        var h = result.Holders[i];
                        sb.Append(h.Name).Append("#").Append(h.Pid)
                            .Append("[").Append(Report.KindText(h)).Append("]");
                    }
                }
                // With this UTF-8 encoding a byte-order mark is written only when the file is new,
                // not on every append.
                File.AppendAllText(LogFile, sb.ToString() + Environment.NewLine, new UTF8Encoding(true));
            }
            catch { }
        }
    }
}
