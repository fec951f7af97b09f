using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FolderOrg
{
    /// <summary>오류 신고 — 버전·설정·실패 항목을 모아 복사하고 질문 게시판을 연다</summary>
    internal class ReportForm : Form
    {
        readonly TextBox words, info;

        public ReportForm(Settings s, IEnumerable<string> failures)
        {
            Ui.Dialog(this, "오류 신고", new Size(560, 520));

            var main = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var head = new Label
            {
                AutoSize = true, Margin = new Padding(0, 0, 0, 8),
                Text = "문제가 있으면 알려 주세요 (파일 첨부 가능)\n"
                    + "무슨 일이 있었는지 적고 [복사하고 게시판 열기]를 누르세요. 열린 게시판에 붙여 넣고, 필요하면 파일을 첨부하면 됩니다.",
                MaximumSize = new Size(530, 0),
            };
            words = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical };
            var lblInfo = new Label { AutoSize = true, ForeColor = AppInfo.Dim, Margin = new Padding(0, 8, 0, 4),
                Text = "함께 보낼 내용" };
            info = new TextBox
            {
                Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false,
                Text = string.Format("버전: {0} ({1})\r\nWindows: {2}{3}\r\n.NET: {4}\r\n\r\n[설정]\r\n{5}\r\n\r\n[옮기지 못한 것]\r\n{6}",
                    AppInfo.VersionText, AppInfo.Edition, Environment.OSVersion, Environment.Is64BitOperatingSystem ? " 64비트" : "",
                    Environment.Version, s, failures.Any() ? string.Join("\r\n", failures) : "없음"),
            };
            var btns = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 10, 0, 0) };
            var send = new Button { Text = "복사하고 게시판 열기", Size = new Size(170, 30) };
            send.Click += (o, e) =>
            {
                Clipboard.SetText(Report);
                Ui.OpenUrl(AppInfo.QnaUrl);
            };
            var close = new Button { Text = "닫기", Size = new Size(80, 30), DialogResult = DialogResult.Cancel };
            btns.Controls.AddRange(new Control[] { send, close });
            CancelButton = close;
            main.Controls.AddRange(new Control[] { head, words, lblInfo, info, btns });
            Controls.Add(main);
        }

        /// <summary>보낼 글 전체 — 사용자가 적은 말 다음에 모은 내용</summary>
        internal string Report
        {
            get { return words.Text.Trim() + "\r\n\r\n" + info.Text; }
        }
    }
}
