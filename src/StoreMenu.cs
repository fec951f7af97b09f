using System.Windows.Forms;

namespace FolderOrg
{
    // 스토어판 전용 — 데스크톱판(AppInfo.Store = false)에서는 쓰지 않는다
    internal static class StoreMenu
    {
        public static void Set(bool on) { }
        public static bool RestartExplorer() { return false; }
    }

    internal class MenuNoticeForm : Form
    {
        public MenuNoticeForm(string head) { Text = head; }
    }
}
