/*
 * Holds the app's fixed constants (name, version, web addresses, menu text, accent colors) and
 * properties that compute values on each read. Two environment variables can override the update
 * address and the data folder. When either is unset, the built-in value is used. The icon and logo
 * properties reopen an embedded resource stream on every access and return a new object each time,
 * so each caller owns what it gets.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace FolderOrg {
    static class AppInfo {
        public const string Name = "CyvaDex";
        public const string Version = "1.0.5.0";

        public const bool Store = false;
        public const string HomeUrl = "https://talleto.pages.dev";
        public const string VersionUrl = "https://talleto.pages.dev/folderorg/version.json";
        public const string PageUrl = "https://talleto.pages.dev/apps/folderorg/";
        public const string HowtoUrl = PageUrl + "#howto";
        public const string QnaUrl = "https://talleto.pages.dev/qna/?cat=folderorg";

        public const string MenuText = "Dorvalio 자동 정리";

        public static readonly Color Accent = Color.FromArgb(0xC4, 0x56, 0x12);
        public static readonly Color AccentDark = Color.FromArgb(0x9C, 0x44, 0x0E);
        public static readonly Color Ok = Color.FromArgb(0x1D, 0x7A, 0x33);
        public static readonly Color Bad = Color.FromArgb(0xB3, 0x26, 0x1E);
        public static readonly Color Dim = Color.FromArgb(120, 120, 120);
        public static readonly Color Gray = Color.FromArgb(160, 160, 160);

        public static string VersionText {
            get { return "V" + Version; }
        }

        public static string Edition {
            get { return "베타판"; }
        }

        public static string UpdateUrl {
            get {
                // Any value set in IZ_UPDATE_URL replaces VersionUrl; only a null result from an
                // unset variable falls back.
                string o = Environment.GetEnvironmentVariable("IZ_UPDATE_URL");
                return o ?? VersionUrl;
            }
        }

        public static string ExePath {
            get { return Assembly.GetExecutingAssembly().Location; }
        }

        // 앱 아이콘 (app.ico)
        public static Icon AppIcon {
            get {
                using (Stream s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("FolderOrg.app.ico"))
                    return new Icon(s);
            }
        }

        // 16x16 아이콘
        public static Icon SmallIcon {
            get {
                // The 16-by-16 constructor picks the closest-sized image stored in the same icon
                // resource.
                using (Stream s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("FolderOrg.app.ico"))
                    return new Icon(s, 16, 16);
            }
        }

        // 로고 (logo.png)
        public static Image Logo {
            get {
                // Image.FromStream needs its stream to stay open, so the image is copied into a
                // new Bitmap; that lets both the stream and the source image be disposed here.
                using (Stream s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("FolderOrg.logo.png"))
                using (Image im = Image.FromStream(s))
                    return new Bitmap(im);
            }
        }

        // 데이터 폴더 (AppData\Local\TalleTo\folderorg)
        public static string DataDir {
            get {
                // A set IZ_DATA_DIR is used as given; otherwise the path is built under the local
                // application data folder.
                string o = Environment.GetEnvironmentVariable("IZ_DATA_DIR");
                string p = o ?? Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "TalleTo", "folderorg");
                // Runs on every read so callers always receive an existing folder; CreateDirectory
                // does nothing when the folder is already there.
                Directory.CreateDirectory(p);
                return p;
            }
        }
    }
}
