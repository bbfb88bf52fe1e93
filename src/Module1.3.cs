/*
 * Wraps a rows frame, its rows view, a column sort dialog and a progress dialog, and reaches their
 * members through fixed byte offsets from each object pointer. The frame's two template combo
 * boxes, at offsets 428 and 512, are driven with raw Win32 combo messages to add, remove, rename,
 * select and read template names. The option flags at frame offsets 604 and 605 are toggled so
 * that turning one on clears the other. Row and cell helpers for the view all start from
 * GetRowsGridView, which yields the hosted WinForms ConDataGridView or null, and fall back to -1,
 * 0 or false when no grid is attached. View commands call SyncGrid first and proceed only when it
 * succeeds, while the progress dialog keeps a 0 to 100 bar and a cancel flag that CheckForCancel
 * reads after pumping messages.
 */
using System.Windows.Forms;
using ConDataGrid;
using Microsoft.VisualC.MFC;

internal partial class Module1
{
    //----------------------------------------------------------------------------
    internal static unsafe int ComboBoxSetCurSel(CComboBox* combo, int nSelect)
    {
        // CB_SETCURSEL
        return SendMessageW(*(HWND__**)((nint)combo + 32), 334u, (uint)nSelect, 0);
    }

    //----------------------------------------------------------------------------
    internal static unsafe int ComboBoxAddString(CComboBox* combo, char* lpszString)
    {
        // CB_ADDSTRING
        return SendMessageW(*(HWND__**)((nint)combo + 32), 323u, 0u, (int)lpszString);
    }

    //----------------------------------------------------------------------------
    internal static unsafe AFX_MSGMAP* ConRowsFrameGetMessageMap(CConRowsFrame* frame)
    {
        // The frame has no map of its own to pick at run time; every instance returns the same
        // static map.
        return ConRowsFrameGetThisMessageMap();
    }

    //----------------------------------------------------------------------------
    internal static unsafe CObject* ConRowsFrameCreateObject()
    {
        // Allocates the full 616-byte frame and constructs it in place; a null allocation skips
        // construction and returns null.
        CConRowsFrame* memory = (CConRowsFrame*)@new(616u);
        CConRowsFrame* frame = null;
        try
        {
            // Construction runs only on a non-null block, so a failed allocation returns null
            // rather than throwing here.
            if (memory != null)
                frame = ConRowsFrameConstruct(memory);
        }
        catch
        {
            // If the constructor throws, the raw block is freed before the exception is rethrown,
            // so a half-built frame never leaks.
            @delete(memory);
            throw;
        }
        return (CObject*)frame;
    }

    //----------------------------------------------------------------------------
    internal static unsafe CRuntimeClass* ConRowsFrameGetBaseClass()
    {
        // Reports the frame window class as the base in the run-time class chain.
        return FrameWndGetThisClass();
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool SelectLinkTemplate(CConRowsFrame* frame, char* szSelect)
    {
        // Offset 460 is the window handle of the link combo: the combo object at 428 plus the
        // handle offset 32 used by ComboBoxSetCurSel.
        HWND__* hCombo = *(HWND__**)((nint)frame + 460);
        // CB_GETCOUNT
        if (SendMessageW(hCombo, 326u, 0u, 0) > 0)
        {
            // CB_SELECTSTRING
            if (SendMessageW(hCombo, 333u, uint.MaxValue, (int)szSelect) != -1)
                return true;
        }
        // Returns false both for an empty list and when no item starts with szSelect, since
        // CB_SELECTSTRING with start index -1 searches the whole list by prefix.
        return false;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool SelectLabelTemplate(CConRowsFrame* frame, char* szSelect)
    {
        // Offset 544 is the label combo's handle, the combo at 512 plus 32, the same pair
        // AddTemplateName uses.
        HWND__* hCombo = *(HWND__**)((nint)frame + 544);
        // CB_GETCOUNT
        if (SendMessageW(hCombo, 326u, 0u, 0) > 0)
        {
            // CB_SELECTSTRING
            if (SendMessageW(hCombo, 333u, uint.MaxValue, (int)szSelect) != -1)
                return true;
        }
        // Same rule as SelectLinkTemplate: false for an empty list or no prefix match.
        return false;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool IsLinkTemplateSelected(CConRowsFrame* frame, bool fNewEntryValid)
    {
        // CB_GETCURSEL
        int nSel = SendMessageW(*(HWND__**)((nint)frame + 460), 327u, 0u, 0);
        // CB_GETCURSEL returns -1 when nothing is selected, which always counts as not selected.
        if (nSel != -1)
        {
            // Index 0 is the entry GetLinkTemplate reports through fNewFlag, so it counts as a
            // selection only when fNewEntryValid is true; any index of 1 or more always counts.
            if (fNewEntryValid || nSel != 0)
                return true;
        }
        // Reached for no selection, or for index 0 with fNewEntryValid false.
        return false;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool AddTemplateName(CConRowsFrame* frame, bool bLinkTemplate, ATL.CStringT* strNewTName, bool fSelect)
    {
        // bLinkTemplate picks the link combo at 428, otherwise the label combo at 512; both hold
        // their window handle at +32.
        CComboBox* combo = bLinkTemplate ? (CComboBox*)((nint)frame + 428) : (CComboBox*)((nint)frame + 512);
        HWND__* hCombo = *(HWND__**)((nint)combo + 32);

        // CB_FINDSTRINGEXACT
        char* szFind = CStringGetString((ATL.CSimpleStringT*)strNewTName);
        // CB_FINDSTRINGEXACT with start index -1 searches every item; any index of 0 or more means
        // the name is already listed, so duplicates are refused and false is returned.
        if (SendMessageW(hCombo, 344u, uint.MaxValue, (int)szFind) >= 0)
            return false;

        // CB_ADDSTRING
        char* szAdd = CStringGetString((ATL.CSimpleStringT*)strNewTName);
        // CB_ADDSTRING returns the new item's index, which may differ from the count when the
        // combo sorts its items.
        int nIndex = SendMessageW(hCombo, 323u, 0u, (int)szAdd);
        // With fSelect the new item becomes current; without it, the new item is selected only
        // when the current selection is index 0.
        if (fSelect)
        {
            // A failed add (-1) with fSelect returns false before any selection change.
            if (nIndex == -1)
                return false;
            // CB_SETCURSEL
            SendMessageW(hCombo, 334u, (uint)nIndex, 0);
        }
        else if (SendMessageW(hCombo, 327u, 0u, 0) == 0)
        {
            // Moves the selection off index 0 onto the added name.
            SendMessageW(hCombo, 334u, (uint)nIndex, 0);
        }
        // True means the name was not found and the add branch ran; with fSelect false the add's
        // own result is not checked.
        return true;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool RemoveTemplateName(CConRowsFrame* frame, bool bLinkTemplate, ATL.CStringT* strTName)
    {
        // Chooses the combo the same way as AddTemplateName.
        CComboBox* combo = bLinkTemplate ? (CComboBox*)((nint)frame + 428) : (CComboBox*)((nint)frame + 512);
        HWND__* hCombo = *(HWND__**)((nint)combo + 32);
        // Stays false when the name is missing or the delete fails.
        bool bRemoved = false;

        // CB_FINDSTRINGEXACT
        char* szFind = CStringGetString((ATL.CSimpleStringT*)strTName);
        // Exact, whole-list search for the name to remove.
        int nIndex = SendMessageW(hCombo, 344u, uint.MaxValue, (int)szFind);
        if (nIndex >= 0)
        {
            // Selection is read before the delete, since removing the item changes what
            // CB_GETCURSEL would report.
            bool bWasSelected = SendMessageW(hCombo, 327u, 0u, 0) == nIndex;
            // CB_DELETESTRING
            if (SendMessageW(hCombo, 324u, (uint)nIndex, 0) >= 0)
            {
                // If the removed item was current, selection moves to index 0, so the combo is not
                // left with no selection while items remain.
                if (bWasSelected)
                    SendMessageW(hCombo, 334u, 0u, 0);
                bRemoved = true;
            }
        }
        // True only after a successful CB_DELETESTRING of an exact match.
        return bRemoved;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool RenameTemplateName(CConRowsFrame* frame, bool bLinkTemplate, ATL.CStringT* strOldTName, ATL.CStringT* strNewTName)
    {
        // Chooses the combo the same way as AddTemplateName.
        CComboBox* combo = bLinkTemplate ? (CComboBox*)((nint)frame + 428) : (CComboBox*)((nint)frame + 512);
        HWND__* hCombo = *(HWND__**)((nint)combo + 32);
        // Stays false unless both the delete and the insert succeed.
        bool bRenamed = false;

        // CB_FINDSTRINGEXACT
        char* szOld = CStringGetString((ATL.CSimpleStringT*)strOldTName);
        // Exact, whole-list search for the old name.
        int nIndex = SendMessageW(hCombo, 344u, uint.MaxValue, (int)szOld);
        // A missing old name returns false with the list unchanged.
        if (nIndex >= 0)
        {
            // Selection is captured before the delete, because afterwards the index no longer
            // names the old item.
            bool bWasSelected = SendMessageW(hCombo, 327u, 0u, 0) == nIndex;
            // CB_DELETESTRING
            if (SendMessageW(hCombo, 324u, (uint)nIndex, 0) >= 0)
            {
                // CB_INSERTSTRING
                char* szNew = CStringGetString((ATL.CSimpleStringT*)strNewTName);
                // CB_INSERTSTRING puts the new name at the old index, so the entry keeps its
                // place: for example renaming index 3 deletes item 3 and inserts the new text as
                // item 3. If this insert fails, the old name stays deleted and false is returned.
                if (SendMessageW(hCombo, 330u, (uint)nIndex, (int)szNew) >= 0)
                {
                    // Restores the selection onto the renamed item when the old one was current.
                    if (bWasSelected)
                        SendMessageW(hCombo, 334u, (uint)nIndex, 0);
                    bRenamed = true;
                }
            }
        }
        // True only when delete and insert both succeeded.
        return bRenamed;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool GetLinkTemplate(CConRowsFrame* frame, ATL.CStringT* strLinkTemplate, bool* fNewFlag)
    {
        // Link combo handle, the combo at 428 plus 32.
        HWND__* hCombo = *(HWND__**)((nint)frame + 460);
        // An empty list yields false and leaves both outputs untouched.
        if (SendMessageW(hCombo, 326u, 0u, 0) <= 0)
            return false;
        *fNewFlag = SendMessageW(hCombo, 327u, 0u, 0) == 0;
        // The text comes from the combo window itself at 428, not from the item at the selected
        // index.
        WndGetWindowText((CWnd*)((nint)frame + 428), strLinkTemplate);
        // True means strLinkTemplate holds the combo text and fNewFlag tells whether index 0 is
        // current.
        return true;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool GetLabelTemplate(CConRowsFrame* frame, ATL.CStringT* strLabelTemplate, bool* fNewFlag)
    {
        // Label combo handle, the combo at 512 plus 32.
        HWND__* hCombo = *(HWND__**)((nint)frame + 544);
        // An empty list yields false and leaves both outputs untouched.
        if (SendMessageW(hCombo, 326u, 0u, 0) <= 0)
            return false;
        *fNewFlag = SendMessageW(hCombo, 327u, 0u, 0) == 0;
        // Reads the label combo's window text, mirroring GetLinkTemplate.
        WndGetWindowText((CWnd*)((nint)frame + 512), strLabelTemplate);
        return true;
    }

    //----------------------------------------------------------------------------
    internal static unsafe uint ConRowsFrameGetToolBarItemId(CConRowsFrame* frame)
    {
        // Returns the command ID of item 0 of the toolbar embedded at frame offset 240.
        return ToolBarGetItemID((CToolBar*)((nint)frame + 240), 0);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void ToggleLinkOption(CConRowsFrame* frame)
    {
        // Flips the link flag at 604 and always sets 606, so every toggle of 604 is recorded
        // there.
        bool bOn = *(byte*)((nint)frame + 604) == 0;
        *(bool*)((nint)frame + 604) = bOn;
        *(bool*)((nint)frame + 606) = true;
        // Turning link on while the label flag at 605 is on clears 605 and sets 607 to record that
        // change; for example 604 = 0 and 605 = 1 becomes 604 = 1, 605 = 0, 606 = 1, 607 = 1.
        if (bOn && *(byte*)((nint)frame + 605) != 0)
        {
            *(bool*)((nint)frame + 605) = false;
            *(bool*)((nint)frame + 607) = true;
        }
    }

    //----------------------------------------------------------------------------
    internal static unsafe void ToggleLabelOption(CConRowsFrame* frame)
    {
        // Flips the label flag at 605 and always sets 607.
        bool bOn = *(byte*)((nint)frame + 605) == 0;
        *(bool*)((nint)frame + 605) = bOn;
        *(bool*)((nint)frame + 607) = true;
        // Turning label on while link is on clears 604 and records it in 606, the mirror of
        // ToggleLinkOption.
        if (*(byte*)((nint)frame + 604) != 0 && bOn)
        {
            *(bool*)((nint)frame + 604) = false;
            *(bool*)((nint)frame + 606) = true;
        }
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnToggleLinkOption(CConRowsFrame* frame)
    {
        // Has the same effect as ToggleLinkOption, with the new value computed as 1 or 0.
        byte bOn = (byte)(*(byte*)((nint)frame + 604) == 0 ? 1 : 0);
        *(byte*)((nint)frame + 604) = bOn;
        *(bool*)((nint)frame + 606) = true;
        // Clears the label flag when link is turned on, recording the change at 607.
        if (bOn != 0 && *(byte*)((nint)frame + 605) != 0)
        {
            *(bool*)((nint)frame + 605) = false;
            *(bool*)((nint)frame + 607) = true;
        }
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnToggleLabelOption(CConRowsFrame* frame)
    {
        // Has the same effect as ToggleLabelOption.
        byte bOn = (byte)(*(byte*)((nint)frame + 605) == 0 ? 1 : 0);
        *(byte*)((nint)frame + 605) = bOn;
        *(bool*)((nint)frame + 607) = true;
        // Clears the link flag when label is turned on, recording the change at 606.
        if (*(byte*)((nint)frame + 604) != 0 && bOn != 0)
        {
            *(bool*)((nint)frame + 604) = false;
            *(bool*)((nint)frame + 606) = true;
        }
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnRefreshCommand(CConRowsFrame* frame, int nId)
    {
        // The command ID is ignored; every command routed here refreshes the whole frame.
        RefreshFrame(frame);
    }

    //----------------------------------------------------------------------------
    internal static unsafe int OnKickIdle(CConRowsFrame* frame, uint wParam, int lParam)
    {
        // Returns nonzero for every idle call regardless of wParam and lParam.
        return 1;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnEmptyHandler(CConRowsFrame* frame)
    {
    }

    //----------------------------------------------------------------------------
    internal static unsafe void EnableTemplateCombos(CConRowsFrame* frame, bool fEnable)
    {
        // Enables or disables the link combo window at 428.
        WndEnableWindow((CWnd*)((nint)frame + 428), fEnable ? 1 : 0);
        // Enables or disables the label combo window at 512.
        WndEnableWindow((CWnd*)((nint)frame + 512), fEnable ? 1 : 0);
        // The combos are updated first, then UpdateTemplateState gets the inverse of fEnable and
        // true.
        UpdateTemplateState(frame, !fEnable, true);
    }

    //----------------------------------------------------------------------------
    internal static unsafe int ConRowsFramePreCreateWindow(CConRowsFrame* frame, tagCREATESTRUCTW* cs)
    {
        // dwExStyle |= WS_EX_TOPMOST
        *(int*)((nint)cs + 44) = *(int*)((nint)cs + 44) | 8;
        // cx
        *(int*)((nint)cs + 20) = 400;
        // cy
        *(int*)((nint)cs + 16) = 310;
        // The changes above are made to cs before the frame window base class sees it: it adds
        // WS_EX_TOPMOST and sets a 400 by 310 size.
        return FrameWndPreCreateWindow((CFrameWnd*)frame, cs);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void ConRowsFrameOnDestroy(CConRowsFrame* frame)
    {
        // The handle at frame offset 232 is released only when nonzero.
        uint handle = *(uint*)((nint)frame + 232);
        if (handle != 0u)
            ReleaseHandle(handle);
        // The base OnDestroy runs after the handle is released.
        FrameWndOnDestroy((CFrameWnd*)frame);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnEscape(CConRowsView* view)
    {
        *(bool*)((nint)view + 272) = true;
        // WM_COMMAND, cancel key
        if (SyncGrid(view, true))
            SendMessageW(*(HWND__**)((nint)view + 32), 273u, 19104u, 0);
        *(bool*)((nint)view + 272) = false;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnSelectPrevRow(CConRowsView* view, bool fSync)
    {
        *(bool*)((nint)view + 272) = true;
        // The flag at view offset 272 is set before SyncGrid and cleared afterwards. With fSync
        // the command runs inside SendMessageW while the flag is still true; with PostMessageW it
        // only runs later from the queue, after the flag is back to false.
        if (SyncGrid(view, true))
        {
            // WM_COMMAND, previous row
            if (fSync)
                SendMessageW(*(HWND__**)((nint)view + 32), 273u, 26073u, 0);
            else
                PostMessageW(*(HWND__**)((nint)view + 32), 273u, 26073u, 0);
        }
        *(bool*)((nint)view + 272) = false;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnSelectNextRow(CConRowsView* view)
    {
        *(bool*)((nint)view + 272) = true;
        // WM_COMMAND, next row
        if (SyncGrid(view, true))
            SendMessageW(*(HWND__**)((nint)view + 32), 273u, 26074u, 0);
        *(bool*)((nint)view + 272) = false;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool SelectRows(CConRowsView* view, CConDataView.eSelectType eType, char* szRange, int* nActualRowsSelected, int nFindExact, int nFindAll)
    {
        // Reports false whenever SyncGrid fails, without touching nActualRowsSelected.
        bool bRtn = false;
        // Synchronises the grid first; SelectRowsNoSync is the variant that skips this step.
        if (SyncGrid(view, true))
            bRtn = SelectRowsNoSync(view, eType, szRange, nActualRowsSelected, nFindExact, nFindAll);
        // Result of SelectRowsNoSync, or false if the sync failed.
        return bRtn;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool SelectRowsNoSync(CConRowsView* view, CConDataView.eSelectType eType, char* szRange, int* nActualRowsSelected, int nFindExact, int nFindAll)
    {
        // Starts true and is cleared only when the computed single row is out of range.
        bool bRtn = true;
        int row = -1;
        // Row and column of the current cell, each -1 when there is no grid or no current cell.
        int nRow = GetCurrentRow(view);
        int nCol = GetCurrentCol(view);

        *nActualRowsSelected = 0;
        // Any previous selection is cleared before the new one is made, even if the request then
        // fails.
        ClearVisibleSelectedRows(view);
        // With no current cell, Next and Previous have no row to step from and fall back to First.
        if (nRow == -1)
        {
            // For example, no current cell and eSelectNext gives row 0, not -1 + 1.
            if (eType == CConDataView.eSelectType.eSelectNext || eType == CConDataView.eSelectType.eSelectPrevious)
                eType = CConDataView.eSelectType.eSelectFirst;
        }

        // eSelectAll, eSelectRange and eSelectFind return directly; First, Last, Next and Previous
        // pick a single row and fall through to the shared checks below.
        switch (eType)
        {
        case CConDataView.eSelectType.eSelectAll:
            // The reported count excludes the new-entry row: 10 grid rows with a new row gives 8 +
            // 1 = 9.
            SelectAllRows(view);
            *nActualRowsSelected = GetLastVisibleNonNewRow(view) + 1;
            return bRtn;
        case CConDataView.eSelectType.eSelectFirst:
            row = 0;
            break;
        case CConDataView.eSelectType.eSelectLast:
            // The last row before any new-entry row; -1 when the grid is empty, which the range
            // check below rejects.
            row = GetLastVisibleNonNewRow(view);
            break;
        case CConDataView.eSelectType.eSelectNext:
            // From current row 3 this gives 4; going past the last row is caught by IsValidRow.
            row = nRow + 1;
            break;
        case CConDataView.eSelectType.eSelectPrevious:
            // From row 0 this gives -1, which fails the range check and makes the call return
            // false.
            row = nRow - 1;
            break;
        case CConDataView.eSelectType.eSelectRange:
            // Range selection reads szRange and sets the count itself.
            return SelectRowRange(view, szRange, nActualRowsSelected);
        case CConDataView.eSelectType.eSelectFind:
            // Find selection reuses szRange as the search text and passes both find options
            // through.
            return SelectEntireRow(view, szRange, nActualRowsSelected, nFindExact, nFindAll);
        default:
            // Any unlisted type returns false with the count left at 0.
            return false;
        }

        // IsValidRow accepts any index below RowCount, so the new-entry row itself can be selected
        // here.
        if (IsValidRow(view, row))
        {
            *nActualRowsSelected = 1;
            // Selects the single row as a one-row range.
            SelectRows(view, row, row, true);
            // Keeps the cursor in the column it was in; with no current column the row's first
            // visible column is used.
            if (nCol != -1)
                SetCurrentCell(view, row, nCol);
            else
                MakeRowCurrentCell(view, row);
        }
        else
        {
            // An out-of-range row leaves nothing selected and the count at 0.
            bRtn = false;
        }
        return bRtn;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool FindColumn(CConRowsView* view, char* szColumn)
    {
        // Stays false when SyncGrid fails.
        bool bRtn = false;
        // Synchronises the grid before the column search, like SelectRows.
        if (SyncGrid(view, true))
            bRtn = FindColumnNoSync(view, szColumn);
        return bRtn;
    }

    //----------------------------------------------------------------------------
    internal static unsafe CRuntimeClass* ConRowsViewGetBaseClass()
    {
        // The view's base class is the same class that ColumnSortDlgGetBaseClass returns.
        return AcUiGetThisClass();
    }

    //----------------------------------------------------------------------------
    internal static unsafe int ColumnSortDlgOnCreate(CColumnSortDlg* dlg, tagCREATESTRUCTW* lpCreateStruct)
    {
        // A -1 from the base create aborts window creation, so the style change is skipped.
        if (WndOnCreate((CWnd*)dlg) == -1)
            return -1;
        // WS_EX_APPWINDOW
        WndModifyStyleEx((CWnd*)dlg, 0u, 262144u, 0u);
        // Zero lets creation continue.
        return 0;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void ColumnSortDlgDoDataExchange(CColumnSortDlg* dlg, CDataExchange* pDX)
    {
        // Only the base exchange runs; this dialog binds no controls of its own here.
        AcUiDialogDoDataExchange((CAcUiDialog*)dlg, pDX);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void SetSortInfo(CColumnSortDlg* dlg, CColumnSortInfo* sortInfo)
    {
        // The sort info is copied into the object embedded at dialog offset 232; ResetForReuse
        // later clears fields inside this same object.
        ColumnSortInfoAssign((CColumnSortInfo*)((nint)dlg + 232), sortInfo);
    }

    //----------------------------------------------------------------------------
    internal static unsafe AFX_MSGMAP* ColumnSortDlgGetMessageMap(CColumnSortDlg* dlg)
    {
        // Every instance returns the same static message map.
        return ColumnSortDlgGetThisMessageMap();
    }

    //----------------------------------------------------------------------------
    internal static unsafe void AdjustRadioButtonEnabledStates(CColumnSortDlg* dlg, uint nID, int bEnable)
    {
        // IDs 26192 to 26196 map to cases 0 to 4; any other ID matches no case and changes
        // nothing.
        CWnd* wnd = (CWnd*)dlg;
        // For example nID 26194 gives case 2, which toggles 26194 and its three controls 26183 to
        // 26185.
        switch ((int)nID - 26192)
        {
        // Each case switches the control named by nID itself plus a block of three following IDs.
        case 0:
            WndEnableWindow(WndGetDlgItem(wnd, 26192), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26178), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26177), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26179), bEnable);
            break;
        case 1:
            WndEnableWindow(WndGetDlgItem(wnd, 26193), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26180), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26181), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26182), bEnable);
            break;
        case 2:
            WndEnableWindow(WndGetDlgItem(wnd, 26194), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26183), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26184), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26185), bEnable);
            break;
        case 3:
            WndEnableWindow(WndGetDlgItem(wnd, 26195), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26186), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26187), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26188), bEnable);
            break;
        case 4:
            WndEnableWindow(WndGetDlgItem(wnd, 26196), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26189), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26190), bEnable);
            WndEnableWindow(WndGetDlgItem(wnd, 26191), bEnable);
            break;
        }
    }

    //----------------------------------------------------------------------------
    internal static unsafe void ResetForReuse(CColumnSortDlg* dlg)
    {
        // Offset 236 is 4 bytes into the sort info object at 232.
        uint handle = *(uint*)((nint)dlg + 232 + 4);
        if (handle != 0u)
        {
            // Data is freed only when the handle is nonzero, and the handle is zeroed afterwards
            // so a second reset does not free it again.
            FreeSortData(handle);
            *(int*)((nint)dlg + 232 + 4) = 0;
        }

        *(int*)((nint)dlg + 232 + 12) = 0;
        *(int*)((nint)dlg + 232 + 8) = 0;
        // Runs the row clear for each of the five IDs 26192 to 26196, the same set
        // AdjustRadioButtonEnabledStates handles.
        OnClearRowSortType(dlg, 26192u);
        OnClearRowSortType(dlg, 26193u);
        OnClearRowSortType(dlg, 26194u);
        OnClearRowSortType(dlg, 26195u);
        OnClearRowSortType(dlg, 26196u);
        // The dialog's data is updated only after every field and row has been reset.
        AcUiDialogUpdateData((CAcUiDialog*)dlg);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnColumnNameRadioChange(CColumnSortDlg* dlg)
    {
        // Each radio handler below clears the sort type for its own ID in the range 26192 to
        // 26196.
        OnClearSortType(dlg, 26192u);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnColumnNumberRadioChange(CColumnSortDlg* dlg)
    {
        OnClearSortType(dlg, 26193u);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnColumnDateRadioChange(CColumnSortDlg* dlg)
    {
        OnClearSortType(dlg, 26194u);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnColumnTimeRadioChange(CColumnSortDlg* dlg)
    {
        OnClearSortType(dlg, 26195u);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnStorageTypeRadioChange(CColumnSortDlg* dlg)
    {
        OnClearSortType(dlg, 26196u);
    }

    //----------------------------------------------------------------------------
    internal static unsafe int OnUiInitDialog(CColumnSortDlg* dlg, uint wParam, int lParam)
    {
        // Refreshes the dialog on the init message and returns 1.
        AcUiDialogRefresh((CAcUiDialog*)dlg);
        return 1;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void OnDataExchange(CColumnSortDlg* dlg)
    {
        // Performs the same refresh as OnUiInitDialog, for data exchange.
        AcUiDialogRefresh((CAcUiDialog*)dlg);
    }

    //----------------------------------------------------------------------------
    internal static unsafe CRuntimeClass* ColumnSortDlgGetBaseClass()
    {
        return AcUiGetThisClass();
    }

    //----------------------------------------------------------------------------
    internal static unsafe void ProgressDlgDoDataExchange(CProgressDlg* dlg, CDataExchange* pDX)
    {
        AcUiDialogDoDataExchange((CAcUiDialog*)dlg, pDX);
        // Binds control 44027 to the member at dialog offset 204, whose window handle OnInitDialog
        // later reads at 204 + 32 = 236.
        DDX_Control(pDX, 44027, (CWnd*)((nint)dlg + 204));
    }

    //----------------------------------------------------------------------------
    internal static unsafe int ProgressDlgOnInitDialog(CProgressDlg* dlg)
    {
        // The base init result is kept and returned unchanged after the bar is set up.
        int num = AcUiDialogOnInitDialog((CAcUiDialog*)dlg);
        // Handle of the control bound by DDX_Control, valid only after the base init has run the
        // data exchange.
        HWND__* hProgress = *(HWND__**)((nint)dlg + 236);
        // m_Progress.SetRange(0, 100);
        SendMessageW(hProgress, 1025u, 0u, 100 << 16);
        // m_Progress.SetPos(0);
        SendMessageW(hProgress, 1026u, 0u, 0);
        // m_Progress.SetStep(1);
        SendMessageW(hProgress, 1028u, 1u, 0);
        // Returns the base init's value.
        return num;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void SetCancel(CProgressDlg* dlg)
    {
        *(bool*)((nint)dlg + 296) = true;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void SetPercentDone(CProgressDlg* dlg, int nPercentDone)
    {
        // A null dialog gives a null handle, for which IsWindow returns 0, so nothing is sent.
        HWND__* h;
        // The dialog's own window at offset 32 is checked, so calls before creation or after
        // destruction are ignored.
        if (dlg == null)
            h = null;
        else
            h = *(HWND__**)((nint)dlg + 32);
        // m_Progress.SetPos(nPercentDone);
        if (IsWindow(h) != 0)
            SendMessageW(*(HWND__**)((nint)dlg + 236), 1026u, (uint)nPercentDone, 0);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void CheckForCancel(CProgressDlg* dlg, int* bAbort)
    {
        // Pending messages are processed first, so a cancel handled during the pump can set the
        // flag at 296 before it is read.
        ProgressDlgPumpMessages(dlg);
        *bAbort = *(byte*)((nint)dlg + 296);
    }

    //----------------------------------------------------------------------------
    private static unsafe ConDataGridView GetRowsGridView(CConRowsView* view)
    {
        // The control site pointer is stored at view offset 172.
        CWinFormsControlSite* pSite = *(CWinFormsControlSite**)((nint)view + 172);
        // Stays null when no site is attached.
        Control control = null;
        if (pSite != null)
            control = PointWinFormToControl(pSite);
        // A direct cast: null passes through, but a hosted control of another type throws here.
        ConDataGridControl pControl = (ConDataGridControl)control;
        // Callers treat this null as "no grid" and return their fallback value.
        if (null == pControl)
            return null;
        // Returns the inner grid view, which every cell and row helper below operates on.
        return pControl.GetGridViewControl();
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool GetCurrentCell(CConRowsView* view, int* nRow, int* nCol)
    {
        *nRow = -1;
        *nCol = -1;
        // Both outputs are set to -1 first, so every false return leaves them at -1.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return false;
        // CurrentCell is null when the grid has no current cell.
        DataGridViewCell pCell = pConDGView.CurrentCell;
        if (null == pCell)
            return false;
        *nRow = pCell.RowIndex;
        *nCol = pCell.ColumnIndex;
        // True only when a current cell exists.
        return true;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool SetCurrentCell(CConRowsView* view, int nRow, int nCol)
    {
        // False covers a missing grid and out-of-range coordinates.
        bool bRetVal = false;
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return false;
        // Both indexes must lie inside the grid; for example row 5 in a 5-row grid is rejected.
        if (nRow >= 0 && nRow < pConDGView.RowCount &&
            nCol >= 0 && nCol < pConDGView.ColumnCount)
        {
            // Note the argument order: the column comes before the row.
            bRetVal = pConDGView.SetCurrentCellAndKeepSelection(nCol, nRow, true);
        }
        return bRetVal;
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetFirstVisibleColumnIndex(CConRowsView* view)
    {
        // -1 when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return -1;
        // The grid's first visible column index.
        return pConDGView.FirstVisibleColumn;
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetCurrentCol(CConRowsView* view)
    {
        // -1 when there is no grid or no current cell.
        int nRet = -1;
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return -1;
        DataGridViewCell pCell = pConDGView.CurrentCell;
        if (pCell != null)
        {
            nRet = pCell.ColumnIndex;
        }
        return nRet;
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetCurrentRow(CConRowsView* view)
    {
        // -1 when there is no grid or no current cell.
        int nRet = -1;
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return -1;
        DataGridViewCell pCell = pConDGView.CurrentCell;
        if (pCell != null)
        {
            nRet = pCell.RowIndex;
        }
        return nRet;
    }

    //----------------------------------------------------------------------------
    internal static unsafe void MakeRowCurrentCell(CConRowsView* view, int row)
    {
        // Does nothing when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null != pConDGView)
        {
            // Uses the first visible column; SetCurrentCell drops the request if that index is out
            // of range.
            int nCol = pConDGView.FirstVisibleColumn;
            SetCurrentCell(view, row, nCol);
        }
    }

    //----------------------------------------------------------------------------
    internal static unsafe void MakeRowVisible(CConRowsView* view, int row)
    {
        // Rows outside 0 to RowCount - 1 are ignored.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null != pConDGView && row < pConDGView.RowCount && row >= 0)
        {
            // Scrolls so that the row becomes the first one displayed.
            pConDGView.FirstDisplayedScrollingRowIndex = row;
        }
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetLastVisibleNonNewRow(CConRowsView* view)
    {
        // RowCount minus 2 when a new-entry row exists, otherwise minus 1: 10 rows give 8 with a
        // new row and 9 without; with no grid or no rows the result is -1.
        return GetVisibleRowCount(view) - (GetNewRowIndex(view) >= 0 ? 2 : 1);
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetNewRowIndex(CConRowsView* view)
    {
        // -1 when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return -1;
        // NewRowIndex is used only when adding rows is allowed, so -1 means there is no new-entry
        // row.
        if (pConDGView.AllowUserToAddRows)
            return pConDGView.NewRowIndex;
        // -1 when adding rows is turned off.
        return -1;
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetVisibleRowCount(CConRowsView* view)
    {
        // 0 when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return 0;
        // RowCount includes the new-entry row when there is one.
        return pConDGView.RowCount;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool IsValidRow(CConRowsView* view, int row)
    {
        // False when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return false;
        // Any index from 0 to RowCount - 1 passes, the new-entry row included.
        return (row >= 0 && row < pConDGView.RowCount);
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetVisibleColumnCount(CConRowsView* view)
    {
        // 0 when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return 0;
        // Counts every grid column.
        return pConDGView.ColumnCount;
    }

    //----------------------------------------------------------------------------
    internal static unsafe int GetValidColumn(CConRowsView* view, int col)
    {
        // -1 when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return -1;
        // With a grid, col is returned unchanged and is not range-checked.
        return col;
    }

    //----------------------------------------------------------------------------
    internal static unsafe bool IsValidColumn(CConRowsView* view, int col)
    {
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null == pConDGView)
            return false;
        return (col >= 0 && col < pConDGView.ColumnCount);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void ClearVisibleSelectedRows(CConRowsView* view)
    {
        // Does nothing when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        if (null != pConDGView)
            pConDGView.ClearSelection();
    }

    //----------------------------------------------------------------------------
    internal static unsafe void MakeRowVisibleAndSelectOnly(CConRowsView* view, int nRow)
    {
        // Steps to the next row unless nRow is already the last one: with 5 rows, 2 becomes 3 and
        // 4 stays 4.
        if (nRow < GetVisibleRowCount(view) - 1)
            nRow = nRow + 1;
        // Selects just that one row; the selection is not cleared first here.
        SelectRows(view, nRow, nRow, true);
        // Moves the current cell to the row's first visible column.
        MakeRowCurrentCell(view, nRow);
    }

    //----------------------------------------------------------------------------
    internal static unsafe void SelectRows(CConRowsView* view, int start, int finish, bool bSelect)
    {
        // Nothing happens when there is no grid.
        ConDataGridView pConDGView = GetRowsGridView(view);
        // Both ends must lie within 0 to RowCount - 1; if either end is out of range, the whole
        // request is ignored.
        if (null != pConDGView &&
            start >= 0 && start < pConDGView.RowCount &&
            finish >= 0 && finish < pConDGView.RowCount)
        {
            // Selects or deselects from start to finish according to bSelect.
            pConDGView.SelectRange(start, finish, bSelect);
        }
    }
}
