/*
 * Keeps a host table as a DataTable rooted by a GC handle inside the native recordset, and drives
 * a ConDataGridView from it. InitializeGridView builds one grid column per table column and
 * LoadGridRows one grid row per record, so grid row and record indexes coincide. CommitEdit
 * compares grid values with the record through the row cache and writes changes with
 * HostWriteTable, while CConRecordset_Sort rebuilds the table's row order. The marks are record
 * indexes, so SortRecords and Requery turn them into first-column keys before reordering and back
 * after. The rest handles navigation, find, column visibility, collapse and layout, the start of
 * printing and the document's recordset.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ConDataGrid;
using Microsoft.VisualC.MFC;

internal unsafe partial class Module1
{
    /////////////////////////////////////////////////////////////////////////////
    // CConRecordset: a table of the host's SQL environment

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRecordset_Open(CConRecordset* @__this, char* szTable)
    {
        // The host reads the table by name; null means no such table, and nothing is allocated.
        DataTable table = HostReadTable(new string(szTable));
        if (table == null)
            return false;
        // The GCHandle roots the DataTable while only the native int refers to it; Close frees it
        // and Requery swaps its target.
        @__this->m_table.m_handle = (int)GCHandle.ToIntPtr(GCHandle.Alloc(table));
        // The host must put a bool under "readonly" in the table's extended properties; the cast
        // unboxes it.
        @__this->m_bReadOnly = (bool)table.ExtendedProperties["readonly"] ? 1 : 0;
        return true;
    }

    internal static DataTable CConRecordset_Table(CConRecordset* @__this)
    {
        // Each access resolves the handle again, so callers see the table Requery put in.
        return (DataTable)GCHandle.FromIntPtr(new IntPtr(@__this->m_table.m_handle)).Target;
    }

    internal static void CConRecordset_Close(CConRecordset* @__this)
    {
        // The handle is freed before the native object, which must not be used afterwards.
        GcRootHandle_Free(&@__this->m_table);
        OperatorDelete(@__this);
    }

    /// <summary>Orders the records by the sort entries: numbers and dates by value, the rest as text.</summary>
    internal static void CConRecordset_Sort(CConRecordset* @__this, CSortInfoArray* pSortInfo)
    {
        DataTable table = CConRecordset_Table(@__this);
        var keys = new List<CSortInfo>();
        // Sort entries naming a column past the table's last are dropped; with none left, the
        // order stays.
        for (int i = 0; i < pSortInfo->m_nSize; i++)
            if (CSortInfoArray_GetAt(pSortInfo, i)->m_nColumn < table.Columns.Count)
                keys.Add(*CSortInfoArray_GetAt(pSortInfo, i));
        if (keys.Count == 0)
            return;
        List<object[]> rows = table.Rows.Cast<DataRow>().Select(r => r.ItemArray).ToList();
        // A plain copy of the rows in their current order, before any key is applied.
        List<object[]> sorted = rows.OrderBy(r => 0).ToList();
        // Keys run from last to first and each OrderBy is stable, so the first key ends up
        // primary. For [A ascending, B descending], rows are sorted by B descending, then by A, so
        // ties in A stay ordered by B.
        foreach (CSortInfo key in keys.AsEnumerable().Reverse())
        {
            // The key is copied into a local so each comparison lambda keeps its own column and
            // order.
            CSortInfo k = key;
            Comparison<object[]> compare = (a, b) => CompareValues(a[k.m_nColumn].ToString(), b[k.m_nColumn].ToString());
            sorted = (k.m_order == CSortInfo.SORTORDER.Descending
                ? sorted.OrderByDescending(r => r, Comparer<object[]>.Create(compare))
                : sorted.OrderBy(r => r, Comparer<object[]>.Create(compare))).ToList();
        }
        // The rows are rebuilt in the new order and accepted. A later RejectChanges, as CommitEdit
        // uses on a failed write, then does not undo the sort.
        table.Rows.Clear();
        foreach (object[] row in sorted)
            table.Rows.Add(row);
        table.AcceptChanges();
    }

    private static int CompareValues(string a, string b)
    {
        double x, y;
        DateTime d, e;
        // Two numbers compare as numbers: "10" sorts after "9", though as text it would come
        // first.
        if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
            return x.CompareTo(y);
        // Dates compare as dates when both parse, tested after numbers. Anything else, including a
        // number against text, compares as case-insensitive ordinal text.
        if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out e))
            return d.CompareTo(e);
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsDoc

    private static int s_vtblRowsDoc;
    private static CRuntimeClass* s_classRowsDoc;

    internal static CObject* CConRowsDoc_CreateObject()
    {
        // The document is allocated through CObject's operator new; the vtable is built on the
        // first creation and shared after.
        var doc = (CConRowsDoc*)CObject_operator_new((uint)sizeof(CConRowsDoc));
        if (s_vtblRowsDoc == 0)
        {
            s_vtblRowsDoc = MakeVtable((VT.GetRuntimeClass, (nint)(delegate*<CRuntimeClass*>)&CConRowsDoc_GetRuntimeClass),
                (VT.DeleteContents, (nint)(delegate*<CConRowsDoc*, void>)&CConRowsDoc_DeleteContents),
                (VT.OnNewDocument, (nint)(delegate*<CConRowsDoc*, int>)&CConRowsDoc_OnNewDocument));
        }
        doc->vfptr = s_vtblRowsDoc;
        return (CObject*)doc;
    }

    internal static CRuntimeClass* CConRowsDoc_GetThisClass()
    {
        return MakeClass(ref s_classRowsDoc, "CConRowsDoc", sizeof(CConRowsDoc), &CDocument_GetThisClass, &CConRowsDoc_CreateObject);
    }

    /// <summary>Stores the recordset at +84 and its table's name as the source name at +92; a replaced recordset goes.</summary>
    internal static void CConRowsDoc_SetRecordset(CConRowsDoc* @__this, CConRecordset* pRecordset)
    {
        var pOld = (CConRecordset*)@__this->m_pRecordset;
        // The old recordset is closed only when it differs, so setting the same one twice keeps it
        // open. Null clears both fields.
        if (pOld != null && pOld != pRecordset)
            CConRecordset_Close(pOld);
        @__this->m_pRecordset = (int)pRecordset;
        SetStr(&@__this->m_strSourceName, pRecordset == null ? null : CConRecordset_Table(pRecordset).TableName);
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsView: construction, runtime class, message map

    private static int s_vtblRowsView;
    private static CRuntimeClass* s_classRowsView;
    private static AFX_MSGMAP* s_mapRowsView;

    internal static CConRowsView* CConRowsView_ctor(CConRowsView* @__this)
    {
        if (s_vtblRowsView == 0)
        {
            s_vtblRowsView = MakeVtable((VT.GetRuntimeClass, (nint)(delegate*<CRuntimeClass*>)&CConRowsView_GetRuntimeClass),
                (VT.GetMessageMap, (nint)(delegate*<CConRowsView*, AFX_MSGMAP*>)&CConRowsView_GetMessageMap),
                (VT.OnInitialUpdate, V(&OnInitialUpdate)),
                (VT.OnUpdate, (nint)(delegate*<CConRowsView*, CView*, int, CObject*, void>)&OnUpdate),
                (VT.OnDraw, (nint)(delegate*<CWinFormsView*, CDC*, void>)&CWinFormsView_OnDraw),
                (VT.OnBeginPrinting, (nint)(delegate*<CConRowsView*, CDC*, CPrintInfo*, void>)&OnBeginPrinting),
                (VT.OnPrint, (nint)(delegate*<CConRowsView*, CDC*, CPrintInfo*, void>)&OnPrint),
                (VT.OnEndPrinting, (nint)(delegate*<CConRowsView*, CDC*, void>)&OnEndPrinting),
                (VT.OnEndPrintPreview, (nint)(delegate*<CConRowsView*, CDC*, CPrintInfo*, void>)&OnEndPrintPreview));
        }
        @__this->vfptr = s_vtblRowsView;
        // -1 means no row is being edited, no row was clicked and the row cache is empty; StepRow
        // and CommitEdit read these.
        @__this->m_nEditRow = -1;
        @__this->m_nClickedRow = -1;
        @__this->m_rowCache.m_nRowIndex = -1;
        // The delegate map's proxy slot starts as an allocated handle with a null target.
        @__this->m_delegateMap.m_proxy = (int)GCHandle.ToIntPtr(GCHandle.Alloc(null));
        return @__this;
    }

    internal static CRuntimeClass* CConRowsView_GetThisClass()
    {
        return MakeClass(ref s_classRowsView, "CConRowsView", 380, &ConRowsViewGetBaseClass, &CConRowsView_CreateObject);
    }

    /// <summary>
    /// Casts a handler taking only the view to nint for OnCommand entries.
    /// </summary>
    private static nint V(delegate*<CConRowsView*, void> pfn) => (nint)pfn;

    internal static AFX_MSGMAP* CConRowsView__messageMap_get()
    {
        // The ID_COLUMNS_* ids are bound as commands to the CConRowsView_OnUpdateColumns...
        // functions. ID_GRID_ACTION shows the linked objects, and WM_SORT_COLUMN is a message with
        // its own (wParam, lParam) signature.
        return MakeMessageMap(ref s_mapRowsView, null,
            OnCommand(ID_COLUMNS_FREEZE, V(&CConRowsView_OnUpdateColumnsFreeze)),
            OnCommand(ID_COLUMNS_UNFREEZE, V(&CConRowsView_OnUpdateColumnsUnFreeze)),
            OnCommand(ID_COLUMNS_HIDE, V(&CConRowsView_OnUpdateColumnsHide)),
            OnCommand(ID_COLUMNS_SHOW_HIDDEN, V(&CConRowsView_OnUpdateColumnsShowHidden)),
            OnCommand(ID_ALIGN_LEFT, V(&CConRowsView_OnColumnsAlignLeft)),
            OnCommand(ID_ALIGN_RIGHT, V(&CConRowsView_OnColumnsAlignRight)),
            OnCommand(ID_ALIGN_CENTER, V(&CConRowsView_OnColumnsAlignCenter)),
            OnCommand(ID_ALIGN_DEFAULT, V(&CConRowsView_OnColumnsAlignDefault)),
            OnCommand(ID_ADD_ROW, V(&CConRowsView_OnAddRow)),
            OnCommand(ID_GOTO_NEW_ROW, V(&CConRowsView_OnGotoNewRow)),
            OnCommand(ID_EDIT_COPY, V(&CConRowsView_OnEditCopy)),
            OnCommand(ID_EDIT_CUT, V(&CConRowsView_OnEditCut)),
            OnCommand(ID_EDIT_PASTE, V(&CConRowsView_OnEditPaste)),
            OnCommand(ID_EDIT_CLEAR, V(&CConRowsView_OnEditClear)),
            OnCommand(ID_EDIT_EDIT, V(&CConRowsView_OnEditEdit)),
            OnCommand(ID_EDIT_SELECT_ALL, V(&CConRowsView_OnEditSelectAll)),
            OnCommand(ID_SELECT_COLUMN, V(&CConRowsView_OnSelectColumn)),
            OnCommand(ID_LINK, V(&CConRowsView_OnLink)),
            OnCommand(ID_LABEL, V(&CConRowsView_OnLabel)),
            OnCommand(ID_LINK_AND_LABEL, V(&CConRowsView_OnLinkAndLabel)),
            OnCommand(ID_COLLAPSE_EMPTY, V(&OnCollapseEmptyColumns)),
            OnCommand(ID_COLLAPSE_ALL, V(&OnCollapseAll)),
            OnCommand(ID_COLLAPSE_ALL_REVERSE, V(&OnCollapseAllReverse)),
            OnCommand(ID_REPEAT_COLLAPSE, V(&OnRepeatCollapseCommand)),
            OnCommand(ID_SHOW_ACTIVE_COLUMNS, V(&OnShowActiveColumns)),
            OnCommand(ID_SHOW_EMPTY_COLUMNS, V(&OnShowEmptyColumns)),
            OnCommand(ID_SET_LAYOUT, V(&OnSetDataGridLayout)),
            OnCommand(ID_FILE_PRINT_PREVIEW, V(&OnFilePrintPreview)),
            OnCommand(ID_ESCAPE, V(&OnEscape)),
            OnCommand(ID_PREV_ROW, V(&CConRowsView_OnPrevRow)),
            OnCommand(ID_NEXT_ROW, V(&CConRowsView_OnNextRow)),
            OnCommand(ID_CANCEL_EDIT, V(&CConRowsView_OnCancelEdit)),
            OnCommand(ID_GRID_ACTION, V(&CConRowsView_OnViewLinkedObjects)),
            OnCommand(ID_SORT, V(&CConRowsView_OnColumnSort)),
            OnMessage(WM_SORT_COLUMN, (nint)(delegate*<CConRowsView*, uint, int, int>)&CConRowsView_OnSortColumn));
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsView: the recordset and the grid

    internal static int GetRecordCount(CConRowsView* e)
    {
        CConRecordset* pRecordset = GetRecordset(e);
        // Counts records only, never the grid's new-row line; 0 without a recordset.
        return pRecordset == null ? 0 : CConRecordset_Table(pRecordset).Rows.Count;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRowsView_CanRead(CConRowsView* @__this)
    {
        return GetRecordset(@__this) != null;
    }

    /// <summary>A table whose file is read-only cannot be edited or added to.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRowsView_IsEditable(CConRowsView* @__this)
    {
        CConRecordset* pRecordset = GetRecordset(@__this);
        // m_bReadOnly comes from the table's "readonly" property, on open and on each requery.
        return pRecordset != null && pRecordset->m_bReadOnly == 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRowsView_CanAddRows(CConRowsView* @__this)
    {
        // Adding rows follows the same read-only test as editing.
        return CConRowsView_IsEditable(@__this);
    }

    /// <summary>Columns from the recordset's fields; the grid's events go to the view through its delegate proxy.</summary>
    internal static void InitializeGridView(CConRowsView* e)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        CConRecordset* pRecordset = GetRecordset(e);
        if (grid == null)
            return;
        // The proxy from the view's delegate map forwards the grid's events to the view.
        CConRowsView.delegate_proxy_type proxy = GetDelegateProxy(&e->m_delegateMap, e);
        grid.ActionRequested += proxy.OnGridActionRequested;
        grid.CommitRequested += proxy.OnGridCommitRequested;
        grid.UserSortingOnColumn += proxy.OnUserSortingOnColumn;
        grid.CellMouseClick += proxy.OnGridCellMouseEvent;
        // Columns are rebuilt from the DataColumns. Each column's name is used as both grid name
        // and header, and FindGridColumn matches on it.
        grid.Columns.Clear();
        if (pRecordset != null)
            foreach (DataColumn column in CConRecordset_Table(pRecordset).Columns)
                grid.Columns.Add(column.ColumnName, column.ColumnName);
    }

    /// <summary>One grid row per record, marked records flagged; the new-row line only when rows may be added.</summary>
    internal static void LoadGridRows(CConRowsView* e)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        CConRecordset* pRecordset = GetRecordset(e);
        // Without grid columns there is nothing to fill, so InitializeGridView must run first.
        if (grid == null || pRecordset == null || grid.ColumnCount == 0)
            return;
        grid.Rows.Clear();
        // The read-only and add-row settings are applied on each load, so a requery that changes
        // the read-only state takes effect here.
        grid.ReadOnly = !CConRowsView_IsEditable(e);
        grid.AllowUserToAddRows = CConRowsView_CanAddRows(e);
        foreach (DataRow row in CConRecordset_Table(pRecordset).Rows)
            grid.Rows.Add(row.ItemArray);
        // Marks hold record indices, used directly as grid row indices; this holds because the
        // rows were just added in record order.
        for (int i = 0; i < e->m_marks.m_nSize; i++)
            grid.Rows[*CIntArray_GetAt(&e->m_marks, i)].HeaderCell.Value = "*";
    }

    /// <summary>Reloads the rows after the document changed, keeping the current cell where it still exists.</summary>
    internal static void RefreshGridView(CConRowsView* e)
    {
        int nRow, nCol;
        // The current cell is saved before the reload clears the rows.
        GetCurrentCell(e, &nRow, &nCol);
        LoadGridRows(e);
        // When the old cell is gone, the last visible non-new row becomes current; for example,
        // row 9 after a requery left 5 records. With no current cell before, none is set.
        if (nRow >= 0 && !SetCurrentCell(e, nRow, nCol))
            MakeRowCurrentCell(e, GetLastVisibleNonNewRow(e));
    }

    /// <summary>Re-reads the table from its source, sorts it again and reloads the grid; fSync first commits the edit.</summary>
    internal static void CConRowsView_Requery(CConRowsView* @__this, [MarshalAs(UnmanagedType.U1)] bool fSync)
    {
        CConRecordset* pRecordset = GetRecordset(@__this);
        // fSync true commits a pending edit and false cancels it; a failed commit stops the
        // requery.
        if (pRecordset == null || !SyncGrid(@__this, fSync))
            return;
        CWaitCursor wait;
        CWaitCursor_CWaitCursor(&wait);
        // The table is read again by the current table's name.
        DataTable table = HostReadTable(CConRecordset_Table(pRecordset).TableName);
        if (table == null)
            return;
        // The marks are record indices in the old table, so they are saved as keys before it is
        // replaced.
        List<string> marked = MarkedKeys(@__this);
        GCHandle handle = GCHandle.FromIntPtr(new IntPtr(pRecordset->m_table.m_handle));
        // Only the handle's target changes; the recordset keeps the same handle.
        handle.Target = table;
        pRecordset->m_bReadOnly = (bool)table.ExtendedProperties["readonly"] ? 1 : 0;
        // The stored sort in m_sortInfo is applied to the fresh rows; then the keys are mapped
        // back to indices in that order.
        CConRecordset_Sort(pRecordset, &@__this->m_sortInfo);
        SetMarkedKeys(@__this, marked);
        RefreshGridView(@__this);
    }

    /// <summary>Ends editing (committing it, or cancelling it without fCommit); true when the grid can go on.</summary>
    internal static bool SyncGrid(CConRowsView* e, bool fCommit)
    {
        // Committing returns EndEditing's answer; cancelling always succeeds and clears the edit
        // row.
        if (fCommit)
            return EndEditing(e);
        ConDataGridView grid = CConRowsView_DataGridView(e);
        if (grid != null)
            grid.CancelEdit();
        e->m_nEditRow = -1;
        return true;
    }

    /// <summary>Writes the edited row into the recordset: the grid's values against the record's, kept in the row
    /// cache; a new row adds a record. False when the recordset refuses.</summary>
    internal static bool CommitEdit(CConRowsView* e)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        CConRecordset* pRecordset = GetRecordset(e);
        bool bNew = false;
        // The grid's commit row is mapped to a record index; no grid or an invalid index returns
        // false with nothing changed.
        int nRecord = grid == null ? -1 : RecordIndexFromRow(e, grid.CommitRowIndex);
        if (pRecordset == null || !IsValidRecordIndex(e, nRecord, &bNew))
            return false;
        // The record counts as being edited until the write succeeds or the row turns out empty.
        e->m_nEditRow = nRecord;
        DataTable table = CConRecordset_Table(pRecordset);
        CRowDataCache* cache = &e->m_rowCache;
        // For each column the cache keeps the record's old value and the grid's new value; grid
        // rows are indexed by the record index here.
        CRowDataCache_SetFieldCount(cache, table.Columns.Count);
        cache->m_nRowIndex = nRecord;
        int value = 0;
        for (int i = 0; i < table.Columns.Count; i++)
        {
            // A new row has no old values, so each cached value is "".
            SetStr(&value, bNew ? "" : table.Rows[nRecord][i].ToString());
            CRowDataCache_SetCachedValue(cache, i, (ATL.CStringT*)&value);
            SetStr(&value, grid.Rows[nRecord].Cells[i].Value?.ToString());
            CRowDataCache_SetFieldValue(cache, i, (ATL.CStringT*)&value);
        }
        // A new row that the user left empty makes no record and ends the edit.
        bool bEmpty = bNew && grid.Rows[nRecord].Cells.Cast<DataGridViewCell>().All(c => $"{c.Value}" == "");
        // A read-only table or an empty new row writes nothing, and the method returns false.
        bool bOk = CConRowsView_IsEditable(e) && !bEmpty;
        if (bOk)
        {
            DataRow row = bNew ? table.NewRow() : table.Rows[nRecord];
            int cached = 0;
            for (int i = 0; i < table.Columns.Count; i++)
            {
                CRowDataCache_GetFieldValue(cache, i, (ATL.CStringT*)&value);
                CRowDataCache_GetCachedValue(cache, i, (ATL.CStringT*)&cached);
                // An existing record gets only the fields whose text changed, and a new row gets
                // all of them. An old "Pump" with a grid "Pump" leaves that field untouched.
                if (Str(value) != Str(cached) || bNew)
                    row[i] = Str(value);
            }
            SetStr(&cached, null);
            if (bNew)
                table.Rows.Add(row);
            // HostWriteTable decides success. On failure, RejectChanges rolls the whole table back
            // to its last accepted state, dropping the new row and the field changes.
            bOk = HostWriteTable(table);
            if (!bOk)
                table.RejectChanges();
        }
        SetStr(&value, null);
        // The row cache is released whether or not a write happened.
        cache->m_nRowIndex = -1;
        // An empty new row ends the edit, though the method returns false; a refused write keeps
        // m_nEditRow at the record.
        if (bEmpty)
            e->m_nEditRow = -1;
        if (!bOk)
            return false;
        e->m_nEditRow = -1;
        // Only a successful write marks the document modified.
        CDocument_SetModifiedFlag((CDocument*)e->m_pDocument, 1);
        return true;
    }

    /// <summary>Appends an empty record and makes it current.</summary>
    internal static void CConRowsView_OnCmdAddRow(CConRowsView* @__this)
    {
        CConRecordset* pRecordset = GetRecordset(@__this);
        // Adding stops if rows may not be added or the pending edit cannot be committed.
        if (!CConRowsView_CanAddRows(@__this) || !SyncGrid(@__this, true))
            return;
        DataTable table = CConRecordset_Table(pRecordset);
        table.Rows.Add(table.NewRow());
        // The empty record is written at once; a refused write drops it and leaves the grid as it
        // was.
        if (!HostWriteTable(table))
        {
            table.RejectChanges();
            return;
        }
        CDocument_SetModifiedFlag((CDocument*)@__this->m_pDocument, 1);
        LoadGridRows(@__this);
        // The new record is the last one: with 6 records after the add, row 5 becomes current.
        MakeRowCurrentCell(@__this, GetRecordCount(@__this) - 1);
    }

    /// <summary>The indexes of the columns that are selected or hold a selected cell.</summary>
    private static List<int> SelectedColumnIndexes(ConDataGridView grid)
    {
        // Counts both the columns of selected cells and fully selected columns, without repeats
        // and in ascending order.
        return grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.ColumnIndex)
            .Concat(grid.SelectedColumns.Cast<DataGridViewColumn>().Select(c => c.Index)).Distinct().OrderBy(i => i).ToList();
    }

    /// <summary>Whether every value of the column's records is a number.</summary>
    private static bool IsNumericColumn(CConRowsView* e, int nColumn)
    {
        double d;
        DataTable table = CConRecordset_Table(GetRecordset(e));
        // An empty cell counts as a number, but an empty table does not. ["1", "", "2.5"] is
        // numeric and ["1", "x"] is not; a table with no records gets left alignment by default.
        return table.Rows.Count > 0 && table.Rows.Cast<DataRow>().All(r => r[nColumn].ToString().Length == 0
            || double.TryParse(r[nColumn].ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d));
    }

    /// <summary>Aligns the selected columns; the default is the column type's own: numbers right, the rest left.</summary>
    internal static void CConRowsView_OnCmdAlignColumns(CConRowsView* @__this, tagAlignOption.Option option)
    {
        ConDataGridView grid = CConRowsView_DataGridView(@__this);
        if (grid == null || GetRecordset(@__this) == null)
            return;
        foreach (int i in SelectedColumnIndexes(grid))
        {
            // Left, right and center are fixed; any other option chooses per column from its
            // values.
            DataGridViewContentAlignment alignment = option == tagAlignOption.Option.AlignLeft ? DataGridViewContentAlignment.MiddleLeft
                : option == tagAlignOption.Option.AlignRight ? DataGridViewContentAlignment.MiddleRight
                : option == tagAlignOption.Option.AlignCenter ? DataGridViewContentAlignment.MiddleCenter
                : IsNumericColumn(@__this, i) ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            grid.Columns[i].DefaultCellStyle.Alignment = alignment;
        }
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsView: navigation, selection, find

    /// <summary>Auto view and auto select of the parent frame follow the current row.</summary>
    private static void ApplyAutoStates(CConRowsView* e)
    {
        // For each action, both the parent frame's enabled flag and its on flag must be set.
        var pFrame = (CConRowsFrame*)CWnd_GetParentFrame((CWnd*)e);
        if (pFrame == null)
            return;
        if (pFrame->m_bAutoViewEnabled && pFrame->m_bAutoView)
            CConRowsView_OnViewLinkedObjects(e);
        if (pFrame->m_bAutoSelectEnabled && pFrame->m_bAutoSelect)
            SelectLinkedObjects(e);
    }

    /// <summary>Steps the current row by nStep, unless the user clicked a row; then applies auto view and auto select.</summary>
    private static void StepRow(CConRowsView* e, int nStep)
    {
        int nRow = GetCurrentRow(e);
        // After a click (m_nClickedRow 0 or more) the current row is kept and no step is taken.
        if (e->m_nClickedRow < 0)
            nRow = Math.Max(0, Math.Min(nRow + nStep, GetLastVisibleNonNewRow(e)));
        // The click is consumed, so the next step moves again.
        e->m_nClickedRow = -1;
        // An invalid row skips the selection change, but auto view and auto select still apply.
        if (IsValidRow(e, nRow))
        {
            // The visible selection is replaced by the one row.
            ClearVisibleSelectedRows(e);
            SelectRows(e, nRow, nRow, true);
            MakeRowCurrentCell(e, nRow);
            MakeRowVisible(e, nRow);
        }
        ApplyAutoStates(e);
    }

    internal static void CConRowsView_OnPrevRow(CConRowsView* @__this)
    {
        StepRow(@__this, -1);
    }

    internal static void CConRowsView_OnNextRow(CConRowsView* @__this)
    {
        StepRow(@__this, 1);
    }

    /// <summary>Cancels the edit: the edited row gets its record's values back.</summary>
    internal static void CConRowsView_OnCancelEdit(CConRowsView* @__this)
    {
        ConDataGridView grid = CConRowsView_DataGridView(@__this);
        if (grid == null)
            return;
        grid.CancelEdit();
        // InvalidateEditedRow and the reload put the record's values back into the edited row.
        InvalidateEditedRow(@__this);
        RefreshGridView(@__this);
    }

    internal static void SelectAllRows(CConRowsView* e)
    {
        // Ends at the last visible non-new row, so the new-row line is never selected.
        SelectRows(e, 0, GetLastVisibleNonNewRow(e), true);
    }

    /// <summary>Selects the rows of a 1-based range such as "2-4,7"; false when it is malformed or selects nothing.</summary>
    internal static bool SelectRowRange(CConRowsView* e, char* szRange, int* nRowsSelected)
    {
        // A SortedSet drops repeats and gives the rows in ascending order.
        var rows = new SortedSet<int>();
        foreach (string part in new string(szRange).Split(','))
        {
            string[] ends = part.Split('-');
            int first, last;
            // Each comma part is one number or two joined by '-'. "1-2-3" or a non-number returns
            // false at once, before anything is selected.
            if (ends.Length > 2 || !int.TryParse(ends[0], out first) || !int.TryParse(ends[ends.Length - 1], out last))
                return false;
            // Ends may come in either order, so "4-2" is "2-4". 1-based numbers become 0-based
            // rows: "2-4,7" gives rows 1, 2, 3 and 6. Rows out of range and the new-row line are
            // skipped without error.
            for (int i = Math.Min(first, last); i <= Math.Max(first, last); i++)
                if (IsValidRow(e, i - 1) && i - 1 != GetNewRowIndex(e))
                    rows.Add(i - 1);
        }
        // Rows are added to the existing selection, which is not cleared first.
        foreach (int row in rows)
            SelectRows(e, row, row, true);
        if (rows.Count > 0)
            MakeRowCurrentCell(e, rows.Min);
        *nRowsSelected = rows.Count;
        return rows.Count > 0;
    }

    /// <summary>Selects the rows having a cell equal to (exact, case-insensitive) or containing the text: the first
    /// one after the current row, or all of them.</summary>
    internal static bool SelectEntireRow(CConRowsView* e, char* szText, int* nRowsSelected, int nFindExact, int nFindAll)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        string text = new string(szText);
        // Only rows up to the last visible non-new row are searched.
        int nCount = GetLastVisibleNonNewRow(e) + 1;
        if (grid == null || nCount == 0)
            return false;
        // A single find starts after the current row and wraps: with 10 rows and row 8 current,
        // the order is 9, 0, 1, ..., 8.
        int nStart = nFindAll != 0 ? 0 : GetCurrentRow(e) + 1;
        var found = new List<int>();
        // A single find stops at the first match; find-all visits each row once.
        for (int k = 0; k < nCount && (nFindAll != 0 || found.Count == 0); k++)
        {
            int row = (nStart + k) % nCount;
            // Exact matching compares whole cell text ignoring case, and a null cell never
            // matches. Contains matching treats null as "", and an empty search text matches every
            // row.
            if (grid.Rows[row].Cells.Cast<DataGridViewCell>().Any(c => nFindExact != 0
                ? string.Equals(c.Value?.ToString(), text, StringComparison.OrdinalIgnoreCase)
                : (c.Value?.ToString() ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0))
                found.Add(row);
        }
        foreach (int row in found)
            SelectRows(e, row, row, true);
        if (found.Count > 0)
        {
            MakeRowCurrentCell(e, found[0]);
            MakeRowVisible(e, found[0]);
        }
        *nRowsSelected = found.Count;
        return found.Count > 0;
    }

    /// <summary>Makes the named column current and visible.</summary>
    internal static bool FindColumnNoSync(CConRowsView* e, char* szColumn)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        DataGridViewColumn column = grid == null ? null : FindGridColumn(grid, new string(szColumn));
        if (column == null)
            return false;
        // A hidden column is shown before it is made current.
        column.Visible = true;
        // Row 0 is used when there is no current row. With no valid row the cell is not set, but
        // the column is still shown and scrolled to.
        int nRow = Math.Max(GetCurrentRow(e), 0);
        if (IsValidRow(e, nRow) && !SetCurrentCell(e, nRow, column.Index))
            return false;
        // Frozen columns do not scroll, so only the others are brought to the left edge.
        if (!column.Frozen)
            grid.FirstDisplayedScrollingColumnIndex = column.Index;
        return true;
    }

    internal static void CConRowsView_ClearSelection(CConRowsView* @__this)
    {
        ClearVisibleSelectedRows(@__this);
    }

    internal static void CConRowsView_SelectAll(CConRowsView* @__this)
    {
        SelectAllRows(@__this);
    }

    /// <summary>Selects the whole rows of the selected cells.</summary>
    internal static void CConRowsView_OnSelectRows(CConRowsView* @__this)
    {
        ConDataGridView grid = CConRowsView_DataGridView(@__this);
        if (grid == null)
            return;
        // The rows are collected into a list first because SelectRows changes SelectedCells during
        // the loop.
        foreach (int row in grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.RowIndex).Distinct().ToList())
            SelectRows(@__this, row, row, true);
    }

    /// <summary>Selects the whole columns of the selected cells.</summary>
    internal static void CConRowsView_OnSelectColumns(CConRowsView* @__this)
    {
        ConDataGridView grid = CConRowsView_DataGridView(@__this);
        if (grid != null)
            grid.SelectColumns(SelectedColumnIndexes(grid));
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsView: columns, layout, sorting

    private static DataGridViewColumn FindGridColumn(ConDataGridView grid, string name)
    {
        // The name is trimmed and compared ignoring case; the first match wins.
        return grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => string.Equals(c.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Shows the named columns in that order and hides the others; false on an unknown name.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRowsView_SetColumns(CConRowsView* @__this, char* szColumn)
    {
        ConDataGridView grid = CConRowsView_DataGridView(@__this);
        if (grid == null)
            return false;
        // Names are split on commas, so "Name, Age" finds Name and Age. One unknown name returns
        // false before any column changes.
        List<DataGridViewColumn> columns = new string(szColumn).Split(',').Select(n => FindGridColumn(grid, n)).ToList();
        if (columns.Contains(null))
            return false;
        // Listed columns are shown and all others hidden.
        foreach (DataGridViewColumn column in grid.Columns)
            column.Visible = columns.Contains(column);
        // Each listed column moves left until its display index is at most its list position, so
        // "C,A" puts C first and A second. The cap of 2 × ColumnCount ends the loop if a move
        // makes no progress.
        for (int i = 0; i < columns.Count; i++)
            for (int k = 0; k < 2 * grid.ColumnCount && columns[i].DisplayIndex > i; k++)
                MoveColumnLeft(grid, columns[i]);
        return true;
    }

    /// <summary>Moves the column one place left: Mono's setter lands a column moved left one place short, so there
    /// the column on its left is moved right instead.</summary>
    private static void MoveColumnLeft(ConDataGridView grid, DataGridViewColumn column)
    {
        int p = column.DisplayIndex;
        // First the column is set directly to p - 1.
        column.DisplayIndex = p - 1;
        // If it did not move, the left neighbour is pushed right, to p + 1 or at most the last
        // index.
        if (column.DisplayIndex == p)
            grid.Columns.Cast<DataGridViewColumn>().First(c => c.DisplayIndex == p - 1).DisplayIndex = Math.Min(p + 1, grid.ColumnCount - 1);
        // If it still sits at p, a set to p - 2 is tried, only when p is above 1, so the target
        // stays at 0 or more.
        if (column.DisplayIndex == p && p > 1)
            column.DisplayIndex = p - 2;
    }

    /// <summary>Checks the collation ("A DESC,B"), then SetColumns and sorts the records by it.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRowsView_SetColumnsWithCollation(CConRowsView* @__this, char* szColumns, char* szCollation)
    {
        ConDataGridView grid = CConRowsView_DataGridView(@__this);
        var keys = new List<CSortInfo>();
        foreach (string part in new string(szCollation).Split(','))
        {
            // Each part is a column name with an optional direction: "A DESC,B" gives A descending
            // and B ascending. Any second word other than DESC means ascending.
            string[] words = part.Trim().Split(' ');
            DataGridViewColumn column = grid == null ? null : FindGridColumn(grid, words[0]);
            // An unknown column fails the whole call before the columns or the sort change.
            if (column == null)
                return false;
            bool bDesc = words.Length > 1 && string.Equals(words[1], "DESC", StringComparison.OrdinalIgnoreCase);
            keys.Add(new CSortInfo { m_nColumn = column.Index, m_order = bDesc ? CSortInfo.SORTORDER.Descending : CSortInfo.SORTORDER.Ascending });
        }
        // The collation is checked first, then the column list; a failing list leaves the sort as
        // it was.
        if (!CConRowsView_SetColumns(@__this, szColumns))
            return false;
        SortRecords(@__this, keys);
        return true;
    }

    /// <summary>Keeps the sort in the view's CSortInfoArray, sorts the records and reloads the grid.</summary>
    private static void SortRecords(CConRowsView* e, List<CSortInfo> keys)
    {
        // The sort is stored in m_sortInfo so Requery can apply it again.
        CSortInfoArray_SetSize(&e->m_sortInfo, keys.Count, -1);
        for (int i = 0; i < keys.Count; i++)
            *CSortInfoArray_ElementAt(&e->m_sortInfo, i) = keys[i];
        // Marks are carried through the sort as keys, because their record indices move.
        List<string> marked = MarkedKeys(e);
        CConRecordset_Sort(GetRecordset(e), &e->m_sortInfo);
        SetMarkedKeys(e, marked);
        RefreshGridView(e);
    }

    /// <summary>The keys (column 0) of the marked records: the marks hold record indices, which a new order moves.</summary>
    private static List<string> MarkedKeys(CConRowsView* e)
    {
        DataTable table = CConRecordset_Table(GetRecordset(e));
        var keys = new List<string>();
        // Each mark's record index gives the first column's text of that record.
        for (int i = 0; i < e->m_marks.m_nSize; i++)
            keys.Add(table.Rows[*CIntArray_GetAt(&e->m_marks, i)][0].ToString());
        return keys;
    }

    private static void SetMarkedKeys(CConRowsView* e, List<string> keys)
    {
        DataTable table = CConRecordset_Table(GetRecordset(e));
        // The marks are rebuilt by scanning the rows, so they come out ascending, and every row
        // sharing a marked key is marked. A mark on the record with key "7" follows it from row 3
        // to row 0.
        CIntArray_SetSize(&e->m_marks, 0, -1);
        for (int r = 0; r < table.Rows.Count; r++)
            if (keys.Contains(table.Rows[r][0].ToString()))
            {
                CIntArray_SetSize(&e->m_marks, e->m_marks.m_nSize + 1, -1);
                *CIntArray_ElementAt(&e->m_marks, e->m_marks.m_nSize - 1) = r;
            }
    }

    /// <summary>WM_USER + 1: sorts by column lParam, ascending for wParam 0.</summary>
    internal static int CConRowsView_OnSortColumn(CConRowsView* @__this, uint wParam, int lParam)
    {
        // Returns 0 with no recordset or when the pending edit cannot be committed, and 1 after
        // sorting.
        if (GetRecordset(@__this) == null || !SyncGrid(@__this, true))
            return 0;
        // wParam is cast to the sort order and lParam is the column. CConRecordset_Sort drops a
        // column past the table's last, leaving the rows in their order.
        SortRecords(@__this, new List<CSortInfo> { new CSortInfo { m_nColumn = lParam, m_order = (CSortInfo.SORTORDER)wParam } });
        return 1;
    }

    private static bool ColumnHasData(CConRowsView* e, int nColumn)
    {
        // A column has data when any record's value is non-empty text; DBNull formats as "" and
        // counts as empty.
        return CConRecordset_Table(GetRecordset(e)).Rows.Cast<DataRow>().Any(r => r[nColumn].ToString().Length > 0);
    }

    /// <summary>Hides the columns for which hide answers true, keeping their indexes to show them again; the command
    /// becomes the frame's control id, for OnRepeatCollapseCommand. Without enable, shows the collapsed columns again.</summary>
    private static void CollapseColumns(CConRowsView* e, uint nCommand, bool enable, Func<int, bool> hide)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        if (grid == null || GetRecordset(e) == null)
            return;
        // Columns from the last collapse are shown again first, so collapses do not stack:
        // switching from collapse-empty to collapse-all restores the empty columns before hiding.
        for (int i = 0; i < e->m_collapsedColumns.m_nSize; i++)
            grid.Columns[*CIntArray_GetAt(&e->m_collapsedColumns, i)].Visible = true;
        CIntArray_SetSize(&e->m_collapsedColumns, 0, -1);
        if (enable)
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Only visible columns are tested. Columns already hidden by other commands stay
                // hidden and are not recorded, so a later collapse does not show them again.
                if (column.Visible && hide(column.Index))
                {
                    column.Visible = false;
                    CIntArray_SetSize(&e->m_collapsedColumns, e->m_collapsedColumns.m_nSize + 1, -1);
                    *CIntArray_ElementAt(&e->m_collapsedColumns, e->m_collapsedColumns.m_nSize - 1) = column.Index;
                }
            }
        }
        // The frame's control id holds the active collapse command for OnRepeatCollapseCommand and
        // returns to IDC_ROWS_FRAME when enable is false.
        CWnd_SetDlgCtrlID((CWnd*)CWnd_GetParentFrame((CWnd*)e), enable ? (int)nCommand : (int)IDC_ROWS_FRAME);
    }

    internal static void EnableCollapseEmptyColumn(CConRowsView* e, bool enable)
    {
        CollapseColumns(e, ID_COLLAPSE_EMPTY, enable, i => !ColumnHasData(e, i));
    }

    /// <summary>Hides every column but the current one, or with reverse only the current one.</summary>
    internal static void EnableCollapseAll(CConRowsView* e, bool reverse, bool enable)
    {
        int nCurrent = GetCurrentCol(e);
        // A column is hidden when "is current" equals reverse. With column 2 current among 0 to 4,
        // plain collapse hides 0, 1, 3 and 4, and reverse hides only 2.
        CollapseColumns(e, reverse ? ID_COLLAPSE_ALL_REVERSE : ID_COLLAPSE_ALL, enable, i => (i == nCurrent) == reverse);
    }

    /// <summary>Shows the columns with data and hides the others (the reverse with fShow false).</summary>
    internal static void ShowActiveColumns(CConRowsView* e, bool fShow)
    {
        ShowColumnsByData(e, fShow);
    }

    /// <summary>Shows the columns without data and hides the others (the reverse with fShow false).</summary>
    internal static void ShowEmptyColumns(CConRowsView* e, bool fShow)
    {
        // ShowEmptyColumns(true) passes false, so columns without data are the ones shown.
        ShowColumnsByData(e, !fShow);
    }

    private static void ShowColumnsByData(CConRowsView* e, bool fWithData)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        if (grid == null || GetRecordset(e) == null)
            return;
        // These changes are not recorded in the collapsed list, so a later collapse does not undo
        // them.
        foreach (DataGridViewColumn column in grid.Columns)
            column.Visible = ColumnHasData(e, column.Index) == fWithData;
    }

    /// <summary>Stores the grid's columns and the sort in the document.</summary>
    internal static void SetDataGridLayout(CConRowsView* e)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        var pDoc = (CConRowsDoc*)e->m_pDocument;
        if (grid == null || pDoc == null)
            return;
        // One entry per column is stored at the column's index, while m_nIndex holds its display
        // position; alignment is kept as the enum's int value.
        CColumnInfoArray_SetSize(&pDoc->m_layoutColumns, 0, -1);
        foreach (DataGridViewColumn column in grid.Columns)
        {
            tagCColumnInfo info = new tagCColumnInfo { m_nIndex = column.DisplayIndex, m_nWidth = column.Width, m_bVisible = column.Visible,
                m_nAlign = (int)column.DefaultCellStyle.Alignment, m_strName = NewStr(column.Name), m_strCaption = NewStr(column.HeaderText) };
            CColumnInfoArray_SetAtGrow(&pDoc->m_layoutColumns, column.Index, &info);
            // The local's native name and caption strings are released after SetAtGrow.
            SetStr(&info.m_strName, null);
            SetStr(&info.m_strCaption, null);
        }
        // The view's current sort is copied so the document's layout also carries the order.
        CSortInfoArray_SetSize(&pDoc->m_layoutSort, e->m_sortInfo.m_nSize, -1);
        for (int i = 0; i < e->m_sortInfo.m_nSize; i++)
            *CSortInfoArray_ElementAt(&pDoc->m_layoutSort, i) = *CSortInfoArray_GetAt(&e->m_sortInfo, i);
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsView: print preview

    /// <summary>Starts the grid's printing in the page rectangle and records the preview window at +192.</summary>
    internal static void OnBeginPrinting(CConRowsView* e, CDC* pDC, CPrintInfo* pInfo)
    {
        ConDataGridView grid = CConRowsView_DataGridView(e);
        // The preview window's handle, or 0 without one, is recorded before the grid check, so it
        // is set even when there is no grid.
        CWnd* pPreview = WndGetDlgItem((CWnd*)e, (int)IDR_PREVIEW);
        e->m_hPreviewWnd = pPreview == null ? 0 : (int)pPreview->m_hWnd;
        if (grid == null)
            return;
        // The draw rectangle's edges become position and size: (100, 50, 900, 1150) gives x 100, y
        // 50, width 800 and height 1100. The Graphics made from the DC is disposed after
        // InitPrint.
        tagRECT r = pInfo->m_rectDraw;
        using (Graphics graphics = Graphics.FromHdc(new IntPtr(pDC->m_hDC)))
            grid.InitPrint(graphics, new Rectangle(r.left, r.top, r.right - r.left, r.bottom - r.top));
    }

    /// <summary>Closes the preview window; the view's OnEndPrintPreview then runs.</summary>
    internal static void DestroyPreviewWindow(uint hWnd)
    {
        DestroyWindow((int)hWnd);
    }

    internal static int ConDlgMessageBox(int hOwner, uint nIDString, uint nType, uint nIDHelp)
    {
        // The id must be in the string table, which holds only IDS_NO_PREVIEW; any other id makes
        // the indexer throw.
        return HostMessageBox(Strings[nIDString], nType);
    }
}
