/*
 * Drives the main window through a TrayApp on a test folder and checks what it hands to the
 * opener: the folder after a sort, the help and home pages, and a screenshot file. Controls are
 * found by type and label, clicks are simulated, and Pump polls the message loop and the Here
 * context until the expected entry appears in the open log or on disk. Closing a window restores
 * the xUnit context and AutoInstall.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FolderOrg.Tests
{
    /// <summary>The main window as the tray shows it, with stubs/xdg-open as the opener.</summary>
    public class WindowTests : TempDirs
    {
        readonly SynchronizationContext xunit = SynchronizationContext.Current;
        readonly Here here = new Here();
        readonly string log;

        public WindowTests()
        {
            log = Path.Combine(Data, "open.log");
            // Putting stubs first on PATH makes the stub opener run instead of a real one; the
            // StartsWith check stops each new test instance from prepending it again.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
            // Opened reads this log to see what was opened and in what order.
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            // The update check is pointed at a local file URI under Data rather than a remote
            // address.
            Environment.SetEnvironmentVariable("IZ_UPDATE_URL", new Uri(Path.Combine(Data, "none.json")).AbsoluteUri);
        }

        /// <summary>Pumps the window's messages until done holds or ten seconds pass.</summary>
        bool Pump(Func<bool> done)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!done())
            {
                // Returning false on timeout lets Assert.True fail instead of hanging the test.
                if (DateTime.Now > until) return false;
                // Both are needed: DoEvents handles window messages, RunOne runs one continuation
                // the window posted to Here.
                Application.DoEvents();
                here.RunOne();
            }
            return true;
        }

        /// <summary>
        /// A missing log means nothing has been opened yet.
        /// </summary>
        string[] Opened() { return File.Exists(log) ? File.ReadAllLines(log) : new string[0]; }

        static T Find<T>(Form f, string text = null) where T : Control
        {
            // A null text takes the first control of that type; First throws when none matches.
            return Shot.All(f).OfType<T>().First(c => text == null || c.Text == text);
        }

        /// <summary>Shows the window on folder, with a.pdf in it, through the tray and waits for its list.</summary>
        MainForm Show(Settings s, string folder)
        {
            File.WriteAllText(Path.Combine(folder, "a.pdf"), "a");
            WindowsFormsSynchronizationContext.AutoInstall = false;    // new controls keep here
            SynchronizationContext.SetSynchronizationContext(here);
            new TrayApp(s, false, false, folder);
            // Single assumes the TrayApp opened exactly one MainForm and throws otherwise.
            var f = Application.OpenForms.OfType<MainForm>().Single();
            Assert.True(Pump(() => Find<ListView>(f).VirtualListSize > 0));
            return f;
        }

        void Close(Form f)
        {
            f.Close();
            SynchronizationContext.SetSynchronizationContext(xunit);
            // Restoring both leaves later tests with the default WinForms context behaviour.
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }

        /// <summary>Sets the tick, saved as saved, to open just before 정리 and waits for the run to end.</summary>
        void Sort(bool open, bool saved, string folder)
        {
            var f = Show(new Settings { OpenFolder = saved }, folder);
            try
            {
                // The tick is changed after the window loaded the saved value, so the run must
                // follow the tick rather than OpenFolder.
                Find<CheckBox>(f, "정리 후 폴더 열기").Checked = open;
                var go = Find<Button>(f, "정리");
                go.PerformClick();
                // The button enabled again and a.pdf present in 문서 together mark the end of the
                // run.
                Assert.True(Pump(() => go.Enabled && File.Exists(Path.Combine(folder, "문서", "a.pdf"))));
            }
            finally { Close(f); }
        }

        [Fact]
        public void The_folder_is_opened_after_a_sort_by_the_tick_as_it_stands()
        {
            string other = Directory.CreateDirectory(Path.Combine(Data, "other")).FullName;
            // Unticked with OpenFolder saved true, then ticked with it saved false: only the
            // second sort may open anything, so the log must hold just Target.
            Sort(false, true, other);
            Sort(true, false, Target);
            Assert.True(Pump(() => Opened().Length > 0));
            Assert.Equal(new[] { Target }, Opened());
        }

        [Fact]
        public void Help_and_the_logo_open_the_howto_and_home_pages()
        {
            var f = Show(new Settings(), Target);
            try
            {
                Find<Button>(f, "사용법").PerformClick();
                Assert.True(Pump(() => Opened().Length == 1));
                // PictureBox has no PerformClick, so its protected OnClick is invoked through
                // reflection.
                typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(Find<PictureBox>(f), new object[] { EventArgs.Empty });
                Assert.True(Pump(() => Opened().Length == 2));
                // Entries follow the click order: help first, then the logo.
                Assert.EndsWith("#howto", Opened()[0]);
                Assert.Equal(AppInfo.HomeUrl, Opened()[1]);
            }
            finally { Close(f); }
        }

        [Fact]
        public void Screenshot_mode_saves_the_window_at_its_design_size()
        {
            string png = Path.Combine(Data, "shot.png");
            // Set before the window is shown and cleared in finally, so other tests save no image.
            Environment.SetEnvironmentVariable("IZ_SHOT", png);
            var f = Show(new Settings(), Target);
            try
            {
                Assert.True(Pump(() => File.Exists(png)));
                using (var img = Image.FromFile(png)) Assert.Equal(new Size(820, 742), img.Size);
            }
            finally
            {
                Close(f);
                Environment.SetEnvironmentVariable("IZ_SHOT", null);
            }
        }
    }
}
