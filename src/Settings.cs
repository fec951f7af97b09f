using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace FolderOrg
{
    /// <summary>정리 기준 — MainForm의 라디오 버튼 순서</summary>
    internal enum SortMode { Type, Day, Month, TypeMonth }

    /// <summary>오래된 파일 — '오래된 파일' 폴더로, 휴지통으로, 그대로</summary>
    internal enum OldAction { Move, Recycle, Keep }

    /// <summary>설정. 데이터 폴더의 settings.txt에 "이름=값" 한 줄씩 둔다</summary>
    internal class Settings
    {
        /// <summary>자동 정리 대기 시간(분) — 콤보 상자에 보이는 값</summary>
        public static readonly int[] WatchList = { 1, 5, 10, 30, 60 };

        public string Target = "";            // 다운로드 폴더는 ""
        public bool HasTarget;                // 한 번이라도 폴더를 골랐는지
        public SortMode Sort = SortMode.Type;
        public bool MoveSubfolders;
        public int OldDays = 30;
        public OldAction OldAction = OldAction.Keep;
        public bool AutoStart, AutoWatch;
        public int WatchMinutes = WatchList[0];
        public bool OpenFolder;
        public int WinX, WinY, WinW, WinH;
        public bool WinMax;

        /// <summary>정리할 폴더 — 아직 고르지 않았으면 null</summary>
        public string TargetOrDefault
        {
            get { return !HasTarget ? null : Target == "" ? KnownFolders.Downloads : Target; }
        }

        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.txt"); } }

        const BindingFlags Saved = BindingFlags.Public | BindingFlags.Instance;   // 저장하는 값은 공개 필드

        static FieldInfo[] Fields { get { return typeof(Settings).GetFields(Saved); } }

        public Settings Clone() { return (Settings)MemberwiseClone(); }

        /// <summary>저장하는 모양 그대로의 글 — 오류 신고에도 쓴다</summary>
        public override string ToString()
        {
            return string.Join("\r\n", Fields.Select(f =>
                f.Name + "=" + Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture)));
        }

        public void Save()
        {
            File.WriteAllText(FilePath, ToString() + "\r\n", new UTF8Encoding(false));
        }

        /// <summary>없거나 읽지 못한 파일·줄은 기본값으로</summary>
        public static Settings Load()
        {
            var s = new Settings();
            string[] lines;
            try { lines = File.ReadAllLines(FilePath, Encoding.UTF8); }
            catch { return s; }
            foreach (string line in lines)
            {
                int eq = line.IndexOf('=');
                FieldInfo f = eq < 0 ? null : typeof(Settings).GetField(line.Substring(0, eq), Saved);
                if (f == null) continue;
                string v = line.Substring(eq + 1);
                try
                {
                    object o = f.FieldType.IsEnum ? Enum.Parse(f.FieldType, v)
                        : Convert.ChangeType(v, f.FieldType, CultureInfo.InvariantCulture);
                    if (f.FieldType.IsEnum && !Enum.IsDefined(f.FieldType, o)) continue;
                    f.SetValue(s, o);
                }
                catch { /* 잘못된 값 — 기본값 그대로 */ }
            }
            if (s.OldDays < 1 || s.OldDays > 999) s.OldDays = 30;
            if (!WatchList.Contains(s.WatchMinutes)) s.WatchMinutes = WatchList[0];
            return s;
        }
    }
}
