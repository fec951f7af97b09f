using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace FolderOrg
{
    /// <summary>규칙 편집 — 확장자별로 옮길 폴더. [확인]을 누르면 저장한다</summary>
    internal class RulesForm : Form
    {
        const string OtherText = "(나머지 모든 파일)";
        readonly DataGridView grid;

        public RulesForm()
        {
            Ui.Dialog(this, "규칙", new Size(600, 400));

            grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, BackgroundColor = Color.White,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            };
            grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "사용", FillWeight = 12 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "폴더", FillWeight = 28 });
            grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "확장자 (쉼표로 나눔)", FillWeight = 60 });
            foreach (Rule r in Rules.Load()) AddRow(r);

            var hint = new Label
            {
                Dock = DockStyle.Top, Height = 30, ForeColor = AppInfo.Dim,
                Text = "위에서부터 먼저 맞는 규칙의 폴더로 옮깁니다. 폴더 이름을 비우면 그 규칙은 지웁니다.",
            };
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0) };
            var cancel = new Button { Text = "취소", Size = new Size(80, 30), DialogResult = DialogResult.Cancel };
            var ok = new Button { Text = "확인", Size = new Size(80, 30) };
            ok.Click += (o, e) => SaveAndClose();
            var del = new Button { Text = "삭제", Size = new Size(80, 30), Margin = new Padding(3, 3, 24, 3) };
            del.Click += (o, e) => { if (grid.CurrentRow != null) grid.Rows.Remove(grid.CurrentRow); };
            var add = new Button { Text = "추가", Size = new Size(80, 30) };
            add.Click += (o, e) =>
            {
                AddRow(new Rule());
                grid.CurrentCell = grid.Rows[grid.Rows.Count - 1].Cells[1];
                grid.BeginEdit(true);
            };
            bottom.Controls.AddRange(new Control[] { cancel, ok, del, add });
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(grid);
            Controls.Add(hint);
            Controls.Add(bottom);
            Padding = new Padding(12);
        }

        void AddRow(Rule r)
        {
            int i = grid.Rows.Add(r.On, r.Folder, r.Other ? OtherText : r.Exts);
            grid.Rows[i].Tag = r.Other;
            // 기타 규칙은 확장자를 적지 않는다 — 나머지를 모두 받는다
            if (r.Other) { grid.Rows[i].Cells[2].ReadOnly = true; grid.Rows[i].Cells[2].Style.ForeColor = AppInfo.Dim; }
        }

        void SaveAndClose()
        {
            grid.EndEdit();
            Rules.Save(grid.Rows.Cast<DataGridViewRow>()
                .Select(row => new Rule
                {
                    On = row.Cells[0].Value as bool? == true,
                    Folder = (row.Cells[1].Value as string ?? "").Trim(),
                    Other = (bool)row.Tag,
                    Exts = (bool)row.Tag ? "" : row.Cells[2].Value as string ?? "",
                })
                .Where(r => r.Folder.Length > 0));    // 폴더 이름이 빈 규칙은 Plan도 쓰지 않는다 — 남기지 않는다
            DialogResult = DialogResult.OK;
        }
    }
}
