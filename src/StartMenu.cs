/*
 * Creates, checks and removes a Start Menu shortcut for the running executable in a group folder
 * under the user's Programs folder, driving the WScript.Shell COM object through late-bound
 * reflection. Register writes the link and Unregister deletes both the current and the older-named
 * link. FixIfMoved is the startup check: it re-registers when the old-named link exists, the
 * stored target differs from AppInfo.ExePath, or the link's on-disk name differs in case.
 */
using System;
using System.IO;
using System.Reflection;

namespace FolderOrg
{
    // 시작 메뉴 바로가기(.lnk) 관리
    // ─ 실제 .lnk 파일이 남아있어야만 “사용 중”
    internal static class StartMenu
    {
        public const string Group = "DraleNex";

        static string Dir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), Group);

        public static string LinkPath => Path.Combine(Dir, "CyvaDex.lnk");
        static string OldLinkPath => Path.Combine(Dir, "ElbeRel.lnk");

        // WScript.Shell COM 객체로 바로가기 조작 (COM 참조/외부 라이브러리 불필요)
        static object Shortcut(string path)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            // For an existing path, the returned shortcut object loads its stored properties,
            // which RegisteredExe reads. For a new path, nothing reaches disk until Save is
            // invoked.
            return t.InvokeMember("CreateShortcut",
                BindingFlags.InvokeMethod, null, shell, new object[] { path });
        }
        static void Set(object o, string name, object v)
        {
            o.GetType().InvokeMember(name, BindingFlags.SetProperty, null, o, new object[] { v });
        }
        static object Get(object o, string name)
        {
            return o.GetType().InvokeMember(name, BindingFlags.GetProperty, null, o, null);
        }

        // 등록된 바로가기가 가리키는 실행 파일 경로 (없으면 null)
        public static string RegisteredExe()
        {
            try
            {
                if (!File.Exists(LinkPath)) return null;
                string t = Get(Shortcut(LinkPath), "TargetPath") as string;
                // An empty target counts as unregistered, and any failure, such as COM being
                // unavailable, also yields null.
                return string.IsNullOrEmpty(t) ? null : t;
            }
            catch { return null; }
        }

        // 바로가기 파일이 실제로 있는지 (앱이 등록됐는지 여부)
        public static bool IsRegistered => File.Exists(LinkPath) || File.Exists(OldLinkPath);

        public static void Register()
        {
            string exe = AppInfo.ExePath;
            // Saving fails if the group folder is missing; CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Dir);
            object lnk = Shortcut(LinkPath);
            Set(lnk, "TargetPath", exe);
            Set(lnk, "WorkingDirectory", Path.GetDirectoryName(exe));
            // The ",0" suffix selects the first icon embedded in the executable.
            Set(lnk, "IconLocation", exe + ",0");
            Set(lnk, "Description", "폴더를 종류별로 자동 정리");
            lnk.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
        }

        public static void Unregister()
        {
            if (File.Exists(LinkPath)) File.Delete(LinkPath);
            if (File.Exists(OldLinkPath)) File.Delete(OldLinkPath);
            // The group folder is removed only when it is empty, so other entries survive; errors
            // here are ignored.
            try { if (Directory.Exists(Dir)
                    && Directory.GetFileSystemEntries(Dir).Length == 0) Directory.Delete(Dir); }
            catch { }
        }

        // 시작 시 자가 확인 — 등록된 바로가기의 경로나 이름이 바뀌었으면 다시 등록
        public static void FixIfMoved()
        {
            try
            {
                // 이름 변경(= 구버전 바로가기 존재) — 옛 이름을 지우고 현재 이름으로 재등록
                if (File.Exists(OldLinkPath))
                {
                    File.Delete(OldLinkPath);
                    Register();
                    return;
                }
                // Only LinkPath can make this true here, because OldLinkPath was handled above. An
                // unreadable target gives null, which never equals ExePath, so it forces
                // re-registration.
                if (IsRegistered)
                {
                    string cur = RegisteredExe();
                    if (!string.Equals(cur, AppInfo.ExePath, StringComparison.OrdinalIgnoreCase)
                        || !string.Equals(Path.GetFileName(ActualLinkName()),
                            "CyvaDex.lnk", StringComparison.Ordinal))
                    {
                        // Deleting first lets Save create a fresh file under LinkPath's exact
                        // casing, for example replacing "cyvadex.lnk".
                        File.Delete(LinkPath);
                        Register();
                    }
                }
            }
            catch { }
        }

        // 대소문자 정확히 일치하는 실제 .lnk 파일명 (파일시스템이 대소문자를 무시하므로 직접 확인)
        static string ActualLinkName()
        {
            // GetFiles returns names as stored on disk. If no case-insensitive match exists,
            // LinkPath itself is returned, so the name check passes.
            foreach (string f in Directory.GetFiles(Dir, "*.lnk"))
                if (string.Equals(f, LinkPath, StringComparison.OrdinalIgnoreCase)) return f;
            return LinkPath;
        }
    }
}
