/*
 * Extends DataGridView with clipboard cut, copy, paste and clear, column freezing, programmatic
 * selection, header-click sort requests and paged printing. A row's values are snapshotted when an
 * edit begins in it or before code changes it. When the row is then left or validated with a value
 * changed, CommitRequested is raised with CommitRowIndex set. Unless a handler sets Handled, the
 * row is set back from the snapshot, or removed if it was snapshotted as the new row. Printing
 * runs InitPrint, then DrawPage for each page, then TermPrint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ConDataGrid
{
    public class ConDataGridView : DataGridView
    {
        private DataGridViewRow m_snapRow;
        private object[] m_snap;
        private bool m_snapNew;
        /// <summary>
        /// m_targetRow is the row a current-cell move is heading to, and is -1 outside a move; the
        /// other three, with m_scale and m_rows, are the layout InitPrint computes for DrawPage.
        /// </summary>
        private int m_targetRow = -1, m_height, m_perPage;
        private float m_scale;
        private List<int> m_rows;

        public event HandledEventHandler ActionRequested, CommitRequested;
        public event EventHandler<UserSortingOnColumnEventArgs> UserSortingOnColumn;

        public ConDataGridView() => AllowUserToAddRows = AllowUserToDeleteRows = false;

        public int FirstVisibleColumn => VisibleColumns().FirstOrDefault()?.Index ?? -1;

        public int FirstDisplaySelectedColumnIndex => VisibleColumns().Intersect(AllSelectedColumns()).FirstOrDefault()?.Index ?? -1;

        public int CommitRowIndex { get; private set; } = -1;

        public bool IsPrintInit => NumPages > 0;

        public int NumPages { get; private set; }

        /// <summary>
        /// Setting CurrentCell can change the selection, so with keep the selection is recorded
        /// first and re-applied afterwards. A false result means either a hidden cell, which the
        /// grid will not make current, or a move the grid refused.
        /// </summary>
        public bool SetCurrentCellAndKeepSelection(int col, int row, bool keep)
        {
            if (!this[col, row].Visible)
                return false;
            Action restore = keep ? SaveSelection() : () => { };
            CurrentCell = this[col, row];
            restore();
            return CurrentCell == this[col, row];
        }

        public void SelectRange(int start, int end, bool select)
        {
            SwitchMode(DataGridViewSelectionMode.RowHeaderSelect);
            foreach (int i in Span(new[] { start, end }))
                Rows[i].Selected = select;
        }

        public void SelectColumns(IEnumerable<int> columns)
        {
            SwitchMode(DataGridViewSelectionMode.ColumnHeaderSelect);
            foreach (int i in columns)
                Columns[i].Selected = true;
        }

        public void ValidateCurrentRow()
        {
            if (EndEditing())
                CommitIfChanged(CurrentCellAddress.Y);
        }

        public void OnFreezeColumns() => Freeze(true);

        public void OnUnFreezeColumns() => Freeze(false);

        public void OnEditCopy()
        {
            var all = VisibleColumns();
            var cells = new HashSet<DataGridViewCell>(SelectedCells.Cast<DataGridViewCell>().Where(c => c.Visible));
            if (cells.Count == 0)
                return;
            // Copies the bounding block of the selected visible cells, with columns by display
            // position and rows by index, skipping hidden rows; unselected cells inside the block
            // become empty fields. Selecting A2 and C4 with visible columns A, B, C gives three
            // lines of three tab-separated fields.
            var cols = Span(cells.Select(c => all.IndexOf(c.OwningColumn))).Select(i => all[i]).ToList();
            string text = string.Join("\r\n", Span(cells.Select(c => c.RowIndex)).Where(r => Rows[r].Visible)
                .Select(r => string.Join("\t", cols.Select(c => this[c.Index, r]).Select(c => cells.Contains(c) ? $"{c.Value}" : ""))));
            if (text.Length == 0)
                Clipboard.Clear();
            else
                Clipboard.SetText(text);
        }

        public void OnEditCut()
        {
            OnEditCopy();
            OnEditClear();
        }

        public void OnEditPaste()
        {
            string text = Clipboard.GetText().Replace("\r\n", "\n").Replace('\r', '\n');
            if (text.Length == 0 || !EndEditing())
                return;
            // Fields fill visible columns from the current cell's column rightwards in display
            // order; with no current cell this list is empty and nothing is pasted.
            var cols = VisibleColumns().SkipWhile(c => c != CurrentCell?.OwningColumn).ToList();
            // Lines fill visible rows from the current row down. One trailing newline is dropped
            // so that it adds no empty line, and Zip drops lines past the last row and fields past
            // the last column.
            CommitChanges(Rows.Cast<DataGridViewRow>().Skip(CurrentCellAddress.Y).Where(r => r.Visible)
                .Zip((text.EndsWith("\n") ? text.Remove(text.Length - 1) : text).Split('\n'), (r, line) => line.Split('\t').Zip(cols, (f, c) => (r.Cells[c.Index], (object)f)))
                .SelectMany(p => p));
        }

        public void OnEditClear()
        {
            if (EndEditing())
                CommitChanges(SelectedCells.Cast<DataGridViewCell>().Where(c => c.Visible).Select(c => (c, (object)null)));
        }

        public void OnEditEdit() => BeginEdit(true);

        public void InitPrint(Graphics g, Rectangle rect)
        {
            m_rows = Enumerable.Range(0, RowCount).Where(i => Rows[i].Visible && i != NewRowIndex).ToList();
            // The DPI ratio caps the scale, which shrinks further so the visible column widths
            // fit: DpiX 600, width 4000 and columns totalling 800 give min(6.25, 5) = 5. With no
            // visible columns the quotient is infinite, so the DPI ratio is used.
            m_scale = Math.Min(g.DpiX / 96f, rect.Width / (float)VisibleColumns().Sum(c => c.Width));
            m_height = (int)Math.Ceiling(g.MeasureString("Ag", Font).Height) + 4;
            // One row height is kept for the header: a height of 1000 with rows of 25 gives 39
            // rows a page, and 100 rows give (100 + 38) / 39 = 3 pages. There is at least 1 page
            // even with no rows.
            m_perPage = Math.Max(1, rect.Height / m_height - 1);
            NumPages = Math.Max(1, (m_rows.Count + m_perPage - 1) / m_perPage);
        }

        public bool DrawPage(Graphics g, Rectangle rect, int page, bool preview)
        {
            if (page < 1 || page > NumPages)
                return false;
            var rows = m_rows.Skip((page - 1) * m_perPage).Take(m_perPage).ToList();
            using var format = new StringFormat(StringFormatFlags.NoWrap) { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
            using var bold = new Font(Font, FontStyle.Bold);
            for (int r = -1; r < rows.Count; r++)
            {
                var cell = new RectangleF(rect.Left, rect.Top + (r + 1) * m_height, 0, m_height);
                foreach (var c in VisibleColumns())
                {
                    cell.Width = c.Width * m_scale;
                    int a = r < 0 ? 1 : (int)c.InheritedStyle.Alignment;
                    // Folds the top, middle and bottom flag groups of DataGridViewContentAlignment
                    // into bits 1, 2 and 4 for left, center and right, then halves them to Near,
                    // Center and Far. MiddleRight, 64, folds to 4 and gives Far; NotSet gives
                    // Near, and so does the header's 1.
                    format.Alignment = (StringAlignment)(((a | a >> 4 | a >> 8) & 7) / 2);
                    if (r < 0)
                        g.FillRectangle(Brushes.LightGray, cell);
                    g.DrawRectangles(Pens.Black, new[] { cell });
                    g.DrawString(r < 0 ? c.HeaderText : $"{this[c.Index, rows[r]].FormattedValue}", r < 0 ? bold : Font, Brushes.Black, RectangleF.Inflate(cell, -2, 0), format);
                    cell.X += cell.Width;
                }
            }
            return true;
        }

        public void TermPrint() => NumPages = 0;

        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            // Programmatic mode stops the grid from sorting itself on a header click, which leaves
            // the order to UserSortingOnColumn handlers. It also lets SwitchMode select by column
            // header, which the grid refuses while any column sorts automatically.
            e.Column.SortMode = DataGridViewColumnSortMode.Programmatic;
            base.OnColumnAdded(e);
        }

        /// <summary>
        /// Enter outside edit mode raises ActionRequested; the key is consumed only when a handler
        /// sets Handled, and otherwise the grid's own Enter handling runs.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keys) => keys == Keys.Enter && !IsCurrentCellInEditMode && Raise(ActionRequested) || base.ProcessCmdKey(ref msg, keys);

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Mono raises no row header double-click.
            if (e.Button == MouseButtons.Left && HitTest(e.X, e.Y).Type == DataGridViewHitTestType.RowHeader)
                Raise(ActionRequested);
        }

        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnColumnHeaderMouseClick(e);
            // The request flips the clicked column's glyph, from Ascending to Descending and from
            // anything else to Ascending. Only a left click raises the event, so other buttons
            // leave the glyphs alone; a handled request shows the order on the clicked column and
            // none on every other column.
            var args = new UserSortingOnColumnEventArgs(e.ColumnIndex, Columns[e.ColumnIndex].HeaderCell.SortGlyphDirection == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending);
            if (e.Button == MouseButtons.Left)
                UserSortingOnColumn?.Invoke(this, args);
            for (int i = 0; args.Handled && i < ColumnCount; i++)
                Columns[i].HeaderCell.SortGlyphDirection = i == e.ColumnIndex ? args.SortOrder : SortOrder.None;
        }

        protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
        {
            base.OnCellBeginEdit(e);
            if (!e.Cancel)
                TakeSnapshot(e.RowIndex);
        }

        protected override bool SetCurrentCellAddressCore(int col, int row, bool anchor, bool validate, bool mouse)
        {
            int target = m_targetRow;
            m_targetRow = row;
            bool moved = base.SetCurrentCellAddressCore(col, row, anchor, validate, mouse);
            m_targetRow = target;
            return moved;
        }

        protected override void OnRowLeave(DataGridViewCellEventArgs e)
        {
            // The row just left is committed only when the move goes to another row and no cell is
            // still in edit mode. m_targetRow is -1 outside a move, so a leave raised from
            // elsewhere also commits.
            base.OnRowLeave(e);
            // Mono raises no RowValidating.
            if (m_targetRow != e.RowIndex && !IsCurrentCellInEditMode)
                CommitIfChanged(e.RowIndex);
        }

        private static IEnumerable<int> Span(IEnumerable<int> v) => Enumerable.Range(v.Min(), v.Max() - v.Min() + 1);

        private List<DataGridViewColumn> VisibleColumns() => Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();

        private IEnumerable<DataGridViewColumn> AllSelectedColumns() => SelectedColumns.Cast<DataGridViewColumn>().Union(SelectedCells.Cast<DataGridViewCell>().Select(c => c.OwningColumn));

        private void SwitchMode(DataGridViewSelectionMode mode)
        {
            if (SelectionMode != mode)
            {
                // Mono keeps the old mode's selection across the switch.
                ClearSelection();
                SelectionMode = mode;
            }
        }

        private bool EndEditing() => !IsCurrentCellInEditMode || EndEdit();

        private void Freeze(bool on)
        {
            var selected = AllSelectedColumns().Select(c => c.DisplayIndex).ToList();
            // Freezing covers every column at or left of the rightmost selected display index, and
            // unfreezing covers every column at or right of the leftmost. Selections at 2 and 4
            // freeze columns 0 to 4, or unfreeze 2 onwards; with no selection nothing changes.
            Columns.Cast<DataGridViewColumn>().Where(c => selected.Any(d => on ? c.DisplayIndex <= d : c.DisplayIndex >= d)).ToList().ForEach(c => c.Frozen = on);
        }

        private Action SaveSelection()
        {
            var bands = SelectedRows.Cast<DataGridViewBand>().Concat(SelectedColumns.Cast<DataGridViewBand>()).ToList();
            var cells = SelectedCells.Cast<DataGridViewCell>().Where(c => !c.OwningRow.Selected && !c.OwningColumn.Selected).ToList();
            return () =>
            {
                bands.ForEach(b => b.Selected = true);
                cells.ForEach(c => c.Selected = true);
            };
        }

        private void CommitChanges(IEnumerable<(DataGridViewCell c, object v)> changes)
        {
            var start = CurrentCellAddress;
            var restore = SaveSelection();
            // Drops changes to read-only cells, to the new row, and those whose text is unchanged
            // (null and empty text count as equal), then groups the rest by row in first-seen
            // order.
            var rows = changes.Where(p => !p.c.ReadOnly && !p.c.OwningRow.IsNewRow && $"{p.c.Value}" != $"{p.v}")
                .GroupBy(p => p.c.RowIndex).ToList();
            if (rows.Count == 0)
                return;
            foreach (var row in rows)
            {
                // Moving onto each row commits the row that was left. The start column is kept, or
                // the first change's column when there is no current cell, and a refused move
                // stops the remaining rows.
                if (!SetCurrentCellAndKeepSelection(start.X >= 0 ? start.X : row.First().c.ColumnIndex, row.Key, true))
                    break;
                // Taking the snapshot before the writes means a rejected commit restores the row's
                // earlier values.
                TakeSnapshot(row.Key);
                foreach (var p in row)
                    p.c.Value = p.v;
                RaiseCommit(row.Key);
            }
            if (start.X >= 0)
                SetCurrentCellAndKeepSelection(start.X, start.Y, false);
            ClearSelection();
            restore();
        }

        private void TakeSnapshot(int row)
        {
            if (!IsSnapRow(row))
                (m_snapRow, m_snapNew, m_snap) = (Rows[row], Rows[row].IsNewRow, Rows[row].Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray());
        }

        private bool IsSnapRow(int row) => row >= 0 && row < RowCount && Rows[row] == m_snapRow;

        private void CommitIfChanged(int row)
        {
            if (IsSnapRow(row) && m_snapRow.Cells.Cast<DataGridViewCell>().Zip(m_snap, (c, v) => !Equals(c.Value, v)).Contains(true))
                RaiseCommit(row);
        }

        private void RaiseCommit(int row)
        {
            CommitRowIndex = row;
            // CommitRowIndex is set only while handlers run. A handled commit leaves snapRow null,
            // so nothing is undone. Otherwise the snapshot values are restored; but if the row was
            // snapshotted as the new row and is now a regular row, it is removed instead, later,
            // through BeginInvoke.
            var snapRow = Raise(CommitRequested) ? null : m_snapRow;
            CommitRowIndex = -1;
            m_snapRow = null;
            if (m_snapNew && snapRow?.IsNewRow == false)
                BeginInvoke(new Action(() => snapRow.DataGridView?.Rows.Remove(snapRow)));
            else
                snapRow?.SetValues(m_snap);
        }

        private bool Raise(HandledEventHandler handler)
        {
            var e = new HandledEventArgs();
            handler?.Invoke(this, e);
            return e.Handled;
        }
    }
}
