using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace FolderOrg
{
    /// <summary>알림 영역 — 창을 닫아도 자동 정리(PC를 켤 때 한 번, 새 파일이 생기면 N분 뒤)</summary>
    internal class TrayApp : ApplicationContext
    {
        readonly Settings settings;
        readonly NotifyIcon icon;
        readonly Control ui = new Control();                  // 다른 스레드에서 온 일을 이 스레드로
        readonly Timer wait = new Timer();                    // 마지막 변화 뒤 WatchMinutes만큼 조용하면 정리
        readonly HashSet<string> kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        FileSystemWatcher watcher;
        MainForm form;
        bool balloonUndo;                                     // 떠 있는 알림을 누르면 되돌리는지

        /// <summary>정리·되돌리기 중 — 그동안 다른 정리를 시작하지 않는다</summary>
        public bool Busy;

        bool Auto { get { return settings.AutoStart || settings.AutoWatch; } }

        public TrayApp(Settings s, bool tray, bool startup, string folder)
        {
            settings = s;
            ui.CreateControl();
            var menu = new ContextMenuStrip { Font = Ui.Font, ShowImageMargin = false };
            menu.Items.Add("창 열기", null, (o, e) => ShowWindow(null));
            menu.Items.Add("마지막 정리 되돌리기", null, (o, e) => Undo());
            menu.Items.Add("끝내기", null, (o, e) => Quit());
            icon = new NotifyIcon { Icon = AppInfo.SmallIcon, Text = "Lorvex Folder Organizer", ContextMenuStrip = menu };
            icon.DoubleClick += (o, e) => ShowWindow(null);
            icon.BalloonTipClicked += (o, e) => { if (balloonUndo) Undo(); };
            wait.Tick += (o, e) => { wait.Stop(); _ = AutoSort(); };
            Refresh();
            if (!tray) ShowWindow(folder);
            else if (startup && settings.AutoStart) _ = AutoSort();
        }

        /// <summary>두 번째 실행이 넘긴 폴더로 창을 연다 (null이면 창만) — 어느 스레드에서 불러도 된다</summary>
        public void Open(string folder)
        {
            ui.BeginInvoke(new Action(() => ShowWindow(folder)));
        }

        /// <summary>자동 정리 설정이 바뀌면 — 로그인 실행을 맞추고, 지켜보기와 아이콘을 켜고 끈다</summary>
        public void Apply()
        {
            AutoRun.Sync(settings);
            Refresh();
        }

        void Refresh()
        {
            icon.Visible = Auto;
            string target = settings.TargetOrDefault;
            bool watch = settings.AutoWatch && target != null && Organizer.CheckTarget(target) == null;
            if (watcher != null && (!watch || watcher.Path != target))
            {
                watcher.Dispose();
                watcher = null;
                wait.Stop();
            }
            wait.Interval = settings.WatchMinutes * 60000;
            if (!watch || watcher != null) return;
            watcher = new FileSystemWatcher(target)
            {
                SynchronizingObject = ui,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size,
            };
            // 바뀔 때마다 기다림을 처음부터 — 다 받고 조용해진 뒤에 정리한다
            watcher.Created += (o, e) => Restart();
            watcher.Changed += (o, e) => Restart();
            watcher.Renamed += (o, e) => Restart();
            watcher.EnableRaisingEvents = true;
        }

        void Restart()
        {
            wait.Stop();
            wait.Start();
        }

        /// <summary>되돌린 것은 이번 실행 동안 자동 정리가 다시 옮기지 않는다</summary>
        public void Keep(UndoResult r)
        {
            kept.UnionWith(r.Paths);
        }

        internal async Task AutoSort()
        {
            string target = settings.TargetOrDefault;
            if (target == null || Organizer.CheckTarget(target) != null) return;
            if (Busy) { Restart(); return; }              // 창에서 되돌리는 중 — 조금 뒤에 다시
            Busy = true;
            Settings snap = settings.Clone();
            var excl = new HashSet<string>(kept, StringComparer.OrdinalIgnoreCase);
            RunResult r = null;
            try { r = await Task.Run(() => Organizer.Run(target, Organizer.Plan(target, snap, Rules.Load(), excl))); }
            catch { /* 다음 변화 때 다시 해 본다 */ }
            finally { Busy = false; }
            if (r == null || r.Total == 0) return;
            balloonUndo = true;
            icon.ShowBalloonTip(10000, "자동 정리", string.Format("{0} → {1}{2}\n누르면 되돌립니다.", r.FirstName, r.FirstDest,
                r.Total > 1 ? string.Format(" 외 {0}개", r.Total - 1) : ""), ToolTipIcon.Info);
            form?.AfterAutoSort();
        }

        async void Undo()
        {
            if (Busy || Organizer.Last() == null) return;
            Busy = true;
            UndoResult r = null;
            try { r = await Task.Run(() => Organizer.Undo()); }
            catch { }
            finally { Busy = false; }
            if (r == null) return;
            Keep(r);
            balloonUndo = false;
            icon.ShowBalloonTip(5000, "되돌리기", string.Format("{0}개를 원래 자리로 돌려놓았습니다.", r.Restored)
                + (r.Missing + r.Failed > 0 ? string.Format(" 못한 것 {0}개", r.Missing + r.Failed) : ""), ToolTipIcon.Info);
            form?.AfterAutoSort();
        }

        void ShowWindow(string folder)
        {
            if (form == null)
            {
                form = new MainForm(settings, this, folder);
                // 자동 정리가 꺼져 있으면 창을 닫을 때 끝난다
                form.FormClosed += (o, e) => { form = null; if (!Auto) ExitThread(); };
                form.Show();
                return;
            }
            if (folder != null) form.OpenFolderFromMenu(folder);
            if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
            form.Activate();
        }

        void Quit()
        {
            form?.Close();
            if (form == null) ExitThread();               // 정리 중이라 창이 닫히지 않았으면 남는다
        }

        protected override void ExitThreadCore()
        {
            icon.Visible = false;                         // 끝난 뒤 알림 영역에 아이콘이 남지 않게
            icon.Dispose();
            watcher?.Dispose();
            base.ExitThreadCore();
        }
    }
}
