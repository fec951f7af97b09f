/*
 * xUnit tests that build a real target folder with TempDirs.Put and check the results on disk.
 * Organizer.Plan turns the folder, Settings and Rules into PlanItems, and Organizer.Run consumes
 * that same list. Undo and Last act on whatever the most recent Run recorded, so each test plans
 * before it runs and runs before it undoes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace FolderOrg.Tests
{
    public class OrganizerTests : TempDirs
    {
        /// <summary>
        /// Single throws when the name is missing or appears twice, so every lookup also checks
        /// that the plan lists the entry exactly once.
        /// </summary>
        static PlanItem Item(List<PlanItem> items, string name) { return items.Single(i => i.Name == name); }

        [Fact]
        public void Preview_shows_size_date_destination_and_status_of_each_item()
        {
            // Put writes the name itself as the file's content, so "a.pdf" is 5 bytes, which is
            // the Size asserted below.
            Put("a.pdf", 3);
            Put("sub", 3, dir: true);
            var items = Organizer.Plan(Target, Settings.Load(), Rules.Load());

            PlanItem a = Item(items, "a.pdf");
            Assert.Equal(5, a.Size);
            // Only the day is compared, because Put dates the file from DateTime.Now, a moment
            // before Plan reads it.
            Assert.Equal(DateTime.Now.AddDays(-3).Date, a.Date.Date);
            Assert.Equal("문서", a.DestText);
            Assert.Equal("옮길 예정", a.StatusText);
            PlanItem sub = Item(items, "sub");
            // Default Settings leave subfolders in place, so the folder is listed but cannot move.
            Assert.False(sub.CanMove);
            Assert.Equal("하위 폴더 · 그대로 둠", sub.StatusText);
        }

        [Fact]
        public void CheckTarget_refuses_empty_missing_root_and_user_folders()
        {
            Assert.Equal("정리할 폴더를 고르세요.", Organizer.CheckTarget(" "));
            Assert.StartsWith("폴더가 없습니다", Organizer.CheckTarget(Path.Combine(Target, "none")));
            // No message text is fixed for a drive root, so the test only requires a refusal.
            Assert.NotNull(Organizer.CheckTarget(Path.GetPathRoot(Target)));
            Assert.StartsWith("사용자 폴더 맨 위", Organizer.CheckTarget(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)));
            // Null means the folder is accepted.
            Assert.Null(Organizer.CheckTarget(Target));
        }

        [Fact]
        public void Each_sort_mode_gives_its_destination_for_files_and_subfolders()
        {
            Put("a.pdf", 3);
            Put("sub", 3, dir: true);
            // mon is the year-month prefix of day, for example the first 7 characters of a
            // "yyyy-MM-dd" string.
            string day = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd"), mon = day.Substring(0, 7);
            var want = new Dictionary<SortMode, string[]>
            {
                { SortMode.Type, new[] { "문서", "폴더" } },
                { SortMode.Day, new[] { day, day } },
                { SortMode.Month, new[] { mon, mon } },
                { SortMode.TypeMonth, new[] { Path.Combine("문서", mon), Path.Combine("폴더", mon) } },
            };
            foreach (var w in want)
            {
                // MoveSubfolders is set so that the subfolder also gets a destination, which is
                // "폴더" in the type-based modes.
                var items = Organizer.Plan(Target, new Settings { Sort = w.Key, MoveSubfolders = true }, Rules.Load());
                Assert.Equal(w.Value, new[] { Item(items, "a.pdf").DestText, Item(items, "sub").DestText });
            }
        }

        [Fact]
        public void Sort_moves_checked_items_old_ones_apart_and_numbers_clashes()
        {
            // This a.pdf collides with the file written into 문서 below. The existing file must keep
            // its content, and the new one becomes "a (2).pdf".
            Put("a.pdf");
            // At 40 days old it exceeds OldDays = 30, so OldAction.Move sends it to "오래된 파일"
            // rather than by type.
            Put("old.txt", 40);
            Put("sub", dir: true);
            Directory.CreateDirectory(Path.Combine(Target, "문서"));
            File.WriteAllText(Path.Combine(Target, "문서", "a.pdf"), "mine");
            var s = new Settings { MoveSubfolders = true, OldAction = OldAction.Move, OldDays = 30 };

            RunResult r = Organizer.Run(Target, Organizer.Plan(Target, s, Rules.Load()));

            // The pre-made 문서 folder is not one of the three planned entries, which are a.pdf,
            // old.txt and sub.
            Assert.Equal(3, r.Moved);
            Assert.Equal(3, r.Total);
            Assert.Equal("mine", File.ReadAllText(Path.Combine(Target, "문서", "a.pdf")));
            Assert.True(File.Exists(Path.Combine(Target, "문서", "a (2).pdf")));
            Assert.True(File.Exists(Path.Combine(Target, "오래된 파일", "old.txt")));
            Assert.True(File.Exists(Path.Combine(Target, "폴더", "sub", "in.txt")));
            // After the sort, only the destination folders are left at the top of the target.
            Assert.Equal(new[] { "문서", "오래된 파일", "폴더" }, Directory.GetFileSystemEntries(Target).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void Undo_puts_the_last_sort_back_and_removes_only_the_folders_it_made()
        {
            // With default settings, a.pdf goes into the existing 문서 folder, and b.jpg goes to 사진,
            // which the sort has to create.
            string a = Put("a.pdf"), b = Put("b.jpg");
            Directory.CreateDirectory(Path.Combine(Target, "문서"));
            Organizer.Run(Target, Organizer.Plan(Target, new Settings(), Rules.Load()));
            Assert.NotNull(Organizer.Last());

            UndoResult r = Organizer.Undo();

            Assert.Equal(2, r.Restored);
            // Paths are the original locations, compared in sorted order because the test does not
            // fix the restore order.
            Assert.Equal(new[] { a, b }.OrderBy(p => p), r.Paths.OrderBy(p => p));
            Assert.True(File.Exists(a) && File.Exists(b));
            Assert.True(Directory.Exists(Path.Combine(Target, "문서")));      // was there before
            Assert.False(Directory.Exists(Path.Combine(Target, "사진")));     // made by the sort
            Assert.Null(Organizer.Last());
        }

        [Fact]
        public void Excluded_items_stay_unchecked_when_rebuilt_and_are_not_moved()
        {
            string a = Put("a.pdf");
            Put("b.pdf");
            // The exclusion set holds full paths and compares them case-insensitively.
            var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { a };
            var items = Organizer.Plan(Target, new Settings(), Rules.Load(), excluded);
            Assert.False(Item(items, "a.pdf").Checked);
            Assert.Equal("제외", Item(items, "a.pdf").StatusText);

            RunResult r = Organizer.Run(Target, items);

            Assert.Equal(1, r.Moved);
            // The unchecked, excluded file counts as skipped, not moved.
            Assert.Equal(1, r.Skipped);
            Assert.True(File.Exists(a));
        }

        [Fact]
        public void Always_exclude_keeps_a_folder_in_place_until_released()
        {
            string sub = Put("sub", dir: true);
            // The write time is taken first so the test can show that marking the folder as always
            // kept changes nothing inside it.
            DateTime stamp = Directory.GetLastWriteTime(sub);
            var s = new Settings { MoveSubfolders = true };

            Organizer.SetAlwaysKeep(sub, true);
            PlanItem kept = Item(Organizer.Plan(Target, s, Rules.Load()), "sub");
            Assert.True(kept.AlwaysKept);
            Assert.False(kept.CanMove);
            Assert.Equal(Organizer.KeptNote, kept.StatusText);
            Assert.Equal(stamp, Directory.GetLastWriteTime(sub));

            Organizer.SetAlwaysKeep(sub, false);
            // Releasing the mark lets the same settings plan the folder for moving again.
            Assert.True(Item(Organizer.Plan(Target, s, Rules.Load()), "sub").CanMove);
        }
    }
}
