/*
 * Keeps the current user's logon Run entry in step with the settings and finds the user's
 * Downloads folder. Sync registers the entry when either auto-start or auto-watch is on, and
 * removes it when both are off. It only writes when the stored command differs from what is
 * wanted, and a lock keeps concurrent calls from interleaving. The store-related members return
 * fixed null or false values.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace FolderOrg {
    static class AutoRun {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "CyvaDex";
        public const string TaskId = "BradaTia";
        static readonly object gate = new object();
        public static bool BlockedByUser { get; private set; }

        /// <summary>
        /// Returns null when the key or value is missing, the value isn't a string, or reading
        /// throws.
        /// </summary>
        public static string RegisteredCommand() {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Key))
                    return k == null ? null : k.GetValue(Name) as string;
            } catch {
                return null;
            }
        }

        public static string Command {
            // The executable path is quoted so that spaces in it don't split the command.
            get { return "\"" + AppInfo.ExePath + "\" --tray --startup"; }
        }

        /// <summary>
        /// Creates the Run key if needed. Turning off deletes the value only if it exists, and any
        /// registry exception goes to the caller.
        /// </summary>
        public static void Set(bool on) {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Key)) {
                if (on)
                    k.SetValue(Name, Command);
                else if (k.GetValue(Name) != null)
                    k.DeleteValue(Name, false);
            }
        }

        public static void Sync(Settings s) {
            lock (gate) {
                try {
                    bool want = s.AutoStart || s.AutoWatch;
                    string current = RegisteredCommand();
                    // Case is ignored, so a stored value that differs only in letter case isn't
                    // rewritten. For example, with a wanted setting and nothing registered, null
                    // differs from Command, so Set(true) runs.
                    if (want && !string.Equals(current, Command,
                            StringComparison.OrdinalIgnoreCase))
                        Set(true);
                    else if (!want && current != null)
                        Set(false);
                } catch {
                    // 일반 시작은 계속하고 다음 실행에서 다시 조정한다.
                }
            }
        }
        public static string StoreState() { return null; }
        static void StoreSet(bool on) { }
        public static bool LaunchedAsStartupTask() { return false; }
    }

    static class KnownFolders {
        static readonly Guid DownloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");

        [DllImport("shell32.dll")]
        static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
            IntPtr token, out IntPtr path);

        public static string Downloads {
            get {
                try {
                    IntPtr p;
                    // A return of zero means success. The shell allocates the string in COM
                    // memory, so it is freed even after being copied.
                    if (SHGetKnownFolderPath(DownloadsId, 0, IntPtr.Zero, out p) == 0) {
                        try { return Marshal.PtrToStringUni(p); }
                        finally { Marshal.FreeCoTaskMem(p); }
                    }
                } catch { }
                // Used when the shell call fails or throws.
                return System.IO.Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.UserProfile), "Downloads");
            }
        }
    }
}
