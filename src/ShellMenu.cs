using System.Linq;
using Microsoft.Win32;

namespace FolderOrg
{
    /// <summary>탐색기 우클릭 메뉴 — 폴더 위(%1)와 폴더 안 빈 곳(%V), HKCU에만 쓴다</summary>
    internal static class ShellMenu
    {
        const string Verb = "FolderOrg";
        static readonly string[] Keys =
        {
            @"Software\Classes\Directory\shell\" + Verb,
            @"Software\Classes\Directory\Background\shell\" + Verb,
        };
        static readonly string[] Args = { "%1", "%V" };

        public static bool IsRegistered
        {
            get
            {
                return Keys.Any(name =>
                {
                    using (RegistryKey k = Registry.CurrentUser.OpenSubKey(name + @"\command")) return k != null;
                });
            }
        }

        public static void Register()
        {
            for (int i = 0; i < Keys.Length; i++)
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Keys[i]))
                {
                    k.SetValue("", AppInfo.MenuText);
                    k.SetValue("Icon", AppInfo.ExePath);
                    // AutoRun.Command처럼 따옴표로 감싸 경로의 빈칸이 갈라지지 않게
                    using (RegistryKey c = k.CreateSubKey("command"))
                        c.SetValue("", "\"" + AppInfo.ExePath + "\" \"" + Args[i] + "\"");
                }
            }
        }

        public static void Unregister()
        {
            foreach (string name in Keys) Registry.CurrentUser.DeleteSubKeyTree(name, false);
        }
    }
}
