using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FolderOrg
{
    internal static class Program
    {
        // 사용자마다 하나 — 두 번째 실행은 이 통로로 폴더를 넘기고 끝난다
        static readonly string PipeName = "FolderOrg." + Environment.UserName;

        /// <summary>인자 없음: 창. 폴더: 그 폴더로 창(탐색기 우클릭). --tray --startup: 알림 영역만(로그인 때)</summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool tray = args.Contains("--tray");
            string folder = args.FirstOrDefault(a => !a.StartsWith("--"));
            // 이미 떠 있으면 그쪽이 창을 연다. 알림 영역 실행은 아무것도 넘기지 않고 끝낸다
            if (Pass(tray ? null : folder ?? "")) return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings settings = Settings.Load();
            AutoRun.Sync(settings);
            StartMenu.FixIfMoved();
            // 알림 영역 실행인데 자동 정리가 모두 꺼져 있으면 할 일이 없다
            if (tray && !settings.AutoStart && !settings.AutoWatch) return;
            var app = new TrayApp(settings, tray, args.Contains("--startup"), folder);
            Listen(m => app.Open(m == "" ? null : m));
            Application.Run(app);
        }

        /// <summary>떠 있는 프로그램에 넘긴다. 받을 곳이 없으면 false. null이면 있는지만 본다</summary>
        internal static bool Pass(string message)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    pipe.Connect(300);
                    if (message != null)
                        using (var w = new StreamWriter(pipe)) w.WriteLine(message);
                    return true;
                }
            }
            catch { return false; }
        }

        /// <summary>두 번째 실행이 넘긴 것을 받는다("" = 창만 보이기). 이미 받는 곳이 있으면 그만둔다</summary>
        internal static void Listen(Action<string> got)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In))
                        {
                            pipe.WaitForConnection();
                            string line = new StreamReader(pipe).ReadLine();
                            if (line != null) got(line);
                        }
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
    }
}
