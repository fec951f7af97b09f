/*
 * Runs the main window: you choose a folder, preview where each entry would be moved, and then
 * move the checked entries or undo the last run. A folder can come from the text box, the browse
 * dialog, the Downloads button or a folder handed in by the caller. Each of these ends in
 * PreviewAsync, which snapshots the settings, rules and unchecked paths and runs Organizer.Plan on
 * a background task. The resulting PlanItem list replaces items, and the virtual, owner-drawn
 * ListView reads that list by index. DoSort and DoUndo run Organizer.Run and Organizer.Undo in the
 * background while SetRunning disables input. The running and goPending flags, the loadCts/loadSeq
 * pair and app.Busy keep list builds, sorting, undo and the tray's automatic sort from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using static FolderOrg.Ui;

namespace FolderOrg
{
    /// <summary>메인 창.</summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Client size used when the window is built and passed to Shot.Attach; the constructor
        /// later scales column widths and FitToScreen may shrink the window.
        /// </summary>
        static readonly Size Design = new Size(820, 742);
        static readonly Color Gray = Color.FromArgb(165, 165, 165);
        static readonly Color TextColor = Color.FromArgb(30, 30, 30);

        readonly Settings settings;
        readonly ToolTip tip = new ToolTip();
        readonly TrayApp app;
        /// <summary>
        /// Holds the paths the user unchecked. PreviewAsync copies it into the exclusion set for
        /// Organizer.Plan, so a rebuilt list of the same folder keeps those rows unchecked. It is
        /// cleared when a different folder is requested and compared ignoring case.
        /// </summary>
        readonly HashSet<string> uncheckedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The current plan. The virtual ListView has no rows of its own and reads this list by
        /// index, so code that replaces it must call Fill to resize the view.
        /// </summary>
        List<PlanItem> items = new List<PlanItem>();
        string shownDir;                      // 목록을 채운 폴더(없으면 null)
        string menuFolder;                    // 탐색기 우클릭으로 연 폴더(이번 실행만)
        /// <summary>
        /// Set at the start of every request, even for a folder that fails CheckTarget, so leaving
        /// the text box does not restart a build for a folder that was already asked for.
        /// </summary>
        string askedDir = "";                 // 마지막으로 목록을 청한 폴더
        /// <summary>
        /// filling mutes the change handlers while code writes to the controls. running covers sort
        /// and undo. goPending covers DoSort while it waits for a rebuild. restarting stops a
        /// second Explorer restart from starting.
        /// </summary>
        bool filling, running, goPending, restarting;
        System.Threading.CancellationTokenSource loadCts;   // 목록을 만드는 작업
        /// <summary>
        /// Every request takes ++loadSeq and tags its progress and result with that number.
        /// Example: build 3 is still running when another folder is picked, so seq becomes 4; when
        /// build 3 returns, 3 != 4 and its result is dropped.
        /// </summary>
        int loadSeq;                                        // 현재 만들고 있는 번호(낡은 것은 버림)
        /// <summary>
        /// True only while a build's token source is stored. It becomes null when that build
        /// finishes, when an invalid folder replaces it, or when the form closes.
        /// </summary>
        bool Loading => loadCts != null;
        /// <summary>
        /// Delays the loading guide over a list that is already shown. If the build ends within 250
        /// ms, HideGuide stops the timer and the old list is never covered.
        /// </summary>
        readonly System.Windows.Forms.Timer loadShowTimer = new System.Windows.Forms.Timer { Interval = 250 };
        /// <summary>
        /// DoSort rebuilds the list first if it is more than two minutes old. After a sort or an
        /// undo it is set to DateTime.MinValue, so the next sort always rebuilds.
        /// </summary>
        DateTime builtAt;                                   // 목록을 만든 시각(오래되면 정리 전에 다시)

        // 목록을 만드는 동안의 화면
        Panel guide;
        Label guideHead, guideText;
        ProgressBar guideBar;
        Button guidePick, guidePreview, guideCancel;

        // 아래쪽 상태 줄·진행 표시줄
        ToolStripStatusLabel status;
        ToolStripProgressBar bar;

        // ---- 컨트롤 ----
        TextBox txtDir, txtDays;
        ListView list;
        Label countLabel, menuState, startState, example;
        Button btnBrowse, btnDownloads, btnPreview, btnUndo, btnRules, btnHelp, btnUnreg, btnStartUn, btnExplorer;
        RoundButton btnReport, btnReg, btnStart, btnGo;
        RadioButton[] rbSort, rbOld;
        CheckBox chkSub, chkAutoStart, chkWatch, chkOpen;
        ComboBox cboWatch;
        GroupBox gSort, gAuto, gOld;

        /// <summary>
        /// Build must run before anything that touches controls. Saved bounds, column scaling and
        /// FitToScreen follow, and only then are the settings loaded into the controls and the
        /// passed folder applied.
        /// </summary>
        public MainForm(Settings s, TrayApp owner, string folder)
        {
            settings = s;
            app = owner;
            SuspendLayout();
            Ui.AutoScale(this);
            Text = "Lorvex Folder Organizer " + AppInfo.VersionText;
            Icon = AppInfo.AppIcon;
            Font = Ui.Font;
            BackColor = Color.FromArgb(243, 243, 243);
            ClientSize = Design;
            MinimumSize = new Size(720, 660);
            StartPosition = FormStartPosition.CenterScreen;
            Build();
            ResumeLayout(false);
            PerformLayout();

            // 저장해 둔 위치·크기 — 어느 화면에도 걸치지 않으면 쓰지 않는다
            if (s.WinW > 0 && s.WinH > 0)
            {
                var b = new Rectangle(s.WinX, s.WinY, s.WinW, s.WinH);
                // Saved bounds are used only if they overlap some screen's working area. Bounds
                // from a monitor that is no longer attached leave the form at CenterScreen, but
                // the maximized flag below is still applied.
                if (Screen.AllScreens.Any(sc => sc.WorkingArea.IntersectsWith(b)))
                {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = b;
                }
                if (s.WinMax) WindowState = FormWindowState.Maximized;
            }

            // Column widths are given in unscaled pixels, so at K = 1.5 the 280-pixel name column
            // becomes 420.
            float k = Ui.K(this);
            if (k != 1f)
                foreach (ColumnHeader h in list.Columns) h.Width = (int)(h.Width * k);
            // 글자 높이만으로는 한 줄이 답답해 보인다 — 폭 1의 빈 이미지로 한 줄을 조금 키운다
            list.SmallImageList = new ImageList { ImageSize = new Size(1, (int)(22 * k)) };
            // Runs after the saved bounds are applied, so it clamps against the screen the window
            // will actually open on; it is skipped in screenshot mode.
            if (!Shot.On) FitToScreen();
            // 화면 사진 모드 — 준비가 끝난 뒤 붙인다
            Shot.Attach(this, Design);
            // LoadSettingsToUi writes the saved target into txtDir, so a folder passed in must be
            // applied after it to win.
            LoadSettingsToUi();
            if (folder != null)
            {
                // Normalized with Full so that SameDir and CommitTarget later recognize this
                // folder as the one handed in, even with a trailing backslash.
                menuFolder = Full(folder);
                txtDir.Text = menuFolder;
            }
            RefreshMenuState();
            ActiveControl = btnPreview;
        }

        /// <summary>
        /// Expands to an absolute path and strips trailing backslashes, so "C:\Docs\" and "C:\Docs"
        /// compare equal. If GetFullPath throws on a malformed path, the input comes back
        /// unchanged.
        /// </summary>
        static string Full(string p)
        {
            try { return Path.GetFullPath(p).TrimEnd('\\'); }
            catch { return p; }
        }

        // ================================ 컨트롤 만들기 ================================

        void Build()
        {
            // 가운데: 폴더 줄·목록·명령 줄·카드를 한 열로
            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1,
                Padding = new Padding(12, 10, 12, 6),
            };
            // One full-width column. The row styles are added at the end of Build, once all seven
            // rows exist.
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(main);

            // 아래쪽: 상태 줄 + 진행 표시줄
            var sb = new StatusStrip { SizingGrip = true };
            // Screenshot mode uses the smaller font on the status strip.
            if (Shot.On) sb.Font = Small;
            status = new ToolStripStatusLabel("")
                { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            // Hidden until SetRunning(true) shows it for a sort or an undo.
            bar = new ToolStripProgressBar { Size = new Size(160, 14), Visible = false };
            sb.Items.Add(status);
            sb.Items.Add(bar);
            Controls.Add(sb);

            // 정리할 폴더
            var folderRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 4, AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
            };
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            folderRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var lblDir = new Label { Text = "정리할 폴더", AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 0, 10, 0) };
            txtDir = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 2, 8, 0) };
            // Enter starts a preview. SuppressKeyPress stops the single-line box from handling the
            // key itself.
            txtDir.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Preview(); } };
            // Rebuilds on leaving the box only when the text differs from both the shown folder
            // and the last requested one. Tabbing out of an unchanged box does nothing, and a
            // folder already being built is not restarted.
            txtDir.Leave += (s, e) => { if (!SameDir(txtDir.Text, shownDir) && !SameDir(txtDir.Text, askedDir)) Preview(); };
            btnBrowse = Btn("찾아보기", 92);
            btnBrowse.Margin = new Padding(0, 0, 8, 0);
            btnBrowse.Click += (s, e) => BrowseDir();
            btnDownloads = Btn("다운로드 폴더로", 140);
            btnDownloads.Margin = new Padding(0, 0, 0, 0);
            // Writes the Downloads path and previews it. CommitTarget later stores this folder as
            // an empty target.
            btnDownloads.Click += (s, e) => { txtDir.Text = KnownFolders.Downloads; Preview(); };
            tip.SetToolTip(btnDownloads, KnownFolders.Downloads);
            folderRow.Controls.Add(lblDir, 0, 0);
            folderRow.Controls.Add(txtDir, 1, 0);
            folderRow.Controls.Add(btnBrowse, 2, 0);
            folderRow.Controls.Add(btnDownloads, 3, 0);

            // 목록
            var listPanel = new Panel
            {
                Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White, Margin = new Padding(0, 0, 0, 8),
            };
            // VirtualMode means the row count comes only from VirtualListSize in Fill and each row
            // from RetrieveVirtualItem. OwnerDraw means every cell is painted by the handlers
            // below.
            list = new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = true,
                VirtualMode = true, BorderStyle = BorderStyle.None,
                HeaderStyle = ColumnHeaderStyle.Clickable,
                OwnerDraw = true,
            };
            list.RetrieveVirtualItem += (s, e) =>
            {
                // An index outside items gives a null Tag, which List_DrawSubItem answers by
                // drawing the default. The four extra sub-items are blank because the cell text is
                // drawn straight from the PlanItem.
                PlanItem p = e.ItemIndex >= 0 && e.ItemIndex < items.Count ? items[e.ItemIndex] : null;
                e.Item = new ListViewItem(new[] { p?.Name ?? "", "", "", "", "" }) { Tag = p };
            };
            // 소유자 그리기 — 체크칸과 선택 음영을 직접 그린다
            list.Columns.Add("파일 이름", 280);
            list.Columns.Add("크기", 70);
            list.Columns.Add("날짜", 100);
            list.Columns.Add("옮길 폴더", 170);
            list.Columns.Add("상태", 170);
            list.DrawColumnHeader += List_DrawColumnHeader;
            // Left empty because every cell, including the first, is painted in List_DrawSubItem.
            list.DrawItem += (s, e) => { };
            list.DrawSubItem += List_DrawSubItem;
            // Clicking the first header, where the owner-drawn check box sits, checks or unchecks
            // all rows through CheckAll.
            list.ColumnClick += (s, e) => { if (e.Column == 0) CheckAll(); };
            list.MouseClick += (s, e) => List_Click(e);
            // Without this, a quick second click on a check box would be taken as a double-click
            // and would not toggle.
            list.MouseDoubleClick += (s, e) => List_Click(e);   // 더블클릭의 둘째 눌림도 체크로 받는다
            list.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) List_RightClick(e.Location); };
            // 키보드로도 쓸 수 있게 — Space 체크, 응용 프로그램 키·Shift+F10은 우클릭 메뉴와 같음
            list.KeyDown += (s, e) =>
            {
                // The Apps key or Shift+F10 opens the same menu a right-click would, at a point
                // inside the focused or first selected row.
                if (e.KeyCode == Keys.Apps || (e.Shift && e.KeyCode == Keys.F10))
                {
                    e.Handled = e.SuppressKeyPress = true;
                    int idx = list.FocusedItem != null ? list.FocusedItem.Index
                            : list.SelectedIndices.Count > 0 ? list.SelectedIndices[0] : -1;
                    if (idx >= 0)
                    {
                        Rectangle r = list.GetItemRect(idx);
                        // Example: with a 600-pixel-wide row at K = 1, the point is min(200, 160)
                        // = 160 pixels in and at half the row height. That point stays inside the
                        // row, so HitTest in List_RightClick finds the same item.
                        List_RightClick(new Point(r.X + Math.Min(r.Width / 3, (int)(160 * Ui.K(list))), r.Y + r.Height / 2));
                    }
                }
                else if (e.KeyCode == Keys.Space)
                {
                    e.Handled = e.SuppressKeyPress = true;
                    // Toggles every selected row together; the new state is decided by the first
                    // row that can be changed.
                    Toggle(list.SelectedIndices.Cast<int>().ToList());
                }
            };
            // Keeps the last column filling the width left over.
            list.Resize += (s, e) => FitColumns();

            // 목록 아래 꼬리말: 개수·안내
            var foot = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom, ColumnCount = 2, Height = 30, BackColor = Color.FromArgb(250, 250, 250),
                Padding = new Padding(8, 0, 8, 0),
            };
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foot.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            foot.Paint += (s, e) =>
            {
                // Draws a one-pixel separator along the top edge of the footer.
                using (var p = new Pen(Color.FromArgb(225, 225, 225))) e.Graphics.DrawLine(p, 0, 0, foot.Width, 0);
            };
            countLabel = new Label
            {
                AutoSize = true, Anchor = AnchorStyles.Left,
                ForeColor = Color.FromArgb(85, 85, 85),
            };
            var notice = new Label { AutoSize = true, Anchor = AnchorStyles.Right, ForeColor = AppInfo.Gray, Font = Ui.Small,
                Text = "우리가 만든 폴더(문서·사진…·폴더·오래된 파일)는 목록에 넣지 않습니다" };
            foot.Controls.Add(countLabel, 0, 0);
            foot.Controls.Add(notice, 1, 0);
            // The guide must exist before it is added. BringToFront puts it above the list, and
            // the Guide methods then switch the visibility of both.
            BuildGuide();
            listPanel.Controls.Add(list);
            listPanel.Controls.Add(guide);
            listPanel.Controls.Add(foot);
            guide.BringToFront();

            // 명령 줄
            var cmd = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 9, RowCount = 2, AutoSize = true,
                Margin = new Padding(0, 0, 0, 6),
            };
            // Column 5 takes all spare width, which pushes the registration labels and buttons in
            // columns 6 to 8 to the right edge.
            for (int i = 0; i < 9; i++) cmd.ColumnStyles.Add(i == 5
                ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle(SizeType.AutoSize));

            btnPreview = Btn("미리 보기", 92);
            btnPreview.Click += (s, e) => Preview();
            tip.SetToolTip(btnPreview, "어디로 옮길지 목록에 먼저 보여 줍니다 (아직 옮기지 않음)");
            btnUndo = Btn("되돌리기", 92);
            btnUndo.Click += (s, e) => DoUndo();
            btnRules = Btn("규칙", 72);
            btnRules.Click += (s, e) => EditRules();
            tip.SetToolTip(btnRules, "확장자별로 옮길 폴더를 정합니다");
            btnHelp = Btn("사용법", 72);
            btnHelp.Click += (s, e) => Ui.OpenUrl("https://lorvex.example/apps/folderorg/#howto");
            tip.SetToolTip(btnHelp, "홈페이지에서 사용법을 봅니다");
            // An outline-style round button, unlike the plain Btn buttons beside it.
            btnReport = Ui.OutlineButton("오류 신고", 88);
            btnReport.Click += (s, e) => OpenReport();
            tip.SetToolTip(btnReport, "문제가 있으면 알려 주세요 (파일 첨부 가능)");

            // 오른쪽: 우클릭 메뉴·시작 메뉴 등록
            menuState = new Label
            {
                Text = "우클릭", AutoSize = true, Anchor = AnchorStyles.Right,
                Margin = new Padding(3, 0, 6, 0),
            };
            btnReg = RBtn("등록", 64);
            btnReg.Click += (s, e) => DoRegister(true);
            btnUnreg = Btn("해제", 64);
            btnUnreg.Click += (s, e) => DoRegister(false);
            startState = new Label
            {
                Text = "시작 메뉴", AutoSize = true, Anchor = AnchorStyles.Right,
                Margin = new Padding(3, 6, 6, 0),
            };
            btnStart = RBtn("등록", 64);
            btnStart.Click += (s, e) => DoStartMenu(true);
            btnStartUn = Btn("해제", 64);
            // Gives the second-row buttons a top margin so they line up with the startState label,
            // whose top margin is also 6.
            btnStartUn.Margin = btnStart.Margin = new Padding(0, 6, 6, 0);
            btnStartUn.Click += (s, e) => DoStartMenu(false);

            cmd.Controls.Add(btnPreview, 0, 0);
            cmd.Controls.Add(btnUndo, 1, 0);
            cmd.Controls.Add(btnRules, 2, 0);
            cmd.Controls.Add(btnHelp, 3, 0);
            cmd.Controls.Add(btnReport, 4, 0);
            cmd.Controls.Add(menuState, 6, 0);
            cmd.Controls.Add(btnReg, 7, 0);
            cmd.Controls.Add(btnUnreg, 8, 0);
            cmd.Controls.Add(startState, 6, 1);
            cmd.Controls.Add(btnStart, 7, 1);
            cmd.Controls.Add(btnStartUn, 8, 1);

            // 정리 기준 (라디오 한 줄 + 예시 줄)
            gSort = Group("정리 기준");
            // The index of each radio equals its SortMode value: LoadSettingsToUi checks
            // rbSort[(int)settings.Sort] and UiToSettings casts the checked index back.
            rbSort = Radios(gSort, "종류별", "날짜별", "월별", "종류별 + 월별");
            example = Hint("", 4);
            Flow(gSort).Controls.Add(example);
            Flow(gSort).SetFlowBreak(example, true);
            chkSub = new CheckBox { Text = "하위 폴더도 옮기기", AutoSize = true, Margin = new Padding(0, 6, 10, 3) };
            Flow(gSort).Controls.Add(chkSub);
            Flow(gSort).Controls.Add(Hint("켜면 하위 폴더를 통째로 옮깁니다(종류별은 '폴더'로, 날짜별·월별은 그 날·그 달 폴더로). 우리가 만든 폴더는 건드리지 않습니다."));
            // CheckedChanged fires both for the radio losing the check and for the one gaining it.
            // Reacting only to the checked one gives one OptionChanged per change.
            foreach (var r in rbSort) r.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) OptionChanged(); };
            chkSub.CheckedChanged += (s, e) => OptionChanged();

            // 자동 정리
            gAuto = Group("자동 정리");
            chkAutoStart = new CheckBox { Text = "PC를 켤 때", AutoSize = true, Margin = new Padding(0, 6, 16, 3) };
            chkWatch = new CheckBox { Text = "새 파일이 생기면", AutoSize = true, Margin = new Padding(0, 6, 8, 3) };
            cboWatch = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList, Width = 70,
                Margin = new Padding(0, 3, 8, 3),
            };
            // Items follow Settings.WatchList in order, so AutoChanged can use SelectedIndex as an
            // index into WatchList.
            cboWatch.Items.AddRange(Settings.WatchList.Select(m => m + "분").ToArray());
            var lblWatch = new Label { Text = "뒤에", AutoSize = true, Margin = new Padding(0, 7, 0, 3) };
            Flow(gAuto).Controls.AddRange(new Control[] { chkAutoStart, chkWatch, cboWatch, lblWatch });
            Flow(gAuto).SetFlowBreak(lblWatch, true);
            Flow(gAuto).Controls.Add(Hint("켜 두면 창을 닫아도 알림 영역(시계 옆)에서 정리합니다. 정리할 때마다 작은 알림이 뜨고 [되돌리기]를 누를 수 있습니다.", 0));
            chkAutoStart.CheckedChanged += (s, e) => AutoChanged();
            chkWatch.CheckedChanged += (s, e) => AutoChanged();
            cboWatch.SelectedIndexChanged += (s, e) => AutoChanged();

            // 오래된 파일
            gOld = Group("오래된 파일");
            txtDays = new TextBox { Width = 50, MaxLength = 3, Margin = new Padding(0, 3, 8, 3) };
            // Typing allows only digits and control keys, and MaxLength 3 caps the value at 999.
            // Pasted text is not filtered here, so DaysChanged still checks the range.
            txtDays.KeyPress += (s, e) => { if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar)) e.Handled = true; };
            txtDays.Leave += (s, e) => DaysChanged();
            txtDays.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DaysChanged(); } };
            var lblDays = new Label { Text = "일 넘게 지난 파일은", AutoSize = true, Margin = new Padding(0, 7, 24, 3) };
            Flow(gOld).Controls.Add(txtDays);
            Flow(gOld).Controls.Add(lblDays);
            rbOld = Radios(gOld, "'오래된 파일' 폴더로 옮기기", "휴지통으로", "그대로 두기");
            // Starts a new line after the third radio so the hint sits on its own line.
            Flow(gOld).SetFlowBreak(rbOld[2], true);
            Flow(gOld).Controls.Add(Hint("기간은 1~999일. 받은 날과 고친 날 중 늦은 날로 셉니다. [하위 폴더도 옮기기]를 켜면 기간이 지난 폴더도 통째로 옮깁니다.", 0));
            tip.SetToolTip(rbOld[1], "휴지통으로 보낸 것도 [되돌리기]로 꺼낼 수 있습니다");
            tip.SetToolTip(rbOld[2], "날짜와 상관없이 종류별로만 정리합니다");
            // Same one-call-per-change pattern as the sort radios; the index equals the OldAction
            // value.
            foreach (var r in rbOld) r.CheckedChanged += (s, e) => { if (((RadioButton)s).Checked) OptionChanged(); };

            // 로고 + 정리 후 폴더 열기 + 정리 버튼
            var goRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Margin = new Padding(0, 4, 0, 0),
            };
            goRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            goRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            goRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var logo = Ui.LogoBox(tip, 50);
            logo.Margin = new Padding(0, 0, 20, 0);
            // 정리 버튼 왼쪽 블록 — 체크칸과 설명을 위아래로
            var optCol = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                Anchor = AnchorStyles.Left, Margin = new Padding(0),
            };
            chkOpen = new CheckBox { Text = "정리 후 폴더 열기", AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
            var hintOpen = new Label
            {
                AutoSize = true, ForeColor = Color.FromArgb(85, 85, 85), Font = Ui.Small,
                Margin = new Padding(2, 0, 0, 0),
                Text = "같은 이름이 있으면 '보고서 (2).pdf'처럼 번호를 붙이고, 지우지 않고 옮기기만 합니다.",
            };
            optCol.Controls.Add(chkOpen);
            optCol.Controls.Add(hintOpen);
            btnGo = Ui.AccentButton("정리");
            btnGo.Click += (s, e) => DoSort();
            // Fires once, 250 ms after a build starts over a visible list. If the build is still
            // running by then, the loading guide replaces the list.
            loadShowTimer.Tick += (s, e) => { loadShowTimer.Stop(); if (Loading) GuideLoading(); };
            goRow.Controls.Add(logo, 0, 0);
            goRow.Controls.Add(optCol, 1, 0);
            goRow.Controls.Add(btnGo, 2, 0);

            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));    // 폴더 줄
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));// 목록
            // Adds one AutoSize row for each of these five controls; with the two rows above, that
            // makes seven row styles for rows 0 to 6.
            foreach (var g in new Control[] { cmd, gSort, gAuto, gOld, goRow })
            {
                main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            main.Controls.Add(folderRow, 0, 0);
            main.Controls.Add(listPanel, 0, 1);
            main.Controls.Add(cmd, 0, 2);
            main.Controls.Add(gSort, 0, 3);
            main.Controls.Add(gAuto, 0, 4);
            main.Controls.Add(gOld, 0, 5);
            main.Controls.Add(goRow, 0, 6);
            // The status strip docks to the bottom first, and the table fills the space that is
            // left.
            main.BringToFront();     // 상태 줄(Bottom)이 먼저 자리를 잡고 남은 곳을 채운다
        }

        // 폴더를 고르기 전·목록을 만드는 동안 목록이 있던 자리에 띄우는 안내
        void BuildGuide()
        {
            // Starts hidden. OnShown or PreviewAsync shows it through GuideStart, GuideEmpty or
            // GuideLoading.
            guide = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false };
            var box = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1,
            };
            box.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            box.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Anchor None inside a single cell that takes 100% of the space keeps this block
            // centred while it grows or shrinks with its text.
            var inner = new TableLayoutPanel
            {
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1,
                Anchor = AnchorStyles.None, Margin = new Padding(16),
            };
            guideHead = new Label
            {
                AutoSize = true, Font = Ui.BigBold, ForeColor = TextColor,
                Anchor = AnchorStyles.None, Margin = new Padding(0, 0, 0, 8),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            };
            guideText = new Label
            {
                AutoSize = true, ForeColor = AppInfo.Dim, Anchor = AnchorStyles.None,
                MaximumSize = new Size(520, 0),     // 길면 줄이 바뀐다
                Margin = new Padding(0, 0, 0, 12),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
            };
            guideBar = new ProgressBar
            {
                Size = new Size(360, 16), Anchor = AnchorStyles.None,
                Margin = new Padding(0, 0, 0, 12),
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30,
            };
            var btns = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = false,
                Anchor = AnchorStyles.None, Margin = new Padding(0),
            };
            guidePick = Btn("폴더 고르기", 112);
            guidePick.Click += (s, e) => BrowseDir();
            guidePreview = Btn("미리 보기", 92);
            guidePreview.Click += (s, e) => Preview();
            guideCancel = Btn("취소", 92);
            // Cancels the running build. PreviewAsync then handles OperationCanceledException and
            // shows the stopped message, provided Organizer.Plan observes the token.
            guideCancel.Click += (s, e) => loadCts?.Cancel();
            tip.SetToolTip(guideCancel, "목록 만들기를 멈춥니다 (파일은 옮기지 않음)");
            btns.Controls.AddRange(new Control[] { guidePick, guidePreview, guideCancel });

            inner.Controls.Add(guideHead, 0, 0);
            inner.Controls.Add(guideText, 0, 1);
            inner.Controls.Add(guideBar, 0, 2);
            inner.Controls.Add(btns, 0, 3);
            box.Controls.Add(inner, 0, 0);
            guide.Controls.Add(box);
        }

        /// <summary>
        /// Shows fixed guide text in place of the list and stops any pending loading display. The
        /// preview button appears only when the folder in the box passes CheckTarget, which returns
        /// null for an acceptable folder.
        /// </summary>
        void GuideEmpty(string head, string text)
        {
            loadShowTimer.Stop();
            guideHead.Text = head; guideText.Text = text;
            guideBar.Visible = false;
            guideCancel.Visible = false;
            guidePick.Visible = true;
            guidePreview.Visible = Organizer.CheckTarget(txtDir.Text.Trim()) == null;
            guide.Visible = true;
            list.Visible = false;
        }

        void GuideStart()
        {
            // Adds the line about the preview button only when that button will be shown, that is,
            // when the folder in the box is valid.
            bool ok = Organizer.CheckTarget(txtDir.Text.Trim()) == null;
            GuideEmpty("정리할 폴더를 고르세요",
                "[폴더 고르기]를 누르거나, 탐색기에서 폴더를 우클릭해 [Lorvex 폴더 자동 정리]를 누르세요."
                + (ok ? "\n[미리 보기]를 누르면 위 '정리할 폴더'의 목록을 만듭니다." : ""));
        }

        void GuideLoading()
        {
            // Stopped so a timer that is still running does not call this again later.
            loadShowTimer.Stop();                  // 이후 표시는 타이머가 또 띄우지 않는다
            guideHead.Text = "목록을 만드는 중…";
            // 진행 비율 안내가 나온 뒤에는 글자를 덮어쓰지 않는다
            if (guideText.Tag as string != "progress")
                guideText.Text = "파일 이름을 읽는 중입니다.";
            guideBar.Visible = true;
            guideCancel.Visible = true;
            // Choosing or previewing another folder is offered only outside loading; Cancel is the
            // only action shown while a build runs.
            guidePick.Visible = guidePreview.Visible = false;   // 만드는 중에 또 만들거나 다른 폴더를 못 고르게
            guide.Visible = true;
            list.Visible = false;
        }

        void HideGuide()
        {
            // Stops the delayed guide, so a build that finished quickly never shows it.
            loadShowTimer.Stop();
            guide.Visible = false;
            list.Visible = true;
        }

        /// <summary>
        /// Progress is ignored if it belongs to an older build, if the form is closed, or if no
        /// build is running. The first report switches the marquee to a filled bar. Example: Done
        /// 50 and Total 200 fill a quarter; Done 3 and Total 0 give Maximum 1 and Value 1.
        /// </summary>
        void OnLoadProgress(int seq, (int Done, int Total) p)
        {
            if (seq != loadSeq || IsDisposed || !Loading) return;
            // 첫 진행이 오기 전에는 띠가 돌고, 온 뒤로는 채움 비율로
            if (guideBar.Style != ProgressBarStyle.Continuous) guideBar.Style = ProgressBarStyle.Continuous;
            guideBar.Maximum = Math.Max(1, p.Total);
            guideBar.Value = Math.Min(p.Done, guideBar.Maximum);
            guideText.Tag = "progress";
            guideText.Text = string.Format("{0:N0} / {1:N0}개 확인함\n"
                + "기다리는 동안에도 창은 그대로 쓸 수 있습니다. 다른 폴더를 고르면 새로 만듭니다.", p.Done, p.Total);
            status.Text = string.Format("목록을 만드는 중… {0:N0} / {1:N0}개", p.Done, p.Total);
        }

        // 창 크기가 지금 화면보다 크면 화면에 맞춘다
        void FitToScreen()
        {
            // Uses the screen that holds the saved bounds for a manual position, otherwise the
            // screen under the cursor.
            var wa = (StartPosition == FormStartPosition.Manual ? Screen.FromRectangle(Bounds)
                : Screen.FromPoint(Cursor.Position)).WorkingArea;
            // MinimumSize is lowered first; otherwise setting Bounds could not shrink the window
            // below 720×660. Example: on a 1280×600 working area the minimum becomes 720×600 and
            // the 742-pixel height becomes 600.
            MinimumSize = new Size(Math.Min(MinimumSize.Width, wa.Width),
                                   Math.Min(MinimumSize.Height, wa.Height));
            var b = Bounds;
            b.Width = Math.Min(b.Width, wa.Width);
            b.Height = Math.Min(b.Height, wa.Height);
            if (StartPosition == FormStartPosition.Manual)
            {
                // For a saved position only, the window is moved back inside the working area,
                // with the left and top edges taking priority when it is still too big.
                b.X = Math.Max(wa.Left, Math.Min(b.X, wa.Right - b.Width));
                b.Y = Math.Max(wa.Top, Math.Min(b.Y, wa.Bottom - b.Height));
            }
            Bounds = b;
        }

        Button Btn(string text, int w)
        {
            return new Button
            {
                Text = text, Size = new Size(w, 28),
                UseVisualStyleBackColor = true, Margin = new Padding(0, 0, 8, 0),
            };
        }

        RoundButton RBtn(string text, int w)
        {
            return new RoundButton
            {
                Text = text, Size = new Size(w, 28), Margin = new Padding(0, 0, 6, 0),
            };
        }

        static GroupBox Group(string title)
        {
            // Each group holds a single FlowLayoutPanel as its first child, and Flow relies on
            // that being Controls[0].
            var g = new GroupBox
            {
                Text = title, Dock = DockStyle.Fill, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(10, 4, 10, 6), Margin = new Padding(0, 0, 0, 8),
            };
            var fp = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            g.Controls.Add(fp);
            return g;
        }

        /// <summary>
        /// Valid only for groups built by Group; any other control added to the group first would
        /// break the cast.
        /// </summary>
        static FlowLayoutPanel Flow(GroupBox g) { return (FlowLayoutPanel)g.Controls[0]; }

        static RadioButton[] Radios(GroupBox g, params string[] texts)
        {
            // Returns the radios in the order of the texts, which is the order the enum casts
            // depend on.
            var rbs = texts.Select(t => new RadioButton { Text = t, AutoSize = true, Margin = new Padding(0, 6, 16, 3) }).ToArray();
            Flow(g).Controls.AddRange(rbs);
            return rbs;
        }

        static Label Hint(string text, int left = 4)
        {
            return new Label
            {
                Text = text, AutoSize = true, ForeColor = AppInfo.Dim,
                Margin = new Padding(left, 8, 0, 3),
            };
        }

        // ================================ 목록 그리기 ================================

        void FitColumns()
        {
            // Gives the last column the width left over, with a floor of 120 scaled pixels.
            // Example at K = 1: with column widths 280 + 70 + 100 + 170 = 620 and a client width
            // of 800, the status column gets 800 − 620 − 2 = 178.
            int w = list.Columns[0].Width + list.Columns[1].Width + list.Columns[2].Width + list.Columns[3].Width;
            list.Columns[4].Width = Math.Max((int)(120 * Ui.K(this)), list.ClientSize.Width - w - 2);
        }

        CheckBoxState HeaderState()
        {
            // Only rows that can still be moved count. With none, or with none checked, the header
            // shows unchecked; with all checked it shows checked; anything else shows mixed.
            var movable = items.Where(i => i.CanMove && !i.Done).ToList();
            if (movable.Count == 0 || movable.All(i => !i.Checked)) return CheckBoxState.UncheckedNormal;
            if (movable.All(i => i.Checked)) return CheckBoxState.CheckedNormal;
            return CheckBoxState.MixedNormal;
        }

        void List_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            // Only the first header is drawn by hand, to add the select-all check box in front of
            // its text.
            if (e.ColumnIndex != 0)
            {
                e.DrawDefault = true;
                return;
            }
            e.DrawBackground();
            Graphics g = e.Graphics;
            Size box = CheckBoxRenderer.GetGlyphSize(g, CheckBoxState.UncheckedNormal);
            int x = e.Bounds.X + (int)(5 * Ui.K(list));
            CheckBoxRenderer.DrawCheckBox(g, new Point(x, e.Bounds.Y + (e.Bounds.Height - box.Height) / 2), HeaderState());
            // The header text starts after the check box and an 8-pixel gap, scaled by K.
            var r = new Rectangle(x + box.Width + (int)(8 * Ui.K(list)), e.Bounds.Y, e.Bounds.Width, e.Bounds.Height);
            TextRenderer.DrawText(g, e.Header.Text, list.Font, r, TextColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        void List_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            // A row whose index fell outside items carries no PlanItem and is drawn the default
            // way.
            var it = e.Item.Tag as PlanItem;
            if (it == null) { e.DrawDefault = true; return; }
            Graphics g = e.Graphics;
            float k = Ui.K(list);                       // 글자 기준 배율(ColumnHeader.Width에는 이미 곱해져 있다)
            Rectangle r = e.Bounds;
            // Narrowed to the first column's width so its background and text stay in that column.
            if (e.ColumnIndex == 0) r.Width = list.Columns[0].Width;

            // 첫 칸은 첫 열 폭만 칠한다
            using (var bg = new SolidBrush(e.Item.Selected && list.Focused ? Color.FromArgb(253, 236, 224) : Color.White))
                g.FillRectangle(bg, r);

            bool skipped = !it.CanMove;
            // A checked old file that has not failed is drawn in the accent colour. Rows that
            // cannot move are grey, which takes priority.
            bool on = it.CanMove && it.Old && it.Checked && !it.Failed;   // 오래된 파일이 체크된 행은 강조색으로
            Color fore = skipped ? Gray : on ? AppInfo.Accent : TextColor;
            Font f = list.Font;

            string text;
            switch (e.ColumnIndex)
            {
                case 0:
                    // Rows that cannot move show a disabled mixed box, so a click on them looks
                    // inert; Toggle also skips them.
                    var state = !it.CanMove ? CheckBoxState.MixedDisabled
                        : it.Checked ? CheckBoxState.CheckedNormal : CheckBoxState.UncheckedNormal;
                    Size box = CheckBoxRenderer.GetGlyphSize(g, state);
                    int x = r.X + (int)(5 * k);
                    CheckBoxRenderer.DrawCheckBox(g, new Point(x, r.Y + (r.Height - box.Height) / 2), state);
                    x += box.Width + (int)(8 * k);
                    if (it.IsDir)
                    {
                        // Folder rows get a small drawn folder icon between the check box and the
                        // name, shifting the name 22 scaled pixels right.
                        DrawFolder(g, new Rectangle(x, r.Y + (r.Height - (int)(13 * k)) / 2, (int)(17 * k), (int)(13 * k)), skipped);
                        x += (int)(22 * k);
                    }
                    text = it.Name;
                    r = new Rectangle(x, r.Y, r.Right - x, r.Height);
                    break;
                case 1:
                    // The size column shows "-" for a negative size, or for a row that cannot move
                    // and whose note starts with a fixed prefix.
                    text = it.Size < 0 || (!it.CanMove && it.Note.StartsWith("받는 중"))
                        ? "-" : SizeText(it.Size);
                    break;
                case 2:
                    // Skipped rows whose note starts with either of two prefixes show a fixed word
                    // instead of the date.
                    text = !it.CanMove && (it.Note.StartsWith("받는 중") || it.Note.StartsWith("방금")) ? "방금"
                        : it.Date.ToString("yyyy-MM-dd");
                    break;
                case 3:
                    text = it.CanMove ? "→ " + it.DestText : "-";
                    // 고른 파일이 어디로 가는지 굵게
                    if (it.CanMove && it.Checked && !it.Done) f = Ui.Bold;
                    break;
                default:
                    text = it.StatusText;
                    // Failed rows use the error colour and finished rows the success colour, with
                    // failure taking priority.
                    if (it.Failed) fore = AppInfo.Bad;
                    else if (it.Done) fore = AppInfo.Ok;
                    break;
            }
            // Other cells get a 6-pixel left inset. The first cell already starts after the check
            // box and icon, so it gets no inset.
            var tr = new Rectangle(r.X + (e.ColumnIndex == 0 ? 0 : (int)(6 * k)), r.Y, r.Width - (int)(6 * k), r.Height);
            TextRenderer.DrawText(g, text, f, tr, fore,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Draws a darker tab over a lighter body. Example for a 17×13 rectangle: the tab is 6×4 at
        /// the top left, and the body starts 2 pixels down and is 11 pixels tall. Grey tones are
        /// used for rows that cannot move.
        /// </summary>
        static void DrawFolder(Graphics g, Rectangle r, bool gray)
        {
            Color body = gray ? Color.FromArgb(226, 210, 168) : Color.FromArgb(232, 184, 74);
            using (var b = new SolidBrush(gray ? Color.FromArgb(214, 196, 150) : Color.FromArgb(214, 160, 50)))
                g.FillRectangle(b, r.X, r.Y, r.Width * 2 / 5, r.Height / 4 + 1);
            using (var b = new SolidBrush(body))
                g.FillRectangle(b, r.X, r.Y + r.Height / 5, r.Width, r.Height - r.Height / 5);
        }

        void List_Click(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            var hit = list.HitTest(e.Location);
            if (hit.Item == null) return;
            // X is measured from the row's left edge, so horizontal scrolling does not shift the
            // hit area.
            int x = e.X - list.GetItemRect(hit.Item.Index).X;
            // Only the first 30 scaled pixels, the check box area, toggle the row; clicks
            // elsewhere just select it.
            if (x < 0 || x > (int)(30 * Ui.K(list))) return;   // 체크칸 위를 맞힌 경우만
            Toggle(new[] { hit.Item.Index });
        }

        // 폴더 행의 우클릭 메뉴 — 항상 제외를 켜고 끈다
        void List_RightClick(Point pt)
        {
            // Ignored while a sort, an undo or a list build is running.
            if (running || Loading) return;           // 정리·되돌리기·목록을 만드는 동안은 손대지 않는다
            var hit = list.HitTest(pt);
            if (hit.Item == null || hit.Item.Index < 0 || hit.Item.Index >= items.Count) return;
            PlanItem it = items[hit.Item.Index];
            // Only folder rows that have not been moved yet and still exist on disk get the menu.
            if (!it.IsDir || it.Done || !Directory.Exists(it.Path)) return;
            list.SelectedIndices.Clear();
            list.SelectedIndices.Add(hit.Item.Index);
            // The row counts as kept if the plan marked it so or if Organizer.IsAlwaysKept reports
            // it now.
            bool kept = it.AlwaysKept || Organizer.IsAlwaysKept(it.Path);
            var menu = new ContextMenuStrip { Font = Ui.Font, ShowImageMargin = false };
            var off = new ToolStripMenuItem(kept ? "항상 제외 풀기" : "이 폴더 항상 제외");
            off.ToolTipText = kept ? "다음 정리부터 이 폴더도 다시 옮길 수 있습니다"
                : "이 폴더 안에 숨김 표시 파일을 두어, 다음부터 정리·자동 정리에서 늘 빼 둡니다";
            off.Click += (s, e) => SetAlwaysKeep(it, !kept);
            menu.Items.Add(off);
            // BeginInvoke defers disposal until the current message has finished, so the menu is
            // not disposed inside its own Closed event.
            menu.Closed += (s, e) => BeginInvoke(new Action(() => menu.Dispose()));
            menu.Show(list, pt);
        }

        void SetAlwaysKeep(PlanItem it, bool on)
        {
            // On failure the message is shown and the list is left as it was. On success the path
            // leaves the unchecked set and the list is rebuilt so the row shows its new state.
            try { Organizer.SetAlwaysKeep(it.Path, on); }
            catch (Exception ex)
            {
                MessageBox.Show(this, (on ? "이 폴더를 항상 제외하지 못했습니다." : "항상 제외를 풀지 못했습니다.")
                    + "\n" + ex.Message, "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            uncheckedPaths.Remove(it.Path);
            Preview();
        }

        void Toggle(IList<int> idx)
        {
            if (running || Loading) return;            // 정리·되돌리기·목록을 만드는 동안은 체크를 바꾸지 않는다
            // Indexes outside items and rows that cannot move or are already done are dropped.
            var picked = idx.Where(i => i >= 0 && i < items.Count).Select(i => items[i])
                .Where(it => it.CanMove && !it.Done).ToList();
            if (picked.Count == 0) return;
            // All picked rows take the opposite of the first one's state. Example: one checked and
            // one unchecked row both end up unchecked.
            bool check = !picked[0].Checked;
            foreach (var it in picked)
            {
                it.Checked = check;
                // Mirrors each change into uncheckedPaths so the next rebuild keeps it.
                if (check) uncheckedPaths.Remove(it.Path); else uncheckedPaths.Add(it.Path);
            }
            list.Invalidate();
            UpdateCounts();
        }

        void CheckAll()
        {
            if (running || Loading) return;            // 정리·되돌리기·목록을 만드는 동안은 체크를 바꾸지 않는다
            // If every movable row is checked, this unchecks them all; otherwise, including the
            // mixed state, it checks them all.
            bool check = HeaderState() != CheckBoxState.CheckedNormal;
            foreach (var it in items)
            {
                if (it.CanMove && !it.Done)
                {
                    it.Checked = check;
                    if (check) uncheckedPaths.Remove(it.Path); else uncheckedPaths.Add(it.Path);
                }
            }
            list.Invalidate();
            UpdateCounts();
        }

        void Fill()
        {
            list.BeginUpdate();
            list.SelectedIndices.Clear();
            // Setting the size to 0 first makes the view request every row again, even when the
            // new plan has the same number of rows.
            list.VirtualListSize = 0;
            list.VirtualListSize = items.Count;
            list.EndUpdate();
            list.Invalidate();
            UpdateCounts();
        }

        void UpdateCounts()
        {
            // Movable rows are split into checked files, checked folders and unchecked rows.
            // Skipped rows are split by their note: a fixed suffix means skipped, a fixed prefix
            // means left in a subfolder, and the rest count as left in place.
            int moving = items.Count(i => i.CanMove && i.Checked && !i.IsDir && !i.Done);
            int movingDirs = items.Count(i => i.CanMove && i.Checked && i.IsDir && !i.Done);
            int excluded = items.Count(i => i.CanMove && !i.Checked);
            int always = items.Count(i => i.AlwaysKept);
            int blocked = items.Count(i => !i.CanMove && i.Note.EndsWith("건너뜀"));
            int belowOld = items.Count(i => !i.CanMove && !i.AlwaysKept && i.Note.StartsWith("하위 폴더"));
            // Example: a row that cannot move, is not always kept, and whose note has neither the
            // suffix nor the prefix is counted under the left-as-is part.
            int kept = items.Count(i => !i.CanMove && !i.AlwaysKept && !i.Note.EndsWith("건너뜀") && !i.Note.StartsWith("하위 폴더"));
            // The file count is always shown; the other parts appear only when they are above
            // zero.
            var parts = new List<string> { string.Format("옮길 파일 {0}개", moving) };
            if (movingDirs > 0) parts.Add(string.Format("폴더 {0}개", movingDirs));
            if (excluded > 0) parts.Add(string.Format("제외 {0}개", excluded));
            if (always > 0) parts.Add(string.Format("항상 제외 {0}개", always));
            if (blocked > 0) parts.Add(string.Format("건너뜀 {0}개", blocked));
            if (kept > 0) parts.Add(string.Format("그대로 {0}개", kept));
            if (belowOld > 0) parts.Add(string.Format("하위 폴더 그대로 {0}개", belowOld));
            countLabel.Text = string.Join(" · ", parts);
            // Repaints the top 40 pixels so the header's select-all box reflects the new checks.
            list.Invalidate(new Rectangle(0, 0, list.Width, 40));   // 머리글의 '모두 선택' 칸까지 다시 그린다
            // Skipped during a run so the progress text in the status bar is not replaced.
            if (!running) UpdateStatus(null);
        }

        void UpdateStatus(string head)
        {
            // With head null, builds the summary from items, or a prompt when no list is shown.
            // Markers are then added when automatic sorting is on, or when the shown folder is the
            // folder handed in and differs from the saved target.
            int files = items.Count(i => !i.IsDir);
            int dirs = items.Count(i => i.IsDir);
            int moving = items.Count(i => i.CanMove && i.Checked && !i.Done);
            string msg = head;
            if (msg == null)
                msg = shownDir == null ? "폴더를 고르면 목록을 먼저 보여 줍니다(아직 옮기지 않음)"
                    : string.Format("파일 {0}개", files) + (dirs > 0 ? string.Format(" · 폴더 {0}개", dirs) : "") + string.Format(" · 옮길 {0}개", moving);
            if (settings.AutoStart || settings.AutoWatch) msg += " · 자동 정리 켜짐";
            // 우클릭으로 연 폴더가 자동 정리 폴더와 다르면 알린다
            if (menuFolder != null && SameDir(shownDir, menuFolder) && settings.TargetOrDefault != null
                && !SameDir(menuFolder, settings.TargetOrDefault))
                msg += " (우클릭으로 연 폴더 · 자동 정리는 원래 폴더)";
            status.Text = msg;
        }

        static bool SameDir(string a, string b)
        {
            // Null on either side gives false. Both sides are trimmed and passed through Full
            // before a case-insensitive comparison.
            return a != null && b != null &&
                string.Equals(Full(a.Trim()), Full(b.Trim()), StringComparison.OrdinalIgnoreCase);
        }

        // ================================ 목록 작성(미리 보기) ================================

        Task<bool> Preview()
        {
            // Returns whether a list was built; DoSort awaits it, and other callers ignore the
            // result.
            return PreviewAsync();
        }

        async Task<bool> PreviewAsync()
        {
            // 정리 중에는 목록을 바꾸지 않는다
            if (running) return false;
            // Cancels any build still running; its result will also fail the loadSeq check.
            loadCts?.Cancel();        // 만들던 목록은 버린다
            string dir = txtDir.Text.Trim();
            askedDir = dir;
            string why = Organizer.CheckTarget(dir);
            // The unchecked set belongs to one folder, so it is cleared when the requested folder
            // differs from the one shown.
            if (!SameDir(dir, shownDir)) uncheckedPaths.Clear();
            // Increments loadSeq without starting a build, so an older build that is still
            // finishing is also dropped.
            if (why != null)    // 고른 폴더를 정리할 수 없다 — 목록을 비우고 까닭을 보여 준다
            {
                loadCts = null;
                loadSeq++;
                items = new List<PlanItem>();
                shownDir = null;
                Fill();
                GuideEmpty(why, "[폴더 고르기]로 정리할 폴더를 고르세요.");
                status.Text = why;
                return false;
            }
            // The folder is normalized and committed as the target before planning. CommitTarget
            // may save settings and tell the tray app.
            dir = Full(dir);
            CommitTarget(dir);
            UiToSettings();
            // The clone, the loaded rules and the copied exclusion set make the background plan
            // independent of later UI changes.
            Settings snap = settings.Clone();           // 백그라운드에서 써도 실행 도중 설정이 바뀌지 않게
            var rules = Rules.Load();
            // A copy, because Toggle and CheckAll change uncheckedPaths on the UI thread while Plan
            // reads this set.
            var excl = new HashSet<string>(uncheckedPaths, StringComparer.OrdinalIgnoreCase);

            // 목록을 만드는 동안에도 창은 멈추지 않는다 — 새로 고르면 이전 작업은 멈춘다
            var cts = new System.Threading.CancellationTokenSource();
            loadCts = cts;
            int seq = ++loadSeq;
            // Also resets the bar to a marquee until this build's first progress report arrives.
            guideText.Tag = null;     // 지난 진행 비율 안내를 되살리지 않는다
            guideBar.Style = ProgressBarStyle.Marquee;
            status.Text = "목록을 만드는 중…";

            // 안내가 떠 있거나 목록이 비었으면 바로 안내를, 아니면 잠깐 기다렸다가 띄운다
            if (guide.Visible || items.Count == 0) GuideLoading();
            else loadShowTimer.Start();

            // Captures seq so OnLoadProgress can drop reports from an older build.
            var prog = new Progress<(int Done, int Total)>(p => OnLoadProgress(seq, p));
            List<PlanItem> result = null;
            string fail = null;
            bool stopped = false;
            try
            {
                result = await Task.Run(() => Organizer.Plan(dir, snap, rules, excl, cts.Token, prog));
            }
            catch (OperationCanceledException) { stopped = true; }
            catch (Exception ex) { fail = ex.Message; }
            finally { cts.Dispose(); }
            // A newer request or a closed form makes this result irrelevant, and nothing below
            // runs.
            if (seq != loadSeq || IsDisposed) return false;     // 낡은 요청과 닫힌 폼은 버린다
            loadCts = null;
            // Refreshes the undo button after every build, since an automatic sort may have
            // created a new record meanwhile.
            btnUndo.Enabled = Organizer.Last() != null;
            // On cancel or error the list is emptied and the guide explains which of the two
            // happened.
            if (result == null)
            {
                items = new List<PlanItem>();
                shownDir = null;
                Fill();
                if (stopped)
                {
                    GuideEmpty("목록 만들기를 멈췄습니다", "[미리 보기]를 누르면 다시 만듭니다. 파일이 많으면 시간이 조금 걸립니다.");
                    status.Text = "목록 만들기를 멈췄습니다.";
                }
                else
                {
                    GuideEmpty("폴더를 읽지 못했습니다", fail);
                    status.Text = "폴더를 읽지 못했습니다: " + fail;
                }
                return false;
            }
            // Records the build time that DoSort uses for its two-minute check, then shows the
            // list and refreshes the example path.
            items = result;
            shownDir = dir;
            builtAt = DateTime.Now;
            HideGuide();
            Fill();
            UpdateExample();
            return true;
        }

        /// <summary>
        /// Nothing is saved for the folder handed in. Choosing any other folder clears that marker
        /// so it is not treated as temporary again.
        /// </summary>
        void CommitTarget(string dir)
        {
            // 탐색기 우클릭으로 연 폴더는 이번 실행만 — 저장된 정리 폴더를 바꾸지 않는다
            if (menuFolder != null && SameDir(dir, menuFolder)) return;
            menuFolder = null;
            // 다운로드 폴더는 비워서 저장한다
            string want = SameDir(dir, KnownFolders.Downloads) ? "" : dir;
            // Settings are saved and app.Apply is called only when the stored target changes or
            // was never set.
            if (want != settings.Target || !settings.HasTarget)
            {
                settings.Target = want;
                settings.HasTarget = true;
                settings.Save();
                app?.Apply();
            }
        }

        // ================================ 실행 (비동기) ================================

        async void DoSort()
        {
            // Extra clicks while a sort or its rebuild is pending are dropped, as are clicks while
            // the tray's automatic sort reports Busy.
            if (running || goPending) return;     // 앞의 누름을 처리하는 동안 다시 눌린 것은 버린다
            if (app != null && app.Busy)
            {
                status.Text = "자동 정리 중입니다. 잠시 뒤 다시 누르세요.";
                return;
            }
            // 목록이 없거나, 다른 폴더거나, 오래됐으면 먼저 다시 만든다
            if (!(!Loading && shownDir != null && SameDir(txtDir.Text, shownDir)
                && (DateTime.Now - builtAt).TotalMinutes < 2))
            {
                goPending = true;
                bool ready;
                try { ready = await Preview(); }
                finally { goPending = false; }
                if (!ready || IsDisposed) return;
            }
            if (shownDir == null) return;
            // Stops with a message when no movable row is checked.
            if (!items.Any(i => i.CanMove && i.Checked))
            {
                MessageBox.Show(this, "옮길 파일이 없습니다.", "Lorvex Folder Organizer",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            UiToSettings();                       // [정리 후 폴더 열기]를 막 바꿨어도 지금 화면대로
            settings.Save();
            // Disables input and shows the bar before the background run starts.
            SetRunning(true);
            string dir = shownDir;
            // The run gets the list object as previewed. Preview refuses to run while running is
            // set, so items is not replaced during the run.
            var snapshot = items;                 // 미리 보던 그대로만 옮긴다
            RunResult r = null;
            var prog = new Progress<(int Done, int Total)>(p =>
            {
                // Reports that arrive after SetRunning(false) or after closing are dropped. The
                // list is repainted so each row's status column updates.
                if (IsDisposed || !running) return;     // 끝난 뒤에 밀려온 진행 표시는 버린다
                bar.Maximum = Math.Max(1, p.Total);
                bar.Value = Math.Min(p.Done, bar.Maximum);
                status.Text = string.Format("정리하는 중… {0:N0} / {1:N0}개", p.Done, p.Total);
                list.Invalidate();
            });
            try { r = await Task.Run(() => Organizer.Run(dir, snapshot, prog)); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "정리하지 못했습니다.\n" + ex.Message, "Lorvex Folder Organizer",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { SetRunning(false); builtAt = DateTime.MinValue; }   // 정리 뒤 목록은 낡은 것으로 본다
            list.Invalidate();
            if (r == null) return;
            UpdateCounts();
            // Example: 12 moved, 3 recycled, 0 failed gives the moved and recycled parts plus the
            // undo hint.
            string head = string.Format("{0}개 옮김", r.Moved)
                + (r.Recycled > 0 ? string.Format(" · 휴지통 {0}개", r.Recycled) : "")
                + (r.Failed > 0 ? string.Format(" · 실패 {0}개", r.Failed) : "")
                + " · [되돌리기]로 원래대로";
            UpdateStatus(head);
            btnUndo.Enabled = Organizer.Last() != null;
            if (r.Failed > 0)
            {
                // At most eight error lines are listed, followed by an ellipsis when there are
                // more.
                MessageBox.Show(this,
                    string.Format("{0}개는 옮기지 못했습니다.\n", r.Failed) + string.Join("\n", r.Errors.Take(8))
                    + (r.Errors.Count > 8 ? "\n…" : ""), "Lorvex Folder Organizer",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            // The folder is opened only if the option is on and the run handled at least one
            // entry.
            if (settings.OpenFolder && r.Total > 0) Ui.OpenFolder(dir);
        }

        async void DoUndo()
        {
            // Not started during a sort or its pending rebuild, nor while the tray's automatic
            // sort is busy.
            if (running || goPending) return;     // 다른 작업이 도는 동안에는 시작하지 않는다
            if (app != null && app.Busy)
            {
                status.Text = "자동 정리 중입니다. 잠시 뒤 다시 누르세요.";
                return;
            }
            var last = Organizer.Last();
            // With no undo record, the button is disabled and nothing else happens.
            if (last == null)
            {
                btnUndo.Enabled = false;
                return;
            }
            var ask = MessageBox.Show(this,
                string.Format("마지막 정리({0:MM-dd HH:mm} · {1}개)를 원래 자리로 돌려놓을까요?\n폴더: {2}",
                    last.When, last.Count, last.Target),
                "Lorvex Folder Organizer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ask != DialogResult.Yes) return;

            // 되돌리는 동안 자동 정리가 끼어들지 않게
            if (app != null) app.Busy = true;
            SetRunning(true);
            var prog = new Progress<(int Done, int Total)>(p =>
            {
                if (IsDisposed || !running) return;     // 끝난 뒤에 밀려온 진행 표시는 버린다
                bar.Maximum = Math.Max(1, p.Total);
                bar.Value = Math.Min(p.Done, bar.Maximum);
                status.Text = string.Format("되돌리는 중… {0:N0} / {1:N0}개", p.Done, p.Total);
            });
            UndoResult r;
            try
            {
                r = await Task.Run(() => Organizer.Undo(prog));
            }
            catch (Exception ex)
            {
                r = null;
                MessageBox.Show(this, "되돌리지 못했습니다.\n" + ex.Message, "Lorvex Folder Organizer",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                if (app != null) app.Busy = false;
                // SetRunning is skipped after closing, but the flags above are still reset.
                if (!IsDisposed) SetRunning(false);
                builtAt = DateTime.MinValue;
            }
            if (r == null || IsDisposed) return;
            // Hands the undo result to the tray app through Keep.
            app?.Keep(r);
            string msg = string.Format("{0}개를 원래 자리로 돌려놓았습니다.", r.Restored);
            // Missing and failed entries are counted together, and at most eight errors are
            // listed.
            if (r.Missing + r.Failed > 0)
                msg += string.Format("\n\n돌려놓지 못한 것 {0}개:\n", r.Missing + r.Failed)
                    + string.Join("\n", r.Errors.Take(8));
            MessageBox.Show(this, msg, "Lorvex Folder Organizer", MessageBoxButtons.OK,
                r.Missing + r.Failed > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            // Rebuilds the list if one is shown or being built; otherwise only the undo button is
            // refreshed.
            if (shownDir != null || Loading) Preview();
            else btnUndo.Enabled = Organizer.Last() != null;
        }

        // 창이 떠 있는 채 자동 정리가 돌았을 때 — 보이는 목록을 다시 만든다
        public void AfterAutoSort()
        {
            // Called from outside after an automatic sort; ignored if the window is closed or busy
            // with its own run.
            if (IsDisposed || running) return;
            if (shownDir != null) Preview();
            btnUndo.Enabled = Organizer.Last() != null;
        }

        // 두 번째 실행에서 받은 폴더로 창을 연다
        public void OpenFolderFromMenu(string folder)
        {
            // Ignored during a run. Otherwise it marks the folder as handed in, so CommitTarget
            // will not save it, and previews it.
            if (running) return;
            menuFolder = Full(folder);
            txtDir.Text = menuFolder;
            Preview();
        }

        void SetRunning(bool on)
        {
            // The list and the automatic-sort group stay enabled. Check changes are still blocked
            // because Toggle, CheckAll and List_RightClick test running.
            running = on;
            btnGo.Enabled = !on;
            bar.Visible = on;
            // Reset so a new run's bar does not start from the previous run's value.
            bar.Value = 0;     // 새 작업이 앞 작업의 비율을 물려받지 않게
            Cursor = on ? Cursors.AppStarting : Cursors.Default;
            foreach (var c in new Control[] { gSort, gOld, txtDir, btnBrowse, btnDownloads,
                btnPreview, btnUndo, btnRules }) c.Enabled = !on;
        }

        void EditRules()
        {
            // The list is rebuilt only when the dialog returns OK and a list is shown or being
            // built.
            using (var f = new RulesForm())
                if (f.ShowDialog(this) == DialogResult.OK)
                    if (shownDir != null || Loading) Preview();    // 바뀐 규칙이 보이는 목록에 들어가게
        }

        void BrowseDir()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "정리할 폴더를 고르세요";
                // Opens at the folder currently in the box; picking a folder previews it at once.
                dlg.SelectedPath = txtDir.Text;
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    txtDir.Text = dlg.SelectedPath;
                    Preview();              // 고르면 목록을 먼저 보여 준다
                }
            }
        }

        void OpenReport()
        {
            // Writes the current control values into settings before the report form reads them,
            // and passes the failed rows as "name: error" lines.
            UiToSettings();                       // 신고에 지금 화면의 설정이 담기게
            var fails = items.Where(i => i.Failed).Select(i => i.Name + ": " + i.Error);
            using (var f = new ReportForm(settings, fails))
                f.ShowDialog(this);
        }

        // ================================ 설정 <-> 화면 ================================

        void LoadSettingsToUi()
        {
            // filling mutes OptionChanged and AutoChanged while the controls are written, so
            // loading does not save settings or start builds.
            filling = true;
            txtDir.Text = settings.TargetOrDefault ?? "";
            rbSort[(int)settings.Sort].Checked = true;
            chkSub.Checked = settings.MoveSubfolders;
            chkAutoStart.Checked = settings.AutoStart;
            chkWatch.Checked = settings.AutoWatch;
            // A saved minute value that is not in WatchList gives -1, which Math.Max turns into
            // the first entry.
            cboWatch.SelectedIndex = Math.Max(0, Array.IndexOf(Settings.WatchList, settings.WatchMinutes));
            txtDays.Text = settings.OldDays.ToString();
            rbOld[(int)settings.OldAction].Checked = true;
            chkOpen.Checked = settings.OpenFolder;
            filling = false;
            UpdateExample();
        }

        void UiToSettings()
        {
            // With no radio checked, FindIndex returns -1 and the first mode is used.
            settings.Sort = (SortMode)Math.Max(0, Array.FindIndex(rbSort, r => r.Checked));
            settings.MoveSubfolders = chkSub.Checked;
            settings.OldAction = (OldAction)Math.Max(0, Array.FindIndex(rbOld, r => r.Checked));
            int d;
            // A value outside 1 to 999 or unparsable leaves OldDays unchanged. Automatic-sort
            // fields and the target are not written here.
            if (int.TryParse(txtDays.Text, out d) && d >= 1 && d <= 999) settings.OldDays = d;
            settings.OpenFolder = chkOpen.Checked;
        }

        void OptionChanged()
        {
            if (filling) return;
            UiToSettings();
            settings.Save();
            UpdateExample();
            // Saves, refreshes the example, and rebuilds the list if one is shown or being built,
            // so the new option takes effect at once.
            if (shownDir != null || Loading) Preview();       // 바뀐 옵션이 보이는 목록에 바로 들어가게
        }

        void DaysChanged()
        {
            int d;
            // Example: "0" or an empty box puts back the saved value and shows the range hint;
            // "30" when 30 is already saved changes nothing.
            if (!int.TryParse(txtDays.Text, out d) || d < 1 || d > 999)
            {
                txtDays.Text = settings.OldDays.ToString();
                status.Text = "기간은 1~999일로 적어 주세요.";
                return;
            }
            if (d != settings.OldDays) OptionChanged();
        }

        async void AutoChanged()
        {
            if (filling) return;
            // Turning either option on needs a target. If none is set and PickAutoFolder declines,
            // both boxes are unchecked again quietly under filling.
            if (chkAutoStart.Checked || chkWatch.Checked)
            {
                if (settings.TargetOrDefault == null && !PickAutoFolder())
                {
                    filling = true;
                    chkAutoStart.Checked = chkWatch.Checked = false;
                    filling = false;
                    return;
                }
            }
            settings.AutoStart = chkAutoStart.Checked;
            settings.AutoWatch = chkWatch.Checked;
            // A combo box with no selection (-1) maps to the first WatchList entry.
            settings.WatchMinutes = Settings.WatchList[Math.Max(0, cboWatch.SelectedIndex)];
            settings.Save();
            app?.Apply();
            UpdateStatus(null);
        }

        // 자동 정리할 폴더가 정해지지 않았을 때 — 보이는 목록의 폴더나 칸에 적힌 폴더로 정할지 묻는다
        bool PickAutoFolder()
        {
            // Uses the shown folder, or else the typed folder if it passes CheckTarget.
            string chosen = shownDir ?? (Organizer.CheckTarget(txtDir.Text.Trim()) == null ? Full(txtDir.Text.Trim()) : null);
            if (chosen == null)
            {
                MessageBox.Show(this, "자동 정리할 폴더를 먼저 고르세요.\n[찾아보기]나 [다운로드 폴더로]로 '정리할 폴더'를 정하면 켤 수 있습니다.",
                    "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            var ask = MessageBox.Show(this, "자동 정리할 폴더를 이 폴더로 정할까요?\n" + chosen,
                "Lorvex Folder Organizer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (ask != DialogResult.Yes) return false;
            // Stored the same way as in CommitTarget, with Downloads as an empty string. Clearing
            // menuFolder makes the chosen folder a saved one rather than a handed-in one.
            settings.Target = SameDir(chosen, KnownFolders.Downloads) ? "" : chosen;
            settings.HasTarget = true;
            menuFolder = null;
            settings.Save();
            return true;
        }

        void UpdateExample()
        {
            // 컨트롤이 다 만들어지기 전에는 건너뛴다
            if (example == null || rbSort == null) return;
            // Uses the shown or typed folder's last name, or a fixed placeholder when there is
            // none.
            string folder = Path.GetFileName((shownDir ?? txtDir.Text).Trim().TrimEnd('\\'));
            if (string.IsNullOrEmpty(folder)) folder = "정리할 폴더";
            // The first enabled rule that is not the Other rule gives the type folder; with none,
            // a fixed folder name is used.
            string doc = Rules.Load().FirstOrDefault(r => r.On && !r.Other)?.Folder ?? "문서";
            string ym = DateTime.Now.ToString("yyyy-MM");
            string ymd = DateTime.Now.ToString("yyyy-MM-dd");
            SortMode s = (SortMode)Math.Max(0, Array.FindIndex(rbSort, r => r.Checked));
            // Example: for Downloads with the Type mode checked and a rule folder named Docs, the
            // text is Downloads\Docs\ followed by the sample file. The last mode nests a
            // year-month folder under the type folder.
            string path = s == SortMode.Month ? folder + "\\" + ym + "\\보고서.pdf"
                : s == SortMode.Day ? folder + "\\" + ymd + "\\보고서.pdf"
                : s == SortMode.Type ? folder + "\\" + doc + "\\보고서.pdf"
                : folder + "\\" + doc + "\\" + ym + "\\보고서.pdf";
            example.Text = "예: " + path;
        }

        void RefreshMenuState()
        {
            // Registered states use the strong look and enable the matching remove button.
            bool ok = ShellMenu.IsRegistered;
            btnReg.Look = ok ? ButtonLook.Strong : ButtonLook.Out;
            tip.SetToolTip(btnReg, (ok ? "등록되어 있습니다. " : "") + "탐색기에서 폴더나 폴더 빈 곳을 우클릭하면 [Lorvex 폴더 자동 정리]가 나옵니다");
            btnUnreg.Enabled = ok;
            bool up = StartMenu.IsRegistered;
            btnStart.Look = up ? ButtonLook.Strong : ButtonLook.Out;
            tip.SetToolTip(btnStart, (up ? "등록되어 있습니다. " : "") + "시작 메뉴 [Lorvex Labs] 폴더에 바로 가기를 만듭니다");
            btnStartUn.Enabled = up;
        }

        void DoRegister(bool on)
        {
            try
            {
                // Refreshes the buttons after a successful call. Any exception is shown in a
                // warning and leaves the buttons as they were.
                if (on) ShellMenu.Register(); else ShellMenu.Unregister();
                RefreshMenuState();
                MessageBox.Show(this, on
                        ? "우클릭 메뉴를 등록했습니다.\n탐색기에서 폴더나 폴더 안 빈 곳을 우클릭하면 [Lorvex 폴더 자동 정리]가 나옵니다.\n(윈도우 11은 [추가 옵션 표시] 안)\n\n누르면 이 창이 그 폴더로 열리고 목록을 먼저 보여 줍니다.\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                        : "우클릭 메뉴를 해제했습니다.", "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "우클릭 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                    "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        void DoStoreMenu(bool on)
        {
            // On failure the error is shown and nothing else happens. On success the buttons are
            // refreshed and an Explorer restart is offered with a message fitting the new state.
            try { StoreMenu.Set(on); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "우클릭 메뉴를 " + (on ? "켜지" : "끄지") + " 못했습니다.\n" + ex.Message,
                    "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RefreshMenuState();
            AskRestartExplorer(on ? "우클릭 메뉴를 켰습니다.\n"
                + "탐색기에서 폴더나 폴더 안 빈 곳을 우클릭하면\n[Lorvex 폴더 자동 정리]가 나옵니다.\n"
                + "누르면 이 창이 그 폴더로 열리고 목록을 먼저 보여 줍니다." : "우클릭 메뉴를 껐습니다.\n다시 쓰려면 [켜기]를 누르세요.");
        }

        // 묻고 나서 탐색기를 다시 시작한다
        async void AskRestartExplorer(string head)
        {
            // With a message, MenuNoticeForm asks whether to go on; without one, a plain yes/no
            // box does.
            if (head != null)
            {
                using (var f = new MenuNoticeForm(head))
                    if (f.ShowDialog(this) != DialogResult.Yes) return;
            }
            else
            {
                var go = MessageBox.Show(this, "탐색기를 다시 시작할까요?\n(열려 있던 폴더 창은 닫혔다가 다시 열립니다)",
                    "Lorvex Folder Organizer", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (go != DialogResult.Yes) return;
            }
            // A second restart while one is running is ignored.
            if (restarting) return;
            restarting = true;
            // Kept so the previous status text comes back if the restart fails.
            string keep = status.Text;
            foreach (var c in new Control[] { btnExplorer, btnReg, btnUnreg })
                if (c != null) c.Enabled = false;
            status.Text = "탐색기를 다시 시작하는 중… (폴더 창도 다시 엽니다)";
            Cursor = Cursors.AppStarting;
            bool ok = false;
            // Awaits StoreMenu.RestartExplorer through RunSta. An exception counts as failure, and
            // restarting is cleared either way.
            try { ok = await RunSta(StoreMenu.RestartExplorer); }
            catch { }
            finally { restarting = false; }
            if (IsDisposed) return;
            Cursor = Cursors.Default;
            if (btnExplorer != null) btnExplorer.Enabled = true;
            btnReg.Enabled = true;
            RefreshMenuState();
            // On failure the old status is restored and the user is told to reboot.
            status.Text = ok ? "탐색기를 다시 시작했습니다." : keep;
            if (!ok) MessageBox.Show(this, "탐색기를 다시 켜지 못했습니다. PC를 다시 켜 주세요.",
                "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Activate();     // 다시 열린 탐색기 창에 가려지지 않게 이 창을 앞으로
        }

        void DoStartMenu(bool on)
        {
            try
            {
                // Same pattern as DoRegister, for the Start menu shortcut.
                if (on) StartMenu.Register(); else StartMenu.Unregister();
                RefreshMenuState();
                MessageBox.Show(this, on
                        ? "시작 메뉴에 등록했습니다.\n시작 → [Lorvex Labs] → [Lorvex Folder Organizer]\n\n이 실행 파일을 다른 곳으로 옮기면 다시 등록하세요."
                        : "시작 메뉴에서 해제했습니다.", "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "시작 메뉴 " + (on ? "등록" : "해제") + "에 실패했습니다.\n" + ex.Message,
                    "Lorvex Folder Organizer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // ================================ 수명 ================================

        protected override async void OnShown(EventArgs e)
        {
            // Columns are fitted once the form has its real size, and the undo button shows
            // whether a record exists.
            base.OnShown(e);
            FitColumns();
            btnUndo.Enabled = Organizer.Last() != null;
            // A folder handed in is previewed at once. Otherwise the start guide is shown and
            // askedDir is set, so leaving the box unchanged does not start a build.
            if (menuFolder != null)
                Preview();        // 탐색기 우클릭으로 폴더를 연 경우 — 그 폴더 목록을 바로 보여 준다
            else
            {
                askedDir = txtDir.Text.Trim();
                GuideStart();
                UpdateStatus(null);
            }
            // 새 버전 확인 — 없거나 확인하지 못하면 알리지 않는다
            string ver = await UpdateCheck.NewerVersionAsync();
            if (ver != null && !IsDisposed) Ui.ShowNewVersion(this, ver);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 정리·되돌리기 중에는 창을 닫지 않는다
            if (running)
            {
                // Closing is refused during a sort or an undo.
                e.Cancel = true;
                return;
            }
            // A running build is cancelled and forgotten so its result is dropped.
            loadCts?.Cancel();      // 목록 만들기가 남아 있으면 멈춘다
            loadCts = null;
            UiToSettings();
            // RestoreBounds gives the normal-state size when the window is maximized or minimized,
            // so that size is what gets saved.
            var wb = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            settings.WinX = wb.X; settings.WinY = wb.Y; settings.WinW = wb.Width; settings.WinH = wb.Height;
            settings.WinMax = WindowState == FormWindowState.Maximized;
            settings.Save();
            base.OnFormClosing(e);
        }
    }
}
