using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ConDataGrid
{
    /// <summary>The product's grid view.</summary>
    public class ConDataGridView : DataGridView
    {
        private static string s_clipboardText;

        private DataGridViewRow m_snapshotRow;
        private object[] m_snapshot;
        private bool m_snapshotNew;
        private int m_commitRow = -1;
        private int m_targetRow = -1;

        private List<DataGridViewColumn> m_printColumns;
        private List<int> m_printRows;
        private float[] m_printWidths;
        private int m_printRowHeight;
        private int m_printRowsPerPage;

        public event HandledEventHandler ActionRequested;
        public event HandledEventHandler CommitRequested;
        public event EventHandler<UserSortingOnColumnEventArgs> UserSortingOnColumn;

        public ConDataGridView()
        {
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            MultiSelect = true;
            SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
        }

        public int FirstVisibleColumn
        {
            get
            {
                List<DataGridViewColumn> columns = VisibleColumns();
                return columns.Count > 0 ? columns[0].Index : -1;
            }
        }

        public int FirstDisplaySelectedColumnIndex
        {
            get
            {
                HashSet<int> selected = SelectedColumnIndexes();
                foreach (DataGridViewColumn column in VisibleColumns())
                {
                    if (selected.Contains(column.Index))
                        return column.Index;
                }
                return -1;
            }
        }

        public int CommitRowIndex
        {
            get { return m_commitRow; }
        }

        public bool IsPrintInit { get; private set; }

        public int NumPages { get; private set; }

        public bool SetCurrentCellAndKeepSelection(int col, int row, bool keep)
        {
            if (col < 0 || col >= ColumnCount || row < 0 || row >= RowCount || !Columns[col].Visible || !Rows[row].Visible)
                return false;
            Action restore = keep ? SaveSelection() : null;
            bool moved;
            try
            {
                CurrentCell = this[col, row];
                moved = CurrentCellAddress.X == col && CurrentCellAddress.Y == row;
            }
            catch (InvalidOperationException)
            {
                moved = false;
            }
            if (restore != null)
                restore();
            return moved;
        }

        public void SelectRange(int start, int end, bool select)
        {
            if (SelectionMode != DataGridViewSelectionMode.RowHeaderSelect && SelectionMode != DataGridViewSelectionMode.FullRowSelect)
            {
                // Mono keeps the old mode's selection across the switch.
                ClearSelection();
                SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
            }
            int last = Math.Min(Math.Max(start, end), RowCount - 1);
            for (int i = Math.Max(Math.Min(start, end), 0); i <= last; i++)
                Rows[i].Selected = select;
        }

        public void SelectColumns(IEnumerable<int> columns)
        {
            if (SelectionMode != DataGridViewSelectionMode.ColumnHeaderSelect && SelectionMode != DataGridViewSelectionMode.FullColumnSelect)
            {
                foreach (DataGridViewColumn column in Columns)
                {
                    if (column.SortMode == DataGridViewColumnSortMode.Automatic)
                        column.SortMode = DataGridViewColumnSortMode.Programmatic;
                }
                ClearSelection();
                SelectionMode = DataGridViewSelectionMode.ColumnHeaderSelect;
            }
            foreach (int i in columns)
            {
                if (i >= 0 && i < ColumnCount)
                    Columns[i].Selected = true;
            }
        }

        public void ValidateCurrentRow()
        {
            if (CurrentCell == null || (IsCurrentCellInEditMode && !EndEdit()))
                return;
            int row = CurrentCellAddress.Y;
            if (IsRowChanged(row))
                RaiseCommit(row);
        }

        public void OnFreezeColumns()
        {
            // The columns left of a frozen one are frozen too (Mono does not do it by itself).
            HashSet<int> selected = SelectedColumnIndexes();
            if (selected.Count == 0)
                return;
            int last = selected.Max(i => Columns[i].DisplayIndex);
            foreach (DataGridViewColumn column in Columns)
            {
                if (column.DisplayIndex <= last)
                    column.Frozen = true;
            }
        }

        public void OnUnFreezeColumns()
        {
            HashSet<int> selected = SelectedColumnIndexes();
            if (selected.Count == 0)
                return;
            int first = selected.Min(i => Columns[i].DisplayIndex);
            foreach (DataGridViewColumn column in Columns)
            {
                if (column.DisplayIndex >= first)
                    column.Frozen = false;
            }
        }

        public void OnEditCopy()
        {
            List<DataGridViewColumn> columns = VisibleColumns();
            List<DataGridViewCell> cells = SelectedCells.Cast<DataGridViewCell>().Where(c => c.OwningColumn.Visible && c.OwningRow.Visible).ToList();
            if (cells.Count == 0)
                return;
            HashSet<Point> selected = new HashSet<Point>(cells.Select(c => new Point(c.ColumnIndex, c.RowIndex)));
            int left = cells.Min(c => columns.IndexOf(c.OwningColumn));
            int right = cells.Max(c => columns.IndexOf(c.OwningColumn));
            int top = cells.Min(c => c.RowIndex);
            int bottom = cells.Max(c => c.RowIndex);
            List<string> lines = new List<string>();
            for (int row = top; row <= bottom; row++)
            {
                if ((Rows.GetRowState(row) & DataGridViewElementStates.Visible) == 0)
                    continue;
                string[] fields = new string[right - left + 1];
                for (int i = left; i <= right; i++)
                {
                    int col = columns[i].Index;
                    fields[i - left] = selected.Contains(new Point(col, row)) ? Convert.ToString(this[col, row].Value) : string.Empty;
                }
                lines.Add(string.Join("\t", fields));
            }
            SetClipboardText(string.Join("\r\n", lines));
        }

        public void OnEditCut()
        {
            OnEditCopy();
            OnEditClear();
        }

        public void OnEditPaste()
        {
            if (ReadOnly || CurrentCell == null || (IsCurrentCellInEditMode && !EndEdit()))
                return;
            string text = GetClipboardText();
            if (string.IsNullOrEmpty(text))
                return;
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            int lineCount = lines.Length > 1 && lines[lines.Length - 1].Length == 0 ? lines.Length - 1 : lines.Length;
            List<DataGridViewColumn> columns = VisibleColumns();
            int first = columns.IndexOf(CurrentCell.OwningColumn);
            SortedDictionary<int, Dictionary<int, object>> changes = new SortedDictionary<int, Dictionary<int, object>>();
            int row = CurrentCellAddress.Y;
            for (int line = 0; line < lineCount && row < RowCount; row++)
            {
                if (!Rows[row].Visible)
                    continue;
                string[] fields = lines[line++].Split('\t');
                for (int i = 0; i < fields.Length && first + i < columns.Count; i++)
                    AddChange(changes, this[columns[first + i].Index, row], fields[i]);
            }
            CommitChanges(changes);
        }

        public void OnEditClear()
        {
            if (ReadOnly || (IsCurrentCellInEditMode && !EndEdit()))
                return;
            SortedDictionary<int, Dictionary<int, object>> changes = new SortedDictionary<int, Dictionary<int, object>>();
            foreach (DataGridViewCell cell in SelectedCells)
            {
                if (cell.OwningColumn.Visible && cell.OwningRow.Visible)
                    AddChange(changes, cell, null);
            }
            CommitChanges(changes);
        }

        public void OnEditEdit()
        {
            if (CurrentCell != null)
                BeginEdit(true);
        }

        public void InitPrint(Graphics g, Rectangle rect)
        {
            m_printColumns = VisibleColumns();
            m_printRows = new List<int>();
            for (int i = 0; i < RowCount; i++)
            {
                if ((Rows.GetRowState(i) & DataGridViewElementStates.Visible) != 0 && i != NewRowIndex)
                    m_printRows.Add(i);
            }
            float scale = g.DpiX / 96f;
            float total = m_printColumns.Sum(c => c.Width) * scale;
            if (total > rect.Width)
                scale *= rect.Width / total;
            m_printWidths = m_printColumns.Select(c => c.Width * scale).ToArray();
            m_printRowHeight = (int)Math.Ceiling(g.MeasureString("Ag", Font).Height) + 4;
            m_printRowsPerPage = Math.Max(1, rect.Height / m_printRowHeight - 1);
            NumPages = Math.Max(1, (m_printRows.Count + m_printRowsPerPage - 1) / m_printRowsPerPage);
            IsPrintInit = true;
        }

        public bool DrawPage(Graphics g, Rectangle rect, int page, bool preview)
        {
            if (!IsPrintInit || page < 1 || page > NumPages)
                return false;
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            using (Font headerFont = new Font(Font, FontStyle.Bold))
            {
                format.LineAlignment = StringAlignment.Center;
                format.Trimming = StringTrimming.EllipsisCharacter;
                float x = rect.Left;
                for (int i = 0; i < m_printColumns.Count; i++)
                {
                    RectangleF cell = new RectangleF(x, rect.Top, m_printWidths[i], m_printRowHeight);
                    g.FillRectangle(Brushes.LightGray, cell);
                    g.DrawRectangle(Pens.Black, cell.X, cell.Y, cell.Width, cell.Height);
                    format.Alignment = StringAlignment.Near;
                    g.DrawString(m_printColumns[i].HeaderText, headerFont, Brushes.Black, RectangleF.Inflate(cell, -2, 0), format);
                    x += m_printWidths[i];
                }
                int first = (page - 1) * m_printRowsPerPage;
                int last = Math.Min(first + m_printRowsPerPage, m_printRows.Count);
                for (int r = first; r < last; r++)
                {
                    int row = m_printRows[r];
                    float y = rect.Top + (r - first + 1) * m_printRowHeight;
                    x = rect.Left;
                    for (int i = 0; i < m_printColumns.Count; i++)
                    {
                        RectangleF cell = new RectangleF(x, y, m_printWidths[i], m_printRowHeight);
                        g.DrawRectangle(Pens.Black, cell.X, cell.Y, cell.Width, cell.Height);
                        int col = m_printColumns[i].Index;
                        if (row < RowCount && col < ColumnCount && m_printColumns[i].DataGridView == this)
                        {
                            format.Alignment = TextAlignment(m_printColumns[i].InheritedStyle.Alignment);
                            g.DrawString(Convert.ToString(this[col, row].FormattedValue), Font, Brushes.Black, RectangleF.Inflate(cell, -2, 0), format);
                        }
                        x += m_printWidths[i];
                    }
                }
            }
            return true;
        }

        public void TermPrint()
        {
            IsPrintInit = false;
            NumPages = 0;
            m_printColumns = null;
            m_printRows = null;
            m_printWidths = null;
        }

        protected override void OnColumnAdded(DataGridViewColumnEventArgs e)
        {
            e.Column.SortMode = DataGridViewColumnSortMode.Programmatic;
            base.OnColumnAdded(e);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Enter && !IsCurrentCellInEditMode && RaiseAction())
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            // Hit-tested here: Mono raises no cell or row header double-click for row headers.
            HitTestInfo hit = HitTest(e.X, e.Y);
            if (e.Button == MouseButtons.Left && hit.Type == DataGridViewHitTestType.RowHeader && hit.RowIndex >= 0)
                RaiseAction();
        }

        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnColumnHeaderMouseClick(e);
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 0 || e.ColumnIndex >= ColumnCount)
                return;
            DataGridViewColumn sorted = Columns[e.ColumnIndex];
            SortOrder order = sorted.HeaderCell.SortGlyphDirection == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            UserSortingOnColumnEventArgs args = new UserSortingOnColumnEventArgs(e.ColumnIndex, order);
            UserSortingOnColumn?.Invoke(this, args);
            if (!args.Handled)
                return;
            foreach (DataGridViewColumn column in Columns)
            {
                if (column != sorted)
                    column.HeaderCell.SortGlyphDirection = SortOrder.None;
                else if (column.SortMode != DataGridViewColumnSortMode.NotSortable)
                    column.HeaderCell.SortGlyphDirection = order;
            }
        }

        protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
        {
            base.OnCellBeginEdit(e);
            if (!e.Cancel)
                TakeSnapshot(e.RowIndex);
        }

        protected override void OnRowValidating(DataGridViewCellCancelEventArgs e)
        {
            base.OnRowValidating(e);
            if (!e.Cancel && IsRowChanged(e.RowIndex))
                RaiseCommit(e.RowIndex);
        }

        protected override bool SetCurrentCellAddressCore(int columnIndex, int rowIndex, bool setAnchorCellAddress, bool validateCurrentCell, bool throughMouseClick)
        {
            int targetRow = m_targetRow;
            m_targetRow = rowIndex;
            try
            {
                return base.SetCurrentCellAddressCore(columnIndex, rowIndex, setAnchorCellAddress, validateCurrentCell, throughMouseClick);
            }
            finally
            {
                m_targetRow = targetRow;
            }
        }

        protected override void OnRowLeave(DataGridViewCellEventArgs e)
        {
            base.OnRowLeave(e);
            // Mono never raises RowValidating (and raises RowLeave for moves within the row), so a
            // row left with its edit already ended is committed here.
            if (m_targetRow != e.RowIndex && !IsCurrentCellInEditMode && IsRowChanged(e.RowIndex))
                RaiseCommit(e.RowIndex);
        }

        protected override void OnRowEnter(DataGridViewCellEventArgs e)
        {
            base.OnRowEnter(e);
            if (m_snapshotRow != null && (e.RowIndex < 0 || e.RowIndex >= RowCount || Rows[e.RowIndex] != m_snapshotRow))
            {
                m_snapshotRow = null;
                m_snapshot = null;
            }
        }

        private List<DataGridViewColumn> VisibleColumns()
        {
            return Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
        }

        private HashSet<int> SelectedColumnIndexes()
        {
            HashSet<int> selected = new HashSet<int>(Columns.Cast<DataGridViewColumn>().Where(c => c.Selected).Select(c => c.Index));
            foreach (DataGridViewCell cell in SelectedCells)
                selected.Add(cell.ColumnIndex);
            return selected;
        }

        private Action SaveSelection()
        {
            List<DataGridViewRow> rows = SelectedRows.Cast<DataGridViewRow>().ToList();
            List<DataGridViewColumn> columns = SelectedColumns.Cast<DataGridViewColumn>().ToList();
            List<DataGridViewCell> cells = SelectedCells.Cast<DataGridViewCell>().Where(c => !c.OwningRow.Selected && !c.OwningColumn.Selected).ToList();
            return () =>
            {
                foreach (DataGridViewRow row in rows)
                {
                    if (row.DataGridView == this)
                        row.Selected = true;
                }
                foreach (DataGridViewColumn column in columns)
                {
                    if (column.DataGridView == this)
                        column.Selected = true;
                }
                foreach (DataGridViewCell cell in cells)
                {
                    if (cell.DataGridView == this)
                        cell.Selected = true;
                }
            };
        }

        private static void AddChange(SortedDictionary<int, Dictionary<int, object>> changes, DataGridViewCell cell, object value)
        {
            if (cell.ReadOnly || cell.OwningRow.IsNewRow || Convert.ToString(cell.Value) == Convert.ToString(value))
                return;
            Dictionary<int, object> row;
            if (!changes.TryGetValue(cell.RowIndex, out row))
                changes.Add(cell.RowIndex, row = new Dictionary<int, object>());
            row[cell.ColumnIndex] = value;
        }

        private void CommitChanges(SortedDictionary<int, Dictionary<int, object>> changes)
        {
            if (changes.Count == 0)
                return;
            Point start = CurrentCellAddress;
            Action restore = SaveSelection();
            foreach (KeyValuePair<int, Dictionary<int, object>> row in changes)
            {
                if (!SetCurrentCellAndKeepSelection(start.X >= 0 ? start.X : row.Value.Keys.First(), row.Key, true))
                    break;
                TakeSnapshot(row.Key);
                foreach (KeyValuePair<int, object> cell in row.Value)
                    this[cell.Key, row.Key].Value = cell.Value;
                RaiseCommit(row.Key);
            }
            if (start.X >= 0)
                SetCurrentCellAndKeepSelection(start.X, start.Y, false);
            ClearSelection();
            restore();
        }

        private void TakeSnapshot(int row)
        {
            DataGridViewRow snapshotRow = Rows[row];
            if (snapshotRow == m_snapshotRow)
                return;
            m_snapshotRow = snapshotRow;
            m_snapshotNew = snapshotRow.IsNewRow;
            m_snapshot = snapshotRow.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray();
        }

        private bool IsRowChanged(int row)
        {
            if (m_snapshotRow == null || row < 0 || row >= RowCount || Rows[row] != m_snapshotRow)
                return false;
            if (row == CurrentCellAddress.Y && IsCurrentCellDirty)
                return true;
            for (int i = 0; i < m_snapshot.Length && i < m_snapshotRow.Cells.Count; i++)
            {
                if (!Equals(m_snapshotRow.Cells[i].Value, m_snapshot[i]))
                    return true;
            }
            return false;
        }

        private void RaiseCommit(int row)
        {
            HandledEventArgs e = new HandledEventArgs(false);
            m_commitRow = row;
            try
            {
                CommitRequested?.Invoke(this, e);
            }
            finally
            {
                m_commitRow = -1;
            }
            DataGridViewRow snapshotRow = m_snapshotRow;
            object[] snapshot = m_snapshot;
            bool wasNew = m_snapshotNew;
            m_snapshotRow = null;
            m_snapshot = null;
            if (e.Handled || snapshotRow == null || snapshotRow.DataGridView != this)
                return;
            if (wasNew && !snapshotRow.IsNewRow)
            {
                if (IsHandleCreated)
                    BeginInvoke(new Action(() => RemoveRow(snapshotRow)));
                else
                    RemoveRow(snapshotRow);
            }
            else
            {
                for (int i = 0; i < snapshot.Length && i < snapshotRow.Cells.Count; i++)
                    snapshotRow.Cells[i].Value = snapshot[i];
            }
        }

        private void RemoveRow(DataGridViewRow row)
        {
            if (row.DataGridView == this && !row.IsNewRow)
                Rows.Remove(row);
        }

        private bool RaiseAction()
        {
            HandledEventArgs e = new HandledEventArgs(false);
            ActionRequested?.Invoke(this, e);
            return e.Handled;
        }

        private static StringAlignment TextAlignment(DataGridViewContentAlignment alignment)
        {
            switch (alignment)
            {
                case DataGridViewContentAlignment.TopCenter:
                case DataGridViewContentAlignment.MiddleCenter:
                case DataGridViewContentAlignment.BottomCenter:
                    return StringAlignment.Center;
                case DataGridViewContentAlignment.TopRight:
                case DataGridViewContentAlignment.MiddleRight:
                case DataGridViewContentAlignment.BottomRight:
                    return StringAlignment.Far;
                default:
                    return StringAlignment.Near;
            }
        }

        private static void SetClipboardText(string text)
        {
            try
            {
                if (text.Length == 0)
                    Clipboard.Clear();
                else
                    Clipboard.SetText(text);
                s_clipboardText = null;
            }
            catch (Exception)
            {
                s_clipboardText = text;
            }
        }

        private static string GetClipboardText()
        {
            if (s_clipboardText != null)
                return s_clipboardText;
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
