/*
 * Builds two dialogs from static functions, with their vtables made on first use. The progress
 * dialog is returned to its caller, who pumps messages through ProgressDlgPumpMessages so that its
 * cancel button can reach SetCancel. The column sort dialog has five groups, each made of a
 * column-name combo, a descending box and a radio that enables the group; its sort info owns a
 * copied block of CSortInfo entries. CConRowsView_OnColumnSort passes it the view's sort, runs it
 * modally, turns the checked groups into keys for SortRecords, and releases it.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using ConDataGrid;
using Microsoft.VisualC.MFC;

internal unsafe partial class Module1
{
    /////////////////////////////////////////////////////////////////////////////
    // CProgressDlg

    private static int s_vtblProgressDlg;
    private static AFX_MSGMAP* s_mapProgressDlg;

    private static AFX_MSGMAP* ProgressDlgGetMessageMap(CProgressDlg* dlg)
    {
        // The cancel button is the only control routed, and it goes to SetCancel.
        return MakeMessageMap(ref s_mapProgressDlg, null, OnBnClicked(2 /* IDCANCEL */, (nint)(delegate*<CProgressDlg*, void>)&SetCancel));
    }

    /// <summary>Opens the modeless progress dialog.</summary>
    internal static CProgressDlg* ProgressDlgCreate()
    {
        var dlg = (CProgressDlg*)@new((uint)sizeof(CProgressDlg));
        if (s_vtblProgressDlg == 0)
        {
            s_vtblProgressDlg = MakeVtable((VT.GetMessageMap, (nint)(delegate*<CProgressDlg*, AFX_MSGMAP*>)&ProgressDlgGetMessageMap),
                (VT.DoDataExchange, (nint)(delegate*<CProgressDlg*, CDataExchange*, void>)&ProgressDlgDoDataExchange),
                (VT.OnInitDialog, (nint)(delegate*<CProgressDlg*, int>)&ProgressDlgOnInitDialog));
        }
        dlg->vfptr = s_vtblProgressDlg;
        HostCreateDialog((CAcUiDialog*)dlg, IDD_PROGRESS);
        return dlg;
    }

    /// <summary>Delivers the posted messages and the host's events, so a cancel reaches SetCancel.</summary>
    internal static void ProgressDlgPumpMessages(CProgressDlg* dlg)
    {
        // Posted messages are pumped before DoEvents, so both the cancel click and WinForms events
        // are handled during long work.
        PumpPostedMessages();
        Application.DoEvents();
    }

    /////////////////////////////////////////////////////////////////////////////
    // CColumnSortDlg

    private static int s_vtblColumnSortDlg;
    private static CRuntimeClass* s_classColumnSortDlg;
    private static AFX_MSGMAP* s_mapColumnSortDlg;

    internal static CRuntimeClass* ColumnSortDlgGetThisClass()
    {
        return MakeClass(ref s_classColumnSortDlg, "CColumnSortDlg", sizeof(CColumnSortDlg), &ColumnSortDlgGetBaseClass, null);
    }

    internal static AFX_MSGMAP* ColumnSortDlgGetThisMessageMap()
    {
        // The five group radios, 26192 to 26196, each have their own handler; WM_UI_INIT is posted
        // at the end of OnInitDialog, so OnUiInitDialog runs after that returns.
        return MakeMessageMap(ref s_mapColumnSortDlg, null,
            OnMessage(1 /* WM_CREATE */, (nint)(delegate*<CColumnSortDlg*, tagCREATESTRUCTW*, int>)&ColumnSortDlgOnCreate, Sig.ip),
            OnBnClicked(26192, (nint)(delegate*<CColumnSortDlg*, void>)&OnColumnNameRadioChange),
            OnBnClicked(26193, (nint)(delegate*<CColumnSortDlg*, void>)&OnColumnNumberRadioChange),
            OnBnClicked(26194, (nint)(delegate*<CColumnSortDlg*, void>)&OnColumnDateRadioChange),
            OnBnClicked(26195, (nint)(delegate*<CColumnSortDlg*, void>)&OnColumnTimeRadioChange),
            OnBnClicked(26196, (nint)(delegate*<CColumnSortDlg*, void>)&OnStorageTypeRadioChange),
            OnMessage(WM_UI_INIT, (nint)(delegate*<CColumnSortDlg*, uint, int, int>)&OnUiInitDialog),
            OnMessage(WM_DATA_EXCHANGE, (nint)(delegate*<CColumnSortDlg*, void>)&OnDataExchange, Sig.vv));
    }

    /// <summary>Copies the sort info, the sort data block (CSortInfo entries) included.</summary>
    internal static void ColumnSortInfoAssign(CColumnSortInfo* pDest, CColumnSortInfo* pSrc)
    {
        // Self-assignment returns early, because freeing the destination's block first would free
        // the source's block as well.
        if (pDest == pSrc)
            return;
        FreeSortData(pDest->m_hSortData);
        *pDest = *pSrc;
        pDest->m_hSortData = 0;
        // The destination gets its own copy of the m_nSortData CSortInfo entries, so each side
        // frees only its own block; with no source block, the destination's handle stays 0.
        if (pSrc->m_hSortData != 0)
        {
            uint size = (uint)(pSrc->m_nSortData * sizeof(CSortInfo));
            pDest->m_hSortData = (uint)@new(size);
            CheckedMemcpy((void*)pDest->m_hSortData, size, (void*)pSrc->m_hSortData, size);
        }
    }

    internal static void FreeSortData(uint hSortData)
    {
        free((void*)hSortData);
    }

    /// <summary>A radio changed: its group's controls follow its check; the radio itself stays clickable.</summary>
    internal static void OnClearSortType(CColumnSortDlg* dlg, uint nID)
    {
        int bCheck = SendMessageW(WndGetDlgItem((CWnd*)dlg, (int)nID)->m_hWnd, 240 /* BM_GETCHECK */, 0u, 0);
        AdjustRadioButtonEnabledStates(dlg, nID, bCheck);
        WndEnableWindow(WndGetDlgItem((CWnd*)dlg, (int)nID), 1);
    }

    /// <summary>The group is cleared (its radio unchecked) and its controls disabled.</summary>
    internal static void OnClearRowSortType(CColumnSortDlg* dlg, uint nID)
    {
        SendMessageW(WndGetDlgItem((CWnd*)dlg, (int)nID)->m_hWnd, 241 /* BM_SETCHECK */, 0u, 0);
        OnClearSortType(dlg, nID);
    }

    /// <summary>Fills the column combos, then checks a group for each entry of the sort info.</summary>
    internal static int ColumnSortDlgOnInitDialog(CColumnSortDlg* dlg)
    {
        int result = AcUiDialogOnInitDialog((CAcUiDialog*)dlg);
        CColumnSortInfo saved = default(CColumnSortInfo);
        // The sort info is copied aside before ResetForReuse runs. The copy is assigned back at
        // the end, and then its own block is freed.
        ColumnSortInfoAssign(&saved, &dlg->m_sortInfo);
        ResetForReuse(dlg);
        ConDataGridView grid = CConRowsView_DataGridView(CConDataViewManager_m_pView->m_pRowsView);
        for (int k = 0; k < 5; k++)
        {
            // Group k uses combo 26177 + 3k, order box 26179 + 3k and radio 26192 + k; group 2,
            // for example, is combo 26183, box 26185 and radio 26194.
            HWND__* hCombo = WndGetDlgItem((CWnd*)dlg, 26177 + 3 * k)->m_hWnd;
            // Every column's Name is added in Columns order, hidden columns included, so a combo
            // position equals the grid column index stored in m_nColumn.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                int szName = NewStr(column.Name);
                SendMessageW(hCombo, 323u /* CB_ADDSTRING */, 0u, szName);
                free((void*)szName);
            }
            var pSort = (CSortInfo*)saved.m_hSortData;
            // A group with a sort entry gets that entry's column, a checked order box when the
            // order is descending, and a checked radio whose controls OnClearSortType then
            // enables. Entries past the fifth are ignored.
            if (k < saved.m_nSortData)
            {
                SendMessageW(hCombo, 334u /* CB_SETCURSEL */, (uint)pSort[k].m_nColumn, 0);
                SendMessageW(WndGetDlgItem((CWnd*)dlg, 26179 + 3 * k)->m_hWnd, 241u, pSort[k].m_order == CSortInfo.SORTORDER.Descending ? 1u : 0u, 0);
                SendMessageW(WndGetDlgItem((CWnd*)dlg, 26192 + k)->m_hWnd, 241u, 1u, 0);
                OnClearSortType(dlg, 26192u + (uint)k);
            }
        }
        ColumnSortInfoAssign(&dlg->m_sortInfo, &saved);
        FreeSortData(saved.m_hSortData);
        PostMessageW(*(HWND__**)((byte*)dlg + 32), WM_UI_INIT, 0u, 0);
        return result;
    }

    /// <summary>The sort dialog, opened on the view's sort; OK sorts the records by the checked groups, each its
    /// column and order.</summary>
    internal static void CConRowsView_OnColumnSort(CConRowsView* @__this)
    {
        // Nothing opens without a recordset or when SyncGrid fails.
        if (GetRecordset(@__this) == null || !SyncGrid(@__this, true))
            return;
        var dlg = (CColumnSortDlg*)@new((uint)sizeof(CColumnSortDlg));
        if (s_vtblColumnSortDlg == 0)
        {
            s_vtblColumnSortDlg = MakeVtable((VT.GetRuntimeClass, (nint)(delegate*<CRuntimeClass*>)&ColumnSortDlgGetThisClass),
                (VT.GetMessageMap, (nint)(delegate*<CColumnSortDlg*, AFX_MSGMAP*>)&ColumnSortDlgGetMessageMap),
                (VT.DoDataExchange, (nint)(delegate*<CColumnSortDlg*, CDataExchange*, void>)&ColumnSortDlgDoDataExchange),
                (VT.OnInitDialog, (nint)(delegate*<CColumnSortDlg*, int>)&ColumnSortDlgOnInitDialog));
        }
        dlg->vfptr = s_vtblColumnSortDlg;
        CColumnSortInfo info = default(CColumnSortInfo);
        // The dialog gets the view's sort array as a count and a data pointer; no copy is made
        // here.
        info.m_nSortData = @__this->m_sortInfo.m_nSize;
        info.m_hSortData = (uint)@__this->m_sortInfo.m_pData;
        SetSortInfo(dlg, &info);
        if (HostDoModal((CAcUiDialog*)dlg, IDD_COLUMN_SORT) == 1 /* IDOK */)
        {
            var keys = new List<CSortInfo>();
            for (int k = 0; k < 5; k++)
            {
                // The controls are read after the modal loop returns and before the DestroyWindow
                // below. A group counts only if its radio is checked and its combo has a
                // selection, since CB_GETCURSEL gives -1 for none. Keys keep group order, so
                // checking groups 0 and 2 gives two keys.
                int nColumn = SendMessageW(WndGetDlgItem((CWnd*)dlg, 26177 + 3 * k)->m_hWnd, 327u /* CB_GETCURSEL */, 0u, 0);
                bool bDesc = SendMessageW(WndGetDlgItem((CWnd*)dlg, 26179 + 3 * k)->m_hWnd, 240u, 0u, 0) != 0;
                if (SendMessageW(WndGetDlgItem((CWnd*)dlg, 26192 + k)->m_hWnd, 240u, 0u, 0) != 0 && nColumn >= 0)
                    keys.Add(new CSortInfo { m_nColumn = nColumn, m_order = bDesc ? CSortInfo.SORTORDER.Descending : CSortInfo.SORTORDER.Ascending });
            }
            // SortRecords runs even when no group produced a key.
            SortRecords(@__this, keys);
        }
        // The window, then the dialog's sort block, then the dialog memory are released, whichever
        // button closed the dialog.
        DestroyWindow(*(int*)((byte*)dlg + 32));
        FreeSortData(dlg->m_sortInfo.m_hSortData);
        OperatorDelete(dlg);
    }
}
