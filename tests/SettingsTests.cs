/*
 * Tests that settings and rules survive a save and reload in the per-test IZ_DATA_DIR. Also checks
 * that bad values fall back to defaults, and that the rules editor form writes rules which Plan
 * then follows.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace FolderOrg.Tests
{
    public class SettingsTests : TempDirs
    {
        [Fact]
        public void Options_are_kept_after_closing_and_starting_again()
        {
            // Saving and then calling Settings.Load stands in for closing and restarting the
            // program.
            new Settings
            {
                Target = Target, HasTarget = true, Sort = SortMode.TypeMonth, MoveSubfolders = true, OldDays = 45,
                OldAction = OldAction.Recycle, OpenFolder = true, WatchMinutes = 10, WinX = 5, WinW = 900, WinMax = true,
            }.Save();

            Settings s = Settings.Load();

            Assert.Equal(Target, s.TargetOrDefault);
            Assert.Equal(SortMode.TypeMonth, s.Sort);
            Assert.Equal(OldAction.Recycle, s.OldAction);
            Assert.Equal(new[] { 45, 10, 5, 900 }, new[] { s.OldDays, s.WatchMinutes, s.WinX, s.WinW });
            Assert.True(s.MoveSubfolders && s.OpenFolder && s.WinMax);
        }

        [Fact]
        public void Missing_or_bad_values_give_the_defaults()
        {
            // With no settings file there is no target yet, so TargetOrDefault is null.
            Assert.Null(Settings.Load().TargetOrDefault);
            File.WriteAllLines(Path.Combine(Data, "settings.txt"), new[]
                { "HasTarget=True", "Target=", "OldDays=0", "Sort=9", "OldAction=x", "WatchMinutes=7", "AutoStart", "Nope=1" });

            Settings s = Settings.Load();

            Assert.Equal(KnownFolders.Downloads, s.TargetOrDefault);
            Assert.Equal(30, s.OldDays);
            Assert.Equal(SortMode.Type, s.Sort);
            Assert.Equal(OldAction.Keep, s.OldAction);
            Assert.Equal(Settings.WatchList[0], s.WatchMinutes);
            Assert.False(s.AutoStart);
        }

        [Fact]
        public void Default_rules_start_with_documents_and_pictures_and_end_with_the_catch_all()
        {
            var rules = Rules.Load();
            Assert.Equal(new[] { "문서", "사진" }, rules.Take(2).Select(r => r.Folder));
            // ExtSet is checked for upper-case "PDF".
            Assert.Contains("PDF", rules[0].ExtSet());
            Assert.True(rules.Last().Other);
            Assert.Equal("기타", rules.Last().Folder);
        }

        [Fact]
        public void Rules_edited_in_the_editor_are_saved_and_send_files_by_them()
        {
            string memo = Put("memo.txt");
            // The form is shown so that its grid has rows and a live editing control.
            using (var f = new RulesForm())
            {
                f.Show();
                var grid = f.Controls.OfType<DataGridView>().Single();
                Button Btn(string text) => f.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text);
                // Cell 2 holds the extension list. Dropping txt from 문서 means memo.txt must be
                // routed by the new rule instead.
                grid.Rows[0].Cells[2].Value = "pdf, hwp";              // 문서 no longer takes txt
                Btn("추가").PerformClick();
                // After 추가, the new row's folder cell is in edit mode, so the text goes into
                // EditingControl rather than the cell value.
                grid.EditingControl.Text = "메모";                      // typed into the new row's folder cell
                grid.Rows[grid.Rows.Count - 1].Cells[2].Value = ".TXT";
                Btn("추가").PerformClick();                             // left without a folder name
                Btn("확인").PerformClick();
                Assert.Equal(DialogResult.OK, f.DialogResult);
            }

            var rules = Rules.Load();
            // The test expects the rule with no folder name to be left out and 메모 to come after
            // the catch-all.
            Assert.Equal(8, rules.Count);
            Assert.Equal("메모", rules.Last().Folder);
            // ".TXT", with a dot and in upper case, still has to match memo.txt.
            Assert.Equal("메모", Organizer.Plan(Target, new Settings(), rules).Single(i => i.Path == memo).DestText);
        }
    }
}
