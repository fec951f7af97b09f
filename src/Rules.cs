using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FolderOrg
{
    /// <summary>확장자 → 옮길 폴더 규칙 하나</summary>
    internal class Rule
    {
        public bool On = true;
        public string Folder = "";
        public string Exts = "";      // "pdf, docx …" — 규칙 편집에서 고치는 글
        public bool Other;            // 나머지 모든 파일(기타)

        /// <summary>점 없는 확장자 모음, 대소문자 무시</summary>
        public HashSet<string> ExtSet()
        {
            return new HashSet<string>(Exts.Split(new[] { ',', ';', ' ', '.' }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>규칙 목록. 데이터 폴더의 rules.txt에 "켬 탭 기타 탭 폴더 탭 확장자" 한 줄씩 둔다</summary>
    internal static class Rules
    {
        static string FilePath { get { return Path.Combine(AppInfo.DataDir, "rules.txt"); } }

        static List<Rule> Defaults()
        {
            return new List<Rule>
            {
                new Rule { Folder = "문서", Exts = "pdf, hwp, hwpx, doc, docx, xls, xlsx, ppt, pptx, txt, csv, rtf, odt, ods, odp" },
                new Rule { Folder = "사진", Exts = "jpg, jpeg, png, gif, bmp, webp, heic, svg, tif, tiff, ico" },
                new Rule { Folder = "동영상", Exts = "mp4, mkv, avi, mov, wmv, webm, flv, m4v" },
                new Rule { Folder = "음악", Exts = "mp3, wav, flac, aac, m4a, ogg, wma" },
                new Rule { Folder = "압축 파일", Exts = "zip, rar, 7z, tar, gz, bz2, xz, alz, egg" },
                new Rule { Folder = "설치 파일", Exts = "exe, msi, msix, appx, iso, apk" },
                new Rule { Folder = "기타", Other = true },
            };
        }

        /// <summary>저장된 규칙 — 파일이 없거나 읽지 못하면 기본 규칙</summary>
        public static List<Rule> Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return Defaults();
                return File.ReadAllLines(FilePath, Encoding.UTF8)
                    .Select(l => l.Split('\t')).Where(p => p.Length >= 4)
                    .Select(p => new Rule { On = p[0] == "1", Other = p[1] == "1", Folder = p[2], Exts = p[3] })
                    .ToList();
            }
            catch { return Defaults(); }
        }

        public static void Save(IEnumerable<Rule> rules)
        {
            File.WriteAllLines(FilePath, rules.Select(r => string.Join("\t",
                r.On ? "1" : "0", r.Other ? "1" : "0", r.Folder.Trim(), r.Exts.Trim())), new UTF8Encoding(false));
        }
    }
}
