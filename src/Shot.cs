using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;

namespace FolderOrg
{
    /// <summary>화면 사진 모드 — IZ_SHOT에 PNG 파일 이름이 있으면 켜진다</summary>
    internal static class Shot
    {
        static string File { get { return Environment.GetEnvironmentVariable("IZ_SHOT"); } }

        public static bool On { get { return !string.IsNullOrEmpty(File); } }

        /// <summary>창을 설계 크기로 두고, 뜬 뒤 목록이 다 만들어지면 사진을 찍는다</summary>
        public static void Attach(Form f, Size design)
        {
            if (!On) return;
            f.WindowState = FormWindowState.Normal;
            f.ClientSize = design;
            var wait = new Timer { Interval = 500 };
            wait.Tick += (s, e) =>
            {
                // 목록을 만드는 동안은 안내의 진행 막대가 보인다
                if (All(f).OfType<ProgressBar>().Any(b => b.Visible)) return;
                wait.Dispose();
                // 화면에 보이는 그대로 — 직접 그리는 목록까지 담긴다
                Rectangle r = f.RectangleToScreen(f.ClientRectangle);
                using (var bmp = new Bitmap(r.Width, r.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    bmp.Save(File, ImageFormat.Png);
                }
            };
            f.Shown += (s, e) => wait.Start();
        }

        internal static IEnumerable<Control> All(Control c)
        {
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }
}
