/*
 * Checks the tray side of the app against the current-user registry and the live process: the
 * sign-in entry, an automatic sort that spares undone paths, the Explorer menu keys, and a second
 * launch passing its folder on. Each test ends its TrayApp or undoes its registry state, so later
 * tests start clean.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

namespace FolderOrg.Tests
{
    public class TrayTests : TempDirs
    {
        [Fact]
        public void The_sign_in_entry_follows_the_two_automatic_options()
        {
            var s = new Settings { Target = Target, HasTarget = true };
            var app = new TrayApp(s, true, false, null);
            try
            {
                s.AutoStart = true;
                // Apply rewrites the sign-in entry from the current flags: one entry while either
                // AutoStart or AutoWatch is on, none once both are off.
                app.Apply();
                Assert.Equal(AutoRun.Command, AutoRun.RegisteredCommand());
                Assert.EndsWith("--tray --startup", AutoRun.RegisteredCommand());
                s.AutoStart = false;
                s.AutoWatch = true;
                app.Apply();
                Assert.Equal(AutoRun.Command, AutoRun.RegisteredCommand());
                s.AutoWatch = false;
                app.Apply();
                Assert.Null(AutoRun.RegisteredCommand());
            }
            finally { app.ExitThread(); }
        }

        [Fact]
        public void A_tray_sort_moves_new_files_and_leaves_what_an_undo_put_back()
        {
            string a = Put("a.pdf"), b = Put("b.pdf");
            // The xUnit context is kept so finally can restore it after Here is swapped in.
            var xunit = SynchronizationContext.Current;
            var app = new TrayApp(new Settings { Target = Target, HasTarget = true }, true, false, null);
            var here = new Here();
            SynchronizationContext.SetSynchronizationContext(here);
            try
            {
                // b is handed to Keep as a path an undo put back, so the sort must leave it in
                // place while a moves into 문서.
                app.Keep(new UndoResult { Paths = { b } });
                // RunUntil runs what is posted to Here until the AutoSort task completes, after
                // which Busy must be clear.
                here.RunUntil(app.AutoSort());
                Assert.False(app.Busy);
                Assert.False(File.Exists(a));
                Assert.True(File.Exists(Path.Combine(Target, "문서", "a.pdf")));
                Assert.True(File.Exists(b));
            }
            finally
            {
                app.ExitThread();
                SynchronizationContext.SetSynchronizationContext(xunit);
            }
        }

        [Fact]
        public void The_explorer_entry_is_written_on_folders_and_backgrounds_and_removed()
        {
            ShellMenu.Register();
            Assert.True(ShellMenu.IsRegistered);
            string Command(string key)
            {
                // Yields null when the key is absent, which is how removal is checked below.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\" + key + @"\FolderOrg\command"))
                    return k?.GetValue("") as string;
            }
            // %1 passes the right-clicked folder, %V the folder whose background was clicked.
            Assert.Equal("\"" + AppInfo.ExePath + "\" \"%1\"", Command("shell"));
            Assert.Equal("\"" + AppInfo.ExePath + "\" \"%V\"", Command(@"Background\shell"));

            ShellMenu.Unregister();
            Assert.False(ShellMenu.IsRegistered);
            Assert.Null(Command("shell"));
            Assert.Null(Command(@"Background\shell"));
        }

        [Fact]
        public async Task A_second_launch_hands_its_folder_to_the_running_one()
        {
            Assert.False(Program.Pass(Target));                   // nobody is running yet
            var got = new TaskCompletionSource<string>();
            Program.Listen(m => got.TrySetResult(m));

            Assert.True(Program.Pass(Target));
            // The five-second delay bounds the wait, so a lost message fails instead of hanging.
            Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(5000)));
            Assert.Equal(Target, await got.Task);
        }
    }
}
