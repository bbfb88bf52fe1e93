/*
 * Exercises the rows view of an opened data view against the four-record PARTS table that TestHost
 * writes. Each test starts with Open and then drives the view in one of three ways: direct calls
 * to its exported functions, Cmd (which sends a command ID and pumps what follows), or the grid
 * itself. It then checks the grid, the view's fields and the CSV file written back to disk.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static TestHost;
using Select = CConDataView.eSelectType;

public unsafe class RowsViewTests
{
    /// <summary>
    /// Runs CConDataView_SelectRecords on the manager's current view and returns its result, the
    /// count it wrote to n and the current row afterwards. n starts at -1, so a call that never
    /// writes it cannot pass for the 0 the failing steps expect.
    /// </summary>
    private static (bool ok, int n, int row) Sel(Select type, string text = "", int exact = 0, int all = 0)
    {
        int n = -1;
        bool ok = Module1.CConDataView_SelectRecords(Module1.CConDataViewManager_m_pView, type, S(text), &n, exact, all);
        return (ok, n, Module1.GetCurrentRow(RowsView));
    }

    [Fact]
    public void SelectRecordsStepsRangesAndFinds() => Run(() =>
    {
        Open();
        // Rows 0 to 3 hold P1 to P4 and row 4 is the grid's new row. So Last lands on 3 and Next
        // reaches 4, while a further Next fails and leaves the row alone; First and Previous
        // mirror this at row 0.
        Assert.Equal((true, 1, 3), Sel(Select.eSelectLast));
        Assert.Equal((true, 1, 4), Sel(Select.eSelectNext));
        Assert.Equal((false, 0, 4), Sel(Select.eSelectNext));
        Assert.Equal((true, 1, 3), Sel(Select.eSelectPrevious));
        Assert.Equal((true, 1, 0), Sel(Select.eSelectFirst));
        Assert.Equal((false, 0, 0), Sel(Select.eSelectPrevious));
        Assert.Equal((true, 4, 0), Sel(Select.eSelectAll));
        // Range text counts records from 1: 2-3 and 4 select indices 1, 2 and 3, the 9 past the
        // end adds nothing, so n is 3 and the current row is 1.
        Assert.Equal((true, 3, 1), Sel(Select.eSelectRange, "2-3,4,9"));
        Assert.Equal(new[] { 1, 2, 3 }, Grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderBy(i => i));
        Assert.False(Sel(Select.eSelectRange, "2-x").ok);
        // With both flags set, 5 matches the Qty of P2 and P4, giving two rows. With all cleared,
        // the search moves from row 1 to the next match at row 3. ASH finds Washer only when exact
        // is 0, so that case matches part of a cell regardless of case.
        Assert.Equal((true, 2, 1), Sel(Select.eSelectFind, "5", 1, 1));
        Assert.Equal((true, 1, 3), Sel(Select.eSelectFind, "5", 1, 0));
        Assert.Equal((true, 1, 2), Sel(Select.eSelectFind, "ASH", 0, 0));
        Assert.Equal((false, 0, 2), Sel(Select.eSelectFind, "ASH", 1, 0));
    });

    [Fact]
    public void RowCommandsStepUnlessARowWasClicked() => Run(() =>
    {
        Open();
        Module1.OnSelectNextRow(RowsView);
        Module1.OnSelectNextRow(RowsView);
        Module1.OnSelectPrevRow(RowsView, true);
        Assert.Equal(1, Module1.GetCurrentRow(RowsView));
        Module1.SetCurrentCell(RowsView, 3, 0);
        // With m_nClickedRow set, ID_PREV_ROW keeps the current row on the clicked row instead of
        // stepping back from it.
        RowsView->m_nClickedRow = 3;
        Cmd(Module1.ID_PREV_ROW);
        Assert.Equal(3, Module1.GetCurrentRow(RowsView));
        Assert.True(Module1.FindColumn(RowsView, S("qty")));
        Assert.Equal(2, Module1.GetCurrentCol(RowsView));
    });

    [Fact]
    public void SelectAllAndSelectColumnSelectWholeRowsAndColumns() => Run(() =>
    {
        Open();
        // The command leaves one selected row, while the exported CConDataView_SelectAll selects
        // all four records.
        Cmd(Module1.ID_EDIT_SELECT_ALL);
        Assert.Equal(1, Grid.SelectedRows.Count);
        Assert.True(Module1.CConDataView_SelectAll(Module1.CConDataViewManager_m_pView));
        Assert.Equal(4, Grid.SelectedRows.Count);
        Assert.True(Module1.CConDataView_ClearSelection(Module1.CConDataViewManager_m_pView));
        Module1.SetCurrentCell(RowsView, 1, 2);
        Cmd(Module1.ID_SELECT_COLUMN);
        Assert.Equal(new[] { 2 }, Grid.SelectedColumns.Cast<DataGridViewColumn>().Select(c => c.Index));
        Cmd(Module1.ID_COLUMNS_HIDE);
        Assert.False(Grid.Columns[2].Visible);
        Cmd(Module1.ID_COLUMNS_SHOW_HIDDEN);
        Assert.True(Grid.Columns[2].Visible);
    });

    [Fact]
    public void PasteCommitsTheEditedRowToTheTable() => Run(() =>
    {
        Open();
        // Record 1 is copied over record 3. The file must then show P3's line replaced, the
        // document must be marked modified, and m_nEditRow must be back at -1.
        Sel(Select.eSelectRange, "1");
        Cmd(Module1.ID_EDIT_COPY);
        Sel(Select.eSelectRange, "3");
        Cmd(Module1.ID_EDIT_PASTE);
        Assert.Equal("P1,Bolt,12,", Row(2));
        Assert.Contains("P1,Bolt,12,\nP2,Nut,5,\nP1,Bolt,12,\n", TableFile);
        Assert.Equal(1, Module1.CDocument_IsModified((Microsoft.VisualC.MFC.CDocument*)RowsView->m_pDocument));
        Assert.Equal(-1, RowsView->m_nEditRow);
    });

    [Fact]
    public void NewRowsAreAddedAndCommitted() => Run(() =>
    {
        Open();
        // The added row becomes record 5 at index 4, pushing the grid's new row to index 5.
        Cmd(Module1.ID_ADD_ROW);
        Assert.Equal(5, Module1.GetRecordCount(RowsView));
        Assert.Equal(4, Module1.GetCurrentRow(RowsView));
        Cmd(Module1.ID_GOTO_NEW_ROW);
        Assert.Equal(5, Module1.GetCurrentRow(RowsView));
        Assert.True(Grid.IsCurrentCellInEditMode);
        Grid.EditingControl.Text = "P9";
        Assert.True(Module1.EndEditing(RowsView));
        Assert.EndsWith(",,,\nP9,,,\n", TableFile);
        // Ending an edit on the new row with nothing typed leaves the count at 6.
        Cmd(Module1.ID_GOTO_NEW_ROW);
        Assert.True(Module1.EndEditing(RowsView));
        Assert.Equal(6, Module1.GetRecordCount(RowsView));
    });

    [Fact]
    public void CancelGivesTheEditedRowItsValuesBack() => Run(() =>
    {
        Open();
        Module1.SetCurrentCell(RowsView, 1, 1);
        Grid.Rows[1].Cells[1].Value = "Changed";
        Cmd(Module1.ID_CANCEL_EDIT);
        Assert.Equal("P2,Nut,5,", Row(1));
    });

    [Fact]
    public void AReadOnlyTableRefusesEditsAndNewRows() => Run(() =>
    {
        // Open sets the file's read-only attribute; adding a row or clearing record 1 must change
        // neither the grid nor the file.
        Open(readOnly: true);
        Assert.False(Module1.CConRowsView_IsEditable(RowsView));
        Assert.False(Grid.AllowUserToAddRows);
        Cmd(Module1.ID_ADD_ROW);
        Assert.Equal(4, Module1.GetRecordCount(RowsView));
        Sel(Select.eSelectRange, "1");
        Cmd(Module1.ID_EDIT_CLEAR);
        Assert.Equal("P1,Bolt,12,", Row(0));
        Assert.Equal(Parts, TableFile);
    });

    [Fact]
    public void ColumnsFreezeAlignAndFollowSetColumns() => Run(() =>
    {
        Open();
        Module1.SetCurrentCell(RowsView, 0, 1);
        // Freezing at column 1 freezes it and every column to its left.
        Cmd(Module1.ID_COLUMNS_FREEZE);
        Assert.True(Grid.Columns[0].Frozen && Grid.Columns[1].Frozen && !Grid.Columns[2].Frozen);
        Cmd(Module1.ID_COLUMNS_UNFREEZE);
        Assert.False(Grid.Columns[1].Frozen);
        Module1.SetCurrentCell(RowsView, 0, 2);
        Cmd(Module1.ID_ALIGN_DEFAULT);
        Assert.Equal(DataGridViewContentAlignment.MiddleRight, Grid.Columns[2].DefaultCellStyle.Alignment);
        Cmd(Module1.ID_ALIGN_CENTER);
        Assert.Equal(DataGridViewContentAlignment.MiddleCenter, Grid.Columns[2].DefaultCellStyle.Alignment);
        var bar = Module1.CConDataViewManager_m_pView;
        // A name missing from the table makes either call fail, and the failure leaves column
        // visibility unchanged.
        Assert.False(Module1.CConDataView_SetColumns(bar, S("Qty,Bogus")));
        Assert.False(Module1.CConDataView_SetColumnsWithCollation(bar, S("Qty,PartNo"), S("Bogus")));
        Assert.True(Grid.Columns[1].Visible);
        // Name is hidden and Qty moves first. Sorting by Qty ascending, then PartNo descending,
        // puts P4 and P2 (Qty 5) before P1 (12) and P3 (40).
        Assert.True(Module1.CConDataView_SetColumnsWithCollation(bar, S("Qty,PartNo"), S("Qty,PartNo DESC")));
        Assert.Equal(new[] { false, true }, new[] { Grid.Columns[1].Visible, Grid.Columns[0].Visible });
        Assert.Equal(0, Grid.Columns[2].DisplayIndex);
        Assert.Equal(new[] { "P4", "P2", "P1", "P3" }, Enumerable.Range(0, 4).Select(i => Grid.Rows[i].Cells[0].Value));
    });

    [Fact]
    public void CollapseHidesColumnsAndTheRepeatCommandFollowsIt() => Run(() =>
    {
        Open();
        // Note is empty in every record, so it is the collapsed column, and the frame's control ID
        // records the command for later repeats.
        Cmd(Module1.ID_COLLAPSE_EMPTY);
        Assert.False(Grid.Columns[3].Visible);
        Assert.Equal(Module1.ID_COLLAPSE_EMPTY, Module1.GetDlgCtrlID(Frame));
        Module1.SetCurrentCell(RowsView, 0, 1);
        Cmd(Module1.ID_COLLAPSE_ALL_REVERSE);
        Assert.Equal(new[] { true, false, true, true }, Grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Visible));
        // With m_bInCommand set, the repeat makes column 1 visible again.
        RowsView->m_bInCommand = true;
        Cmd(Module1.ID_REPEAT_COLLAPSE);
        Assert.True(Grid.Columns[1].Visible);
        RowsView->m_bInCommand = false;
        Cmd(Module1.ID_SHOW_EMPTY_COLUMNS);
        Assert.Equal(new[] { false, false, false, true }, Grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Visible));
        Cmd(Module1.ID_SHOW_ACTIVE_COLUMNS);
        Cmd(Module1.ID_SET_LAYOUT);
        var doc = (CConRowsDoc*)RowsView->m_pDocument;
        Assert.Equal(4, doc->m_layoutColumns.m_nSize);
        Assert.False(((tagCColumnInfo*)doc->m_layoutColumns.m_pData)[3].m_bVisible);
        Assert.Equal("Qty", Module1.Str(((tagCColumnInfo*)doc->m_layoutColumns.m_pData)[2].m_strName));
    });

    [Fact]
    public void AHeaderClickSortsTheRecordsAndRequeryKeepsTheSort() => Run(() =>
    {
        Open();
        var args = new ConDataGrid.UserSortingOnColumnEventArgs(2, SortOrder.Descending);
        // The reorder is checked only after Pump: P3 (40), P1 (12), then P2 and P4 (5).
        Module1.OnUserSortingOnColumn(RowsView, Grid, args);
        Assert.True(args.Handled);
        Pump();
        Assert.Equal(new[] { "P3", "P1", "P2", "P4" }, Enumerable.Range(0, 4).Select(i => Grid.Rows[i].Cells[0].Value));
        // Requerying after P5 is added with Qty 99 keeps the descending sort, so P5 comes first.
        File.WriteAllText(Path.Combine(Module1.s_dataDir, "PARTS.csv"), Parts + "P5,Pin,99,\n");
        Assert.True(Module1.CConDataView_Requery(Module1.CConDataViewManager_m_pView, true));
        Assert.Equal("P5", Grid.Rows[0].Cells[0].Value);
        Assert.Equal(5, Module1.GetRecordCount(RowsView));
    });

    [Fact]
    public void PrintPreviewDrawsPagesAndTheSecondToggleEndsIt() => Run(() =>
    {
        // Sixty extra records make 64, enough for the preview to write a second page image into
        // the data folder.
        Open(Parts + string.Concat(Enumerable.Range(10, 60).Select(i => "P" + i + ",Part,1,\n")));
        Module1.s_previewFolder = Module1.s_dataDir;
        Cmd(Module1.ID_FILE_PRINT_PREVIEW);
        Assert.True(Grid.IsPrintInit);
        Assert.True(File.Exists(Path.Combine(Module1.s_dataDir, "preview-2.png")));
        Assert.NotEqual(0, RowsView->m_hPreviewWnd);
        Cmd(Module1.ID_FILE_PRINT_PREVIEW);
        Assert.False(Grid.IsPrintInit);
        Assert.Equal(0, RowsView->m_hPreviewWnd);
        Assert.Null(Module1.FindWnd(RowsView->m_hPreviewWnd));
    });
}
