/*
 * Modal dialog that edits a list of column configs as grid rows. The constructor builds the layout
 * and loads the given list through FillRows, and the reset button reloads the rows from the
 * default provider. A press on a row header starts a drag whose payload is the row index, which
 * DragDrop uses to move the row. On OK the rows are read back in their current order, checked for
 * valid widths and for at least one visible column, and stored in Result before the dialog closes
 * with DialogResult.OK; cancelling leaves Result null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Com.Welrivex.Ims.MainForm
{
    /// <summary>
    /// 数据表格列配置窗体：每行三组件 —— 字段名称（TextBox）、宽度（TextBox）、是否显示
    /// （CheckBox），可直接在表格中编辑；拖动行首可调整顺序（行序=列序）。
    /// </summary>
    internal sealed class GridColumnConfigForm : Form
    {
        private readonly DataGridView _grid;
        /// <summary>
        /// Invoked on every reset click; its list is loaded as-is, and a null return leaves the
        /// grid empty.
        /// </summary>
        private readonly Func<List<GridColumnConfig>> _defaultProvider;

        public GridColumnConfigForm(List<GridColumnConfig> config, Func<List<GridColumnConfig>> defaultProvider)
        {
            _defaultProvider = defaultProvider;
            Text = "列配置";
            StartPosition = FormStartPosition.CenterParent;
            // 自由缩放、任务栏隐藏、不用图标、不要最小/最大化
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            ShowIcon = false;
            MinimizeBox = false;
            MaximizeBox = false;
            Size = new Size(620, 640);
            MinimumSize = new Size(520, 420);
            DoubleBuffered = true;

            // Three stacked rows: a fixed 30px hint label, the grid taking all remaining height,
            // and a fixed 42px button bar.
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10),
                Margin = new Padding(0)
            };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            table.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0),
                Text = "字段名称、宽度、是否显示可直接编辑；拖动行首行号可调整列顺序，行顺序即显示顺序。"
            }, 0, 0);

            // AllowDrop is needed for DragOver and DragDrop to fire; EditOnEnter opens the editor
            // as soon as a cell becomes current, so single clicks edit text and toggle checkboxes.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.FixedSingle,
                MultiSelect = false,
                RowHeadersVisible = true,
                RowHeadersWidth = 32,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EditMode = DataGridViewEditMode.EditOnEnter,
                AllowDrop = true,
                Margin = new Padding(0)
            };
            // Read-only because the identifier is what ties a row back to a field; OK skips any
            // row whose identifier is empty.
            var idCol = new DataGridViewTextBoxColumn
            {
                Name = "colId",
                HeaderText = "字段标识",
                Width = 170,
                ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            var nameCol = new DataGridViewTextBoxColumn
            {
                Name = "colName",
                HeaderText = "字段名称",
                Width = 160,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            var widthCol = new DataGridViewTextBoxColumn
            {
                Name = "colWidth",
                HeaderText = "宽度",
                Width = 70,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            var visibleCol = new DataGridViewCheckBoxColumn
            {
                Name = "colVisible",
                HeaderText = "是否显示",
                Width = 80,
                ReadOnly = false,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            // The name column absorbs extra width when the form is resized, but never shrinks
            // below 120px.
            nameCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            nameCol.MinimumWidth = 120;
            // This order must match the positional values in FillRows: identifier, name, width,
            // visible.
            _grid.Columns.AddRange(idCol, nameCol, widthCol, visibleCol);
            _grid.CurrentCellDirtyStateChanged += Grid_CurrentCellDirtyStateChanged;
            _grid.CellMouseDown += Grid_CellMouseDown;
            _grid.MouseDown += Grid_MouseDown;
            _grid.RowPostPaint += Grid_RowPostPaint;
            _grid.DragOver += Grid_DragOver;
            _grid.DragDrop += Grid_DragDrop;
            table.Controls.Add(_grid, 0, 1);

            var buttonBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0)
            };
            buttonBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            buttonBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var btnReset = new Button { Text = "恢复默认", Size = new Size(96, 30), Margin = new Padding(0, 5, 0, 0) };
            // Replaces all rows, discarding edits and reordering, without confirmation; Cancel
            // still discards everything since Result is only set on OK.
            btnReset.Click += delegate { FillRows(_defaultProvider()); };
            buttonBar.Controls.Add(btnReset, 0, 0);

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.RightToLeft,
                Margin = new Padding(0)
            };
            var btnOk = new Button { Text = "确定", Size = new Size(88, 30), Margin = new Padding(6, 5, 0, 0) };
            btnOk.Click += BtnOk_Click;
            buttons.Controls.Add(btnOk);
            // Setting DialogResult makes this button close the dialog without any handler, so
            // Result remains null.
            var btnCancel = new Button { Text = "取消", Size = new Size(88, 30), Margin = new Padding(6, 5, 0, 0), DialogResult = DialogResult.Cancel };
            buttons.Controls.Add(btnCancel);
            buttonBar.Controls.Add(buttons, 1, 0);
            table.Controls.Add(buttonBar, 0, 2);

            CancelButton = btnCancel;
            Controls.Add(table);

            FillRows(config);
        }

        /// <summary>用户点了确定后返回的最终列配置；取消则为 null。</summary>
        public List<GridColumnConfig> Result { get; private set; }

        /// <summary>
        /// Clears first so a reset does not append; a null list leaves an empty grid, which OK
        /// would then refuse because no column is visible.
        /// </summary>
        private void FillRows(List<GridColumnConfig> config)
        {
            _grid.Rows.Clear();
            if (config == null)
            {
                return;
            }
            foreach (var col in config)
            {
                _grid.Rows.Add(col.Identifier, col.Name, col.Width, col.Visible);
            }
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            // Commits a text cell still being edited, otherwise its typed value would not yet be
            // in Cell.Value when read below.
            _grid.EndEdit();
            var result = new List<GridColumnConfig>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var id = Convert.ToString(row.Cells["colId"].Value);
                // Rows without an identifier are silently dropped from the result.
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                int width;
                // Width is parsed from the cell text; for example "abc" and "15" are rejected,
                // while "20" and "1000" pass. On failure the dialog stays open, focuses that cell,
                // and nothing collected so far is kept.
                if (!int.TryParse(Convert.ToString(row.Cells["colWidth"].Value), out width)
                    || width < GridColumnConfig.MinWidth || width > GridColumnConfig.MaxWidth)
                {
                    MessageBox.Show(this, "字段「" + id + "」的宽度必须是 " + GridColumnConfig.MinWidth + "~" + GridColumnConfig.MaxWidth + " 的整数。",
                        "宽度无效", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _grid.CurrentCell = row.Cells["colWidth"];
                    return;
                }
                // A blank or whitespace-only name falls back to the identifier; otherwise the name
                // is trimmed.
                var name = Convert.ToString(row.Cells["colName"].Value);
                result.Add(new GridColumnConfig
                {
                    Identifier = id,
                    Name = string.IsNullOrWhiteSpace(name) ? id : name.Trim(),
                    Width = width,
                    Visible = Convert.ToBoolean(row.Cells["colVisible"].Value ?? false)
                });
            }
            // Reached only after every row passed the width check; with all columns unchecked the
            // dialog stays open.
            var anyVisible = false;
            foreach (var col in result)
            {
                if (col.Visible)
                {
                    anyVisible = true;
                    break;
                }
            }
            if (!anyVisible)
            {
                MessageBox.Show(this, "至少要勾选一列显示。", "没有可显示的列", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Result = result;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void Grid_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // 复选框单击后立刻提交，免得要点到别的单元格去才生效；
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void Grid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // 拖动行：在行首（行号）处按下左键即发起拖动。
            if (e.Button == MouseButtons.Left && e.RowIndex >= 0 && e.ColumnIndex < 0)
            {
                // The row index is boxed as an int, the only payload DragOver and DragDrop accept;
                // DoDragDrop returns once the drop or cancel finishes.
                _grid.DoDragDrop(e.RowIndex, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Mono 的 DataGridView 在行首按下时不引发 CellMouseDown，在这里按命中位置发起同样的拖动；
        /// .NET Framework 上不做任何事。
        /// </summary>
        private void Grid_MouseDown(object sender, MouseEventArgs e)
        {
            // Mono is detected by whether the Mono.Runtime type exists; the early return keeps
            // .NET Framework from starting a second drag besides the one CellMouseDown starts.
            if (Type.GetType("Mono.Runtime") == null || e.Button != MouseButtons.Left) return;
            var hit = _grid.HitTest(e.X, e.Y);
            if (hit.Type == DataGridViewHitTestType.RowHeader && hit.RowIndex >= 0)
            {
                _grid.DoDragDrop(hit.RowIndex, DragDropEffects.Move);
            }
        }

        /// <summary>
        /// Numbers are 1-based and drawn centred within the row header width, on top of what the
        /// header itself painted.
        /// </summary>
        private void Grid_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
        {
            // 行首行号，直观体现「行序=列序」
            TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(), _grid.Font,
                new Rectangle(e.RowBounds.Left, e.RowBounds.Top, _grid.RowHeadersWidth, e.RowBounds.Height),
                SystemColors.ControlText, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        private void Grid_DragOver(object sender, DragEventArgs e)
        {
            // Only int payloads, as set by the header drag handlers, show the move cursor;
            // anything else is refused.
            e.Effect = e.Data.GetDataPresent(typeof(int)) ? DragDropEffects.Move : DragDropEffects.None;
        }

        private void Grid_DragDrop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(typeof(int)))
            {
                return;
            }
            var from = (int)e.Data.GetData(typeof(int));
            // 拖放坐标是屏幕坐标，换算回客户端坐标后命中的行即放置位置（放在空白处则放到末尾）。
            var clientPoint = _grid.PointToClient(new Point(e.X, e.Y));
            // HitTest gives -1 outside any row, e.g. below the last row, so a drop there targets
            // the last index; with 5 rows that is 4.
            var to = _grid.HitTest(clientPoint.X, clientPoint.Y).RowIndex;
            if (to < 0)
            {
                to = _grid.Rows.Count - 1;
            }
            // Also catches an empty grid, where to stays -1, and a stale index; dropping a row
            // onto itself changes nothing.
            if (from < 0 || from >= _grid.Rows.Count || to < 0 || from == to)
            {
                return;
            }
            var row = _grid.Rows[from];
            // Removing first and then inserting at the target index puts the row at the target's
            // old position: moving index 1 to 3 in rows A,B,C,D,E gives A,C,D,B,E.
            _grid.Rows.RemoveAt(from);
            _grid.Rows.Insert(to, row);
            // Selection follows the row to its new place so the user can see where it landed.
            _grid.ClearSelection();
            _grid.Rows[to].Selected = true;
        }
    }
}
