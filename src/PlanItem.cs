using System;
using System.Collections.Generic;

namespace FolderOrg
{
    /// <summary>목록의 한 줄 — 파일이나 폴더 하나와 그 갈 곳</summary>
    internal class PlanItem
    {
        public string Path;
        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public bool IsDir;
        public long Size = -1;                // 모르면 음수
        public DateTime Date;
        public int Days;
        public int Count;                     // 폴더 안 파일 수
        public bool CountMore;                // 셀 수 있는 만큼 넘음
        public string Note = "";              // 옮기지 않는 까닭
        public bool CanMove;
        public bool Checked = true;
        public bool Old, Recycle;
        public string Dest, DestText;
        public bool AlwaysKept, Done, Failed;
        public string Error;

        /// <summary>상태 칸</summary>
        public string StatusText
        {
            get
            {
                if (Done) return Recycle ? "휴지통으로 보냄" : "옮김";
                if (Failed) return "실패 · " + Error;
                if (!CanMove) return Note;
                if (!Checked) return "제외";
                string what = Old ? string.Format("{0}일 지남", Days) : "옮길 예정";
                return IsDir ? string.Format("파일 {0:N0}개{1} · ", Count, CountMore ? " 넘게" : "") + what : what;
            }
        }
    }

    /// <summary>정리 한 번의 결과</summary>
    internal class RunResult
    {
        public int Moved, Recycled, Failed, Skipped;
        public List<string> Errors = new List<string>();
        public string FirstName, FirstDest;   // 알림에 보일 첫 항목
        public int Total { get { return Moved + Recycled; } }
    }

    /// <summary>되돌리기 한 번의 결과</summary>
    internal class UndoResult
    {
        public int Restored, Missing, Failed;
        public List<string> Errors = new List<string>();
        public List<string> Paths = new List<string>();   // 돌려놓은 경로
    }
}
