/*
 * Plans and carries out the tidying of one chosen folder's direct children, and can undo the last
 * run. CheckTarget rejects protected folders, then Plan reads each child and fills a PlanItem with
 * its size, date, a skip reason or a destination subfolder. Run then moves or recycles the checked
 * items and writes a tab-separated undo log. That log holds a T line (target and time), C lines
 * (folders it created), M lines (original and new path) and R lines (path and recycle time). Undo
 * replays the log backwards, restoring moved items and pulling recycled ones out of the current
 * user's recycle bin. Plan also sets the shared static Now used as its reference time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace FolderOrg
{
    /// <summary>분류·정리와 되돌리기. UI는 모른다</summary>
    internal static class Organizer
    {
        /// <summary>
        /// Hidden marker file that EnsureDir writes into every destination folder; IsOwnFolder
        /// treats any folder holding it as the program's own, and Undo deletes a created folder
        /// only if nothing but this file is left in it.
        /// </summary>
        public const string Marker = ".izclean";
        /// <summary>
        /// Marker file that a user places through SetAlwaysKeep; a child folder holding it is
        /// listed by Plan but never moved.
        /// </summary>
        public const string KeepMarker = ".izkeep";
        public const string KeptNote = "제외(항상)";

        // 멈칫거림 줄이기
        private const int CountLimit = 20000;
        /// <summary>
        /// Above this many direct children, Plan skips the per-file IsLocked probe, since each
        /// probe opens the file.
        /// </summary>
        private const int LockCheckLimit = 3000;

        /// <summary>
        /// File extensions of partial downloads; Plan skips files with these extensions, and files
        /// whose names begin with "~$", as still being written.
        /// </summary>
        private static readonly HashSet<string> Downloading = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".crdownload", ".part", ".partial", ".download", ".opdownload", ".tmp",
            ".!ut", ".!qb", ".aria2",
        };

        // ----- 방금 바꾼 파일은 건드리지 않기 -----
        private static int RecentSec
        {
            get
            {
                // Read on every access, so a change to IZ_RECENT_SEC takes effect on the next
                // Plan. A missing, non-numeric or negative value gives 60 seconds; 0 effectively
                // turns the check off, since only a date in the future is then "recent".
                return int.TryParse(Environment.GetEnvironmentVariable("IZ_RECENT_SEC"), out int v) && v >= 0 ? v : 60;
            }
        }

        /// <summary>정리해도 되는 폴더인지 본다. 안 되면 까닭을, 되면 null을 돌려준다.
        ///  · 드라이브 맨 위
        ///  · 윈도우·프로그램 폴더 안
        ///  · 사용자 폴더 맨 위와 그 목록</summary>
        public static string CheckTarget(string dir)
        {
            // Returns the first reason that applies; the checks run from cheapest to most
            // specific.
            if (string.IsNullOrWhiteSpace(dir)) return "정리할 폴더를 고르세요.";
            string full;
            // Trailing separators are trimmed so that "C:\" and the root from GetPathRoot both
            // become "C:" and compare equal below.
            try { full = Norm(Path.GetFullPath(dir)); }
            catch { return "폴더 경로가 올바르지 않습니다."; }
            if (!Directory.Exists(full)) return "폴더가 없습니다: " + full;

            // A drive root such as "D:\" trims to "D:", equal to its own trimmed root, so it is
            // rejected.
            string root = Norm(Path.GetPathRoot(full) ?? "");
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                return "드라이브 맨 위(" + full + "\\)는 정리할 수 없습니다.";

            var guarded = new List<string>();
            // Folder paths that cannot be resolved are left out of the list instead of failing the
            // whole check.
            foreach (var sf in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles,
                                       Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
                                       Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                try { var p = Environment.GetFolderPath(sf); if (!string.IsNullOrEmpty(p)) guarded.Add(Norm(p)); }
                catch { /* 못 구하면 그냥 넘김 */ }
            }
            // Appending "\" keeps a sibling with a longer name from matching. For example,
            // "C:\WindowsApps" does not start with "C:\Windows\", but "C:\Windows\Temp" does and
            // is rejected.
            foreach (string g in guarded)
                if (string.Equals(full, g, StringComparison.OrdinalIgnoreCase)
                    || full.StartsWith(g + "\\", StringComparison.OrdinalIgnoreCase))
                    return "윈도우·프로그램 폴더는 정리할 수 없습니다: " + full;

            // Only the profile folder itself is refused here; its subfolders such as Downloads
            // pass.
            string prof = Norm(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            if (string.Equals(full, prof, StringComparison.OrdinalIgnoreCase))
                return "사용자 폴더 맨 위는 정리할 수 없습니다. 다운로드·바탕 화면처럼 그 안의 폴더를 고르세요.";
            // The parent of the profile folder holds every user's profile, so that folder is
            // refused too.
            if (string.Equals(full, Path.GetDirectoryName(prof) ?? "", StringComparison.OrdinalIgnoreCase))
                return "사용자 폴더 목록은 정리할 수 없습니다.";
            return null;
        }

        /// <summary>
        /// Trims any run of trailing slashes or backslashes from either side; it does not change
        /// case or resolve the path.
        /// </summary>
        private static string Norm(string p) { return p.TrimEnd('\\', '/'); }

        /// <summary>이 폴더에 ".izkeep" 이 있는지 — 정리할 때 이 폴더는 항상 건너뜀</summary>
        public static bool IsAlwaysKept(string dir)
        {
            // An unreadable folder counts as not kept, so the error does not stop planning.
            try { return File.Exists(Path.Combine(dir, KeepMarker)); }
            catch { return false; }
        }

        /// <summary>[항상 제외] 켜기·끄기. 파일을 넣고 빼도 폴더의 수정 시각이 바뀌는데,
        ///  이 시각으로 새로 받은 폴더를 가리므로 원래대로 되돌린다</summary>
        public static void SetAlwaysKeep(string dir, bool on)
        {
            // Plan dates a folder by the later of its creation and last-write times. Adding or
            // removing the marker would bump the last-write time, so it is saved first.
            var keep = Path.Combine(dir, KeepMarker);
            DateTime? stamp = null;
            try { stamp = Directory.GetLastWriteTime(dir); } catch { }
            // The finally block puts the time back even when writing or deleting the marker
            // throws; the exception itself still propagates to the caller.
            try { SetKeepFile(keep, on); }
            finally { if (stamp.HasValue) try { Directory.SetLastWriteTime(dir, stamp.Value); } catch { } }
        }

        private static void SetKeepFile(string f, bool on)
        {
            if (on)
            {
                // Overwriting a file that is already hidden fails, so its attributes are reset
                // before the text is rewritten.
                if (File.Exists(f)) File.SetAttributes(f, FileAttributes.Normal);
                File.WriteAllText(f, "Iz Folder Organizer: 정리할 때 이 폴더는 항상 제외합니다.\r\n"
                                    + "이 파일을 지우거나 목록에서 우클릭 [항상 제외 풀기]를 누르면 풀립니다.\r\n",
                    new UTF8Encoding(true));
                // Hidden so that the marker does not clutter the folder. Plan never looks inside
                // kept folders in any case, because it checks for the marker before reading their
                // contents.
                File.SetAttributes(f, FileAttributes.Hidden);
            }
            else if (File.Exists(f))
            {
                // Attributes are reset first so that a read-only flag cannot block the delete.
                File.SetAttributes(f, FileAttributes.Normal);
                File.Delete(f);
            }
        }

        public static HashSet<string> OwnNames(List<Rule> rules)
        {
            // Collects every rule's folder name plus the fixed names, including the two that Plan
            // uses for folders and old files. Comparison ignores case, so a user folder that
            // happens to share one of these names is also treated as the program's own.
            return new HashSet<string>(rules.Select(r => r.Folder.Trim()), StringComparer.OrdinalIgnoreCase)
                { "폴더", "오래된 파일", "기타" };
        }

        /// <summary>표지나 이름으로 만든 폴더인지 — 표지가 사라진 옛 폴더도 이름으로 안다</summary>
        public static bool IsOwnFolder(string dir, HashSet<string> own)
        {
            // A name match is enough, so a folder whose marker was deleted is still skipped.
            return own.Contains(Path.GetFileName(dir)) || File.Exists(Path.Combine(dir, Marker));
        }

        /// <param name="progress">항목을 보는 동안의 진행 (본 수, 전체)</param>
        public static List<PlanItem> Plan(string target, Settings s, List<Rule> rules,
            ISet<string> excluded = null,
            CancellationToken ct = default, IProgress<(int Done, int Total)> progress = null)
        {
            // The target is normalised the same way as in CheckTarget, so the destinations joined
            // onto it below carry no doubled separator.
            target = Norm(Path.GetFullPath(target));
            var own = OwnNames(rules);
            // Each enabled, non-Other rule with a non-blank folder name is paired with its
            // extension set once, instead of rebuilding the set for every file.
            var byRule = rules.Where(r => r.On && !r.Other && r.Folder.Trim().Length > 0)
                              .Select(r => (Rule: r, Set: r.ExtSet())).ToList();
            // The enabled Other rule, if any, catches files that no extension rule matches.
            Rule rest = rules.FirstOrDefault(r => r.Other && r.On);
            // Assigns the shared Now as well, so every age in this plan is measured from the same
            // instant.
            DateTime now = Now = DateTime.Now;
            var items = new List<PlanItem>();

            // 펼치기 전에 자식 수부터 센다 — 진행 표시의 전체 수
            var children = new List<FileSystemInfo>();
            // Only direct children are listed; the whole list is read up front so the progress
            // total is known before any item is inspected.
            foreach (var fsi in new DirectoryInfo(target).EnumerateFileSystemInfos())
            {
                children.Add(fsi);
                // Checks for cancellation once every 1024 entries, that is, whenever the count's
                // low ten bits are zero.
                if ((children.Count & 1023) == 0) ct.ThrowIfCancellationRequested();
            }
            int total = children.Count;
            int done = 0;
            // For example, a folder with 3000 children gets lock checks, but one with 3001 does
            // not.
            bool doLock = total <= LockCheckLimit;
            var gap = Stopwatch.StartNew();

            progress?.Report((0, total));

            foreach (var fsi in children)
            {
                ct.ThrowIfCancellationRequested();
                // Reports at most once every 100 ms, and reports the number of items finished
                // before this one.
                if (progress != null && gap.ElapsedMilliseconds >= 100)
                {
                    progress.Report((done, total));
                    gap.Restart();
                }
                done++;
                string path = fsi.FullName;

                FileAttributes fa;
                try { fa = fsi.Attributes; } catch { continue; }   // 읽을 수 없음 · 그대로 둠
                // This also hides the marker files and any hidden system items in the target from
                // the plan.
                if ((fa & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;  // 숨김·시스템 항목 · 그대로 둠
                bool isDir = (fa & FileAttributes.Directory) != 0;
                // Folders the program made are not listed at all, so a second run does not nest
                // sorted folders inside sorted folders.
                if (isDir && IsOwnFolder(path, own)) continue;  // 이 프로그램이 만든 폴더

                // Kept folders still appear in the list, dated but never measured, and are marked
                // with KeptNote.
                if (isDir && IsAlwaysKept(path))   // ".izkeep" — 항상 제외
                {
                    var kept = new PlanItem { Path = path, IsDir = true, AlwaysKept = true };
                    try
                    {
                        kept.Date = Later(fsi.CreationTime, fsi.LastWriteTime);
                        // Days is the number of whole days, rounded down; for example, 2.9 days
                        // old gives 2.
                        kept.Days = (int)Math.Floor((now - kept.Date).TotalDays);
                    }
                    catch { /* 날짜를 못 읽어도 목록에는 보이게 */ }
                    Skip(kept, KeptNote);
                    items.Add(kept);
                    continue;
                }
                var it = new PlanItem { Path = path, IsDir = isDir };
                items.Add(it);

                try
                {
                    if (isDir)
                    {
                        // Fills Size, Count and Date from the folder's contents; it can throw
                        // OperationCanceledException, which is passed on.
                        FolderInfo(it, ct);
                    }
                    else
                    {
                        var fi = (FileInfo)fsi;
                        it.Size = fi.Length;
                        it.Date = Later(fi.CreationTime, fi.LastWriteTime);
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch
                {
                    it.CanMove = false;
                    it.Note = "읽을 수 없음 · 건너뜀";
                    continue;
                }
                // Date is at least the creation or last-write time, so an unreadable child never
                // gets this far; it was skipped by the catch above.
                it.Days = (int)Math.Floor((now - it.Date).TotalDays);
                // Paths the user unchecked in an earlier plan stay unchecked, but the item is
                // still analysed and may still be movable.
                if (excluded != null && excluded.Contains(path)) it.Checked = false;   // 직접 뺀 것은 다시 끼우지 않기

                string ext = Path.GetExtension(path);
                // The skip checks run in this order, so the first matching reason is the one shown
                // in the Note.
                if (!isDir && (Downloading.Contains(ext) || it.Name.StartsWith("~$")))
                { Skip(it, "받는 중 · 건너뜀"); continue; }
                if (!isDir && ext.Equals(".lnk", StringComparison.OrdinalIgnoreCase))
                { Skip(it, "바로 가기 · 그대로"); continue; }
                // Uses the later of creation and write time, or, for a folder, the newest file
                // inside it. A folder with one file written seconds ago is therefore skipped as a
                // whole.
                if ((now - it.Date).TotalSeconds < RecentSec)
                { Skip(it, "방금 바뀜 · 건너뜀"); continue; }
                if (isDir && !s.MoveSubfolders)
                { Skip(it, "하위 폴더 · 그대로 둠"); continue; }
                // Only files are probed; a folder containing an open file is moved anyway, and Run
                // does not check inside it either.
                if (!isDir && doLock && IsLocked(path))
                { Skip(it, "열려 있음 · 건너뜀"); continue; }

                // Old handling wins over sorting. For example, with OldDays = 30, an item 31 days
                // old is old, while one 30.9 days old has Days = 30 and is sorted normally.
                if (s.OldAction != OldAction.Keep && it.Days > s.OldDays)
                {
                    it.CanMove = true;
                    it.Old = true;
                    if (s.OldAction == OldAction.Recycle && CanRecycle(path))
                    { it.Recycle = true; it.DestText = "휴지통"; }
                    else
                    { it.Dest = Path.Combine(target, "오래된 파일"); it.DestText = "오래된 파일"; }
                    continue;
                }

                // Invariant culture keeps the folder names in digits and hyphens whatever the
                // system locale is.
                string day = it.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                string mon = it.Date.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                string to;
                if (s.Sort == SortMode.Day) to = day;
                else if (s.Sort == SortMode.Month) to = mon;
                else if (isDir)
                    to = s.Sort == SortMode.Type ? "폴더" : Path.Combine("폴더", mon);
                else
                {
                    // The first rule in list order whose set holds the extension wins. With no
                    // match the default tuple's Rule is null and the Other rule is used. A file
                    // with no extension looks up "".
                    Rule r = byRule.FirstOrDefault(x => x.Set.Contains(ext.TrimStart('.'))).Rule ?? rest;
                    // Without an Other rule, files with unmatched extensions stay where they are.
                    if (r == null) { Skip(it, "규칙에 없음 · 그대로"); continue; }
                    to = s.Sort == SortMode.Type ? r.Folder.Trim() : Path.Combine(r.Folder.Trim(), mon);
                }
                it.CanMove = true;
                it.Dest = Path.Combine(target, to);
                it.DestText = to;
            }

            progress?.Report((total, total));

            // Movable items come first, then newest first within each group; OrderBy is stable, so
            // ties keep their enumeration order.
            return items.OrderBy(i => i.CanMove ? 0 : 1).ThenByDescending(i => i.Date).ToList();
        }

        /// <summary>
        /// Marks an item as not movable, unchecks it, and clears its destination so that Run will
        /// ignore it.
        /// </summary>
        private static void Skip(PlanItem it, string why)
        {
            it.CanMove = false;
            it.Checked = false;
            it.Note = why;
            it.Dest = null;
            it.DestText = "-";
        }

        /// <summary>
        /// Files copied from elsewhere can have a creation time newer than their write time, so the
        /// later of the two is used as the item's date.
        /// </summary>
        private static DateTime Later(DateTime a, DateTime b) { return a > b ? a : b; }

        /// <summary>폴더 안 파일을 살펴 날짜와 합친 용량을 구한다</summary>
        private static void FolderInfo(PlanItem it, CancellationToken ct)
        {
            // The folder's own times are the starting point, so an empty folder is dated by
            // itself.
            var di = new DirectoryInfo(it.Path);
            DateTime latest = Later(di.CreationTime, di.LastWriteTime);
            long total = 0;
            int n = 0;
            try
            {
                foreach (var f in di.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    // After 20000 files, counting stops: CountMore is set and Count stays at
                    // 20000, so Size covers only the files seen so far.
                    if (++n > CountLimit) { it.CountMore = true; n = CountLimit; break; }
                    if ((n & 255) == 0) ct.ThrowIfCancellationRequested();
                    try
                    {
                        total += f.Length;
                        if (f.LastWriteTime > latest) latest = f.LastWriteTime;
                    }
                    catch { /* 하나가 지워졌거나 접근 불가 — 건너뜀 */ }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch { /* 펼치다 끊기며도 구한 만큼은 쓴다 */ }
            // If enumeration failed partway through, the partial totals are kept, not reported as
            // an error.
            it.Size = total;
            it.Count = n;
            it.Date = latest;
        }

        /// <summary>다른 프로그램이 열고 있는지 — 혼자 열어 보기로 확인</summary>
        private static bool IsLocked(string path)
        {
            try
            {
                // Opening with FileShare.None fails with an IOException while another process
                // holds the file; any other failure, such as access denied, counts as not locked.
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) return false;
            }
            catch (IOException) { return true; }
            catch { return false; }
        }

        #region 정리 실행과 되돌리기

        /// <summary>
        /// Set by Plan; read here only as a public field.
        /// </summary>
        public static DateTime Now = DateTime.Now;   // 계획을 세우는 기준 시각

        /// <summary>
        /// Each Run overwrites this one file, so only the most recent run that logged anything can
        /// be undone.
        /// </summary>
        private static string LogPath { get { return Path.Combine(AppInfo.DataDir, "undo.txt"); } }

        /// <summary>
        /// Summary of the undo log that Last returns: the target, the log's time and its number of
        /// M and R lines.
        /// </summary>
        public class LastRun
        {
            public string Target;
            public DateTime When;
            public int Count;
        }

        /// <summary>
        /// Processes the items in the order given and continues past failures. Each failure is
        /// recorded on the item and in the result, and the log is written once at the end.
        /// </summary>
        public static RunResult Run(string target, List<PlanItem> items, IProgress<(int Done, int Total)> progress = null)
        {
            var r = new RunResult();
            var log = new List<string>();
            var createdDirs = new List<string>();
            // Counts the same items that the loop acts on; the count is skipped when nobody
            // listens for progress.
            int total = progress == null ? 0 : items.Count(i => i.CanMove && i.Checked && !i.Done);
            int did = 0;
            var gap = Stopwatch.StartNew();
            progress?.Report((0, total));

            foreach (PlanItem it in items)
            {
                if (!it.CanMove || !it.Checked || it.Done)
                {
                    // Only movable items that the user unchecked count as skipped; items that Plan
                    // skipped do not.
                    if (it.CanMove && !it.Checked) r.Skipped++;
                    continue;
                }
                did++;
                if (progress != null && gap.ElapsedMilliseconds >= 100)
                {
                    progress.Report((did, total));
                    gap.Restart();
                }
                try
                {
                    // 계획을 세운 뒤에 지워지거나 옮겨져도, 없는 파일을 있는 것으로 치지 않기
                    if (!(it.IsDir ? Directory.Exists(it.Path) : File.Exists(it.Path)))
                        throw new IOException("파일이 없어짐");
                    if (!it.IsDir && IsLocked(it.Path)) throw new IOException("다른 프로그램이 열고 있음");
                    // Checked again at run time because the marker may have been added after the
                    // plan was made.
                    if (it.IsDir && IsAlwaysKept(it.Path))   // 표지가 붙은 뒤 넣은 것도 마지막으로 확인
                    {
                        it.CanMove = false; it.Checked = false; it.AlwaysKept = true;
                        it.Note = KeptNote; it.Dest = null; it.DestText = "-";
                        continue;
                    }

                    if (it.Recycle)
                    {
                        // The time is taken before the call and logged in round-trip format; Undo
                        // later uses it to pick the right entry out of the recycle bin.
                        DateTime deletedAt = DateTime.Now;
                        Recycle(it.Path);
                        log.Add("R\t" + it.Path + "\t" + deletedAt.ToString("o", CultureInfo.InvariantCulture));
                        r.Recycled++;
                    }
                    else
                    {
                        // Creates the missing destination folders and marks them before the move;
                        // the newly created ones are recorded for Undo.
                        EnsureDir(target, it.Dest, createdDirs);
                        // A name clash gets a numbered name instead of an overwrite, for example
                        // "a.txt" becoming "a (2).txt".
                        string outPath = UniquePath(Path.Combine(it.Dest, it.Name), it.IsDir);
                        if (it.IsDir) Directory.Move(it.Path, outPath);
                        else File.Move(it.Path, outPath);
                        log.Add("M\t" + it.Path + "\t" + outPath);
                        r.Moved++;
                    }
                    it.Done = true;
                    // Keeps the first success for the summary; DestText is the destination
                    // relative to the target.
                    if (r.FirstName == null) { r.FirstName = it.Name; r.FirstDest = it.DestText; }
                }
                catch (Exception ex)
                {
                    it.Failed = true;
                    it.Error = ErrorText(ex);
                    r.Failed++;
                    r.Errors.Add(it.Name + ": " + it.Error);
                }
            }

            // A run that moved and recycled nothing leaves the previous undo log untouched.
            if (log.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("T\t" + target + "\t" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
                foreach (string d in createdDirs) sb.AppendLine("C\t" + d);   // 앞에서 만들고 뒤에서 지운다
                foreach (string l in log) sb.AppendLine(l);
                // Written without a BOM; Last and Undo read it back as UTF-8.
                File.WriteAllText(LogPath, sb.ToString(), new UTF8Encoding(false));
            }
            return r;
        }

        /// <summary>기술적인 예외를 말로 풀어 준다</summary>
        public static string ErrorText(Exception ex)
        {
            if (ex is UnauthorizedAccessException) return "권한 없음";
            if (ex is PathTooLongException) return "경로가 너무 김";
            // The low 16 bits of HResult hold the Win32 error; code 32 is a sharing violation.
            if (ex is IOException && (ex.HResult & 0xFFFF) == 32) return "다른 프로그램이 쓰는 중";
            return ex.Message;
        }

        /// <summary>대상 폴더 아래로 가는 폴더를 차례로 만들고 표지를 붙인다. 새로 만든 폴더는 created에 넣는다</summary>
        private static void EnsureDir(string target, string dir, List<string> created)
        {
            // Builds the chain of folders below the target, parent first. For example, with target
            // "C:\A" and dir "C:\A\Docs\2024-05", the chain is "C:\A\Docs" and then
            // "C:\A\Docs\2024-05"; the target itself is never included.
            var chain = new List<string>();
            for (string d = dir; d != null && d.Length > target.Length; d = Path.GetDirectoryName(d))
                chain.Insert(0, d);
            foreach (string d in chain)
            {
                // Folders are recorded parent first, which lets Undo, reading the log backwards,
                // remove children before their parents.
                if (!Directory.Exists(d)) { Directory.CreateDirectory(d); created.Add(d); }
                string mark = Path.Combine(d, Marker);
                if (!File.Exists(mark))
                {
                    try
                    {
                        File.WriteAllText(mark, "Iz Folder Organizer\r\n", Encoding.ASCII);
                        File.SetAttributes(mark, FileAttributes.Hidden | FileAttributes.System);
                    }
                    catch { /* 표지를 못 붙여도 이름으로 안다 */ }
                }
            }
        }

        /// <summary>이미 있으면 "이름 (2)", "이름 (3)" … 처럼 비어 있는 경로를 찾는다</summary>
        public static string UniquePath(string path, bool isDir)
        {
            // A file or a folder of the same name blocks the path, so the loop below tries numbers
            // starting from 2 until both checks pass.
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            string dir = Path.GetDirectoryName(path);
            string stem = isDir ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
            string ext = isDir ? "" : Path.GetExtension(path);
            // A folder keeps any dot in its name, because only files have their extension split
            // off. For example, "x.v1" becomes "x.v1 (2)" for a folder but "x (2).v1" for a file.
            for (int n = 2; ; n++)
            {
                string next = Path.Combine(dir, string.Format("{0} ({1}){2}", stem, n, ext));
                if (!File.Exists(next) && !Directory.Exists(next)) return next;
            }
        }

        /// <summary>되돌릴 수 있는 마지막 정리 — 없거나 읽지 못하면 null</summary>
        public static LastRun Last()
        {
            try
            {
                if (!File.Exists(LogPath)) return null;
                string[] lines = File.ReadAllLines(LogPath, Encoding.UTF8);
                // Reads the first T line; a log without one, or with too few fields, gives null.
                string[] head = lines.FirstOrDefault(l => l.StartsWith("T\t"))?.Split('\t');
                if (head == null || head.Length < 3) return null;
                // Count is the number of M and R lines still in the log, so after a partial undo
                // it shows only the entries still waiting.
                return new LastRun
                {
                    Target = head[1],
                    When = DateTime.Parse(head[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Count = lines.Count(l => l.StartsWith("M\t") || l.StartsWith("R\t")),
                };
            }
            catch { return null; }
        }

        /// <summary>마지막 정리를 되돌린다 — 옮긴 것은 제자리로, 휴지통으로 보낸 것은 휴지통에서 꺼낸다</summary>
        public static UndoResult Undo(IProgress<(int Done, int Total)> progress = null)
        {
            var r = new UndoResult();
            // With no log, an empty result is returned and nothing is changed.
            if (!File.Exists(LogPath)) return r;
            string[] lines = File.ReadAllLines(LogPath, Encoding.UTF8);

            var kept = new List<string>();
            // Caches one parsed recycle bin per bin folder, so that every R line on the same drive
            // reuses the same listing.
            var binCache = new Dictionary<string, Dictionary<string, List<BinItem>>>(StringComparer.OrdinalIgnoreCase);
            int total = progress == null ? 0 : lines.Count(l => l.StartsWith("M\t") || l.StartsWith("R\t"));
            int did = 0;
            var gap = Stopwatch.StartNew();
            progress?.Report((0, total));

            // Walked newest first, so later moves are undone before earlier ones.
            foreach (string line in lines.Reverse())
            {
                string[] p = line.Split('\t');
                // Progress counts only M and R lines, matching the total above.
                if (p[0] == "M" || p[0] == "R")
                {
                    did++;
                    if (progress != null && gap.ElapsedMilliseconds >= 100)
                    {
                        progress.Report((did, total));
                        gap.Restart();
                    }
                }
                try
                {
                    // The item's type is taken from what now sits at the moved path, not from the
                    // log.
                    if (p[0] == "M" && p.Length >= 3)
                    {
                        string original = p[1], moved = p[2];
                        bool isDir = Directory.Exists(moved);
                        if (isDir || File.Exists(moved))
                        {
                            // The original spot may have been reused since, so the item comes back
                            // under a numbered name instead of overwriting.
                            string back = UniquePath(original, isDir);
                            if (isDir) Directory.Move(moved, back);
                            else File.Move(moved, back);
                            r.Restored++;
                            r.Paths.Add(back);
                        }
                        else
                        {
                            r.Missing++;
                            r.Errors.Add(Path.GetFileName(original) + ": 옮긴 자리에 없음");
                        }
                    }
                    else if (p[0] == "R" && p.Length >= 3)
                    {
                        // Throws if the time field is malformed; the catch below then keeps the
                        // line so the undo can be tried again.
                        DateTime deletedAfter = DateTime.Parse(p[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                        string back = Restore(p[1], deletedAfter, binCache);
                        if (back != null) { r.Restored++; r.Paths.Add(back); }
                        else { r.Missing++; r.Errors.Add(Path.GetFileName(p[1]) + ": 휴지통에 없음"); }
                    }
                }
                catch (Exception ex)
                {
                    // 못 돌린 것은 이력의 줄을 남겨 다음에 다시 해 볼 수 있게
                    r.Failed++;
                    // Since lines are visited in reverse, inserting at the front puts the kept
                    // lines back in their original log order.
                    kept.Insert(0, line);
                    r.Errors.Add(Path.GetFileName(p.Length > 1 ? p[1] : "") + ": " + ErrorText(ex));
                }
            }

            // 이 프로그램이 만든 표지만 있는 폴더를 비운다 — 사용자의 파일이 있으면 남긴다
            foreach (string line in lines.Reverse().Where(l => l.StartsWith("C\t")))
            {
                // Strips the "C" tag and the tab to leave the folder path.
                string dir = line.Substring(2);
                try
                {
                    if (!Directory.Exists(dir)) continue;
                    var rest = Directory.EnumerateFileSystemEntries(dir).ToList();
                    // An empty folder also passes this check, since All is true for no entries.
                    if (rest.All(x => Path.GetFileName(x) == Marker))
                    {
                        foreach (string f in rest) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
                        Directory.Delete(dir);
                    }
                }
                catch { /* 빈 폴더가 남는 것일 뿐 */ }
            }

            progress?.Report((total, total));

            // The rewritten log keeps the T and C lines plus the failed entries, so Last still
            // reports the target and Undo can be run again.
            if (kept.Count == 0) File.Delete(LogPath);
            else File.WriteAllLines(LogPath,
                lines.Where(l => l.StartsWith("T\t") || l.StartsWith("C\t")).Concat(kept), new UTF8Encoding(false));
            return r;
        }

        #endregion

        #region 휴지통 처리

        /// <summary>로컬 고정 드라이브에서만 휴지통을 쓴다. 네트워크 경로는 안 된다.</summary>
        public static bool CanRecycle(string path)
        {
            try
            {
                string root = Path.GetPathRoot(path);
                // A root starting with "\\" is a UNC network share, which the Fixed-drive test
                // below would not cover.
                if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\")) return false;
                var di = new DriveInfo(root);
                return di.DriveType == DriveType.Fixed;
            }
            catch { return false; }
        }

        /// <summary>
        /// Managed layout of the shell's file-operation structure, with strings marshalled as
        /// UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        // 32비트에서는 Pack=1로 맞춘 구조체를, 64비트에서는 기본 정렬 구조체를 쓴다
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        private struct SHFILEOPSTRUCT32
        {
            public IntPtr hwnd;
            public uint wFunc;
            public string pFrom;
            public string pTo;
            public ushort fFlags;
            public bool fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public string lpszProgressTitle;
        }

        [DllImport("shell32.dll", EntryPoint = "SHFileOperation", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation(ref SHFILEOPSTRUCT op);

        [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", CharSet = CharSet.Unicode)]
        private static extern int SHFileOperation32(ref SHFILEOPSTRUCT32 op);

        // FOF_ALLOWUNDO(0x40) | FOF_NOCONFIRMATION(0x10) | FOF_SILENT(0x4) | FOF_NOERRORUI(0x400) | FOF_WANTNUKEWARNING(0x4000)
        private const ushort FofNoUiSilentRecycle = 0x40 | 0x10 | 0x4 | 0x400 | 0x4000;
        private const uint FoDelete = 0x3U;

        private static void Recycle(string path)
        {
            // The shell reads pFrom as a list of names ended by an empty one, hence the trailing
            // nulls.
            var op = new SHFILEOPSTRUCT { wFunc = FoDelete, pFrom = path + "\0\0", fFlags = FofNoUiSilentRecycle };
            int rc;
            // An IntPtr size of 8 means a 64-bit process, which uses the default-aligned
            // structure.
            if (IntPtr.Size == 8)
                rc = SHFileOperation(ref op);
            else
            {
                // 32비트는 Pack=1 구조체로 부른다
                var op32 = new SHFILEOPSTRUCT32 { wFunc = op.wFunc, pFrom = op.pFrom, fFlags = op.fFlags };
                rc = SHFileOperation32(ref op32);
                op.fAnyOperationsAborted = op32.fAnyOperationsAborted;
            }
            // A zero return code with the abort flag set means the shell cancelled the operation
            // without reporting an error code.
            if (rc != 0 || op.fAnyOperationsAborted)
                throw new IOException(rc == 0 ? "휴지통으로 보내지 않음(취소)" : "휴지통으로 보내지 못함(코드 " + rc + ")");
            // The shell call can return success without removing the item, so the path is checked
            // once more.
            if (File.Exists(path) || Directory.Exists(path))   // 정말 사라졌는지 확인
                throw new IOException("휴지통으로 보내지 못함");
        }

        /// <summary>
        /// One recycle-bin info file together with the deletion time read from it.
        /// </summary>
        private class BinItem { public string IFile; public DateTime When; }

        /// <summary>휴지통의 $I 파일을 모아 둔다 — 원래 경로마다 다시 펼치지 않도록</summary>
        private static Dictionary<string, List<BinItem>> ReadBin(string bin)
        {
            // Keys are original paths compared without case, so several deletions of the same path
            // end up in one list.
            var map = new Dictionary<string, List<BinItem>>(StringComparer.OrdinalIgnoreCase);
            foreach (string ifile in Directory.EnumerateFiles(bin, "$I*"))
            {
                if (ReadInfo(ifile, out string orig, out DateTime when))
                {
                    // Info files that cannot be parsed are left out of the map.
                    if (!map.TryGetValue(orig, out var list)) map[orig] = list = new List<BinItem>();
                    list.Add(new BinItem { IFile = ifile, When = when });
                }
            }
            return map;
        }

        /// <summary>원래 경로로 된 사용자 휴지통에서 찾아 꺼낸다. 원래 경로가 자연 키라 동명이인도 갈린다.</summary>
        private static string Restore(string original, DateTime deletedAfter,
            Dictionary<string, Dictionary<string, List<BinItem>>> bins)
        {
            // The user's recycle bin sits on the same drive as the original path, in a folder
            // named after the current user's SID.
            string root = Path.GetPathRoot(original);
            string sid;
            using (var me = WindowsIdentity.GetCurrent()) sid = me.User?.Value;
            if (root == null || sid == null) return null;
            string bin = Path.Combine(root, "$Recycle.Bin", sid);
            if (!Directory.Exists(bin)) return null;

            // The bin is read once per Undo call and reused for all of that call's R lines.
            if (!bins.TryGetValue(bin, out var map)) bins[bin] = map = ReadBin(bin);
            if (!map.TryGetValue(original, out var list)) return null;

            // Picks the newest entry deleted no earlier than one minute before the logged time.
            // Given bin entries deleted 5 minutes and 10 seconds before the logged time, only the
            // second qualifies.
            BinItem hit = list.Where(c => c.When >= deletedAfter.AddMinutes(-1))
                              .OrderByDescending(c => c.When).FirstOrDefault();
            if (hit == null) return null;
            // The entry is removed so that another log line for the same path cannot claim it a
            // second time.
            list.Remove(hit);

            // The content file has the info file's name with its leading "$I" replaced by "$R".
            string rfile = Path.Combine(bin, "$R" + Path.GetFileName(hit.IFile).Substring(2));
            bool isDir = Directory.Exists(rfile);
            if (!isDir && !File.Exists(rfile)) return null;

            // The original parent folder may have been removed since, so it is created again.
            Directory.CreateDirectory(Path.GetDirectoryName(original));
            // Restores under a numbered name if the original path is taken, as for moved items.
            string back = UniquePath(original, isDir);
            if (isDir) Directory.Move(rfile, back);
            else File.Move(rfile, back);
            try { File.Delete(hit.IFile); } catch { }   // 돌린 항목의 정보 파일을 남기지 않는다
            return back;
        }

        /// <summary>$I 파일에서 원래 경로와 지운 시각을 읽는다</summary>
        private static bool ReadInfo(string iFile, out string path, out DateTime when)
        {
            path = null; when = DateTime.MinValue;
            try
            {
                // Reads an 8-byte version at offset 0 and the deletion time as a FILETIME at
                // offset 16.
                byte[] b = File.ReadAllBytes(iFile);
                if (b.Length < 24) return false;
                long version = BitConverter.ToInt64(b, 0);
                when = DateTime.FromFileTime(BitConverter.ToInt64(b, 16));
                // Version 2 stores a character count at offset 24 and the path after it; Math.Min
                // keeps a count that is too large from reading past the end.
                if (version == 2 && b.Length >= 28)
                {
                    int chars = BitConverter.ToInt32(b, 24);
                    path = Encoding.Unicode.GetString(b, 28, Math.Min(chars * 2, b.Length - 28)).TrimEnd('\0');
                }
                else
                {
                    // Any other version reads a fixed field of up to 520 bytes, that is 260 UTF-16
                    // characters, with the padding nulls trimmed.
                    path = Encoding.Unicode.GetString(b, 24, Math.Min(520, b.Length - 24)).TrimEnd('\0');
                }
                return true;
            }
            catch { return false; }
        }

        #endregion
    }
}
