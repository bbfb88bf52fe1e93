/*
 * Helpers behind a grid-based rows view (CConRowsView) that sits in a frame and reads a document
 * holding a recordset. The helpers cover collapse and column commands, printing and print preview,
 * edit-state tracking, a per-row field cache, and MFC-style typed arrays that write or read their
 * count and then their elements through a CArchive. Objects are reached through raw pointers at
 * fixed byte offsets. The view's window handle is at offset 32, its document at 84, and the
 * document's recordset at 84 of the document. The view also keeps a byte flag at 272, a preview
 * flag at 273 and an edited-row index at 280. The same offsets recur across methods, so a layout
 * change has to be applied everywhere. An ANSI-to-wide conversion buffer with a 128-character
 * inline store, and the error helpers it throws through, complete the set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ConDataGrid;
using Microsoft.VisualC.MFC;

internal partial class Module1
{
    /// <summary>
    /// Repeats a collapse command chosen by the parent frame's dialog control ID. ID 26078 behaves
    /// like OnCollapseEmptyColumns, 26079 like OnCollapseAll, and 26080 like OnCollapseAllReverse.
    /// Any other ID returns without doing anything.
    /// </summary>
    internal static unsafe void OnRepeatCollapseCommand(CConRowsView* e)
    {
        uint num = GetDlgCtrlID((CConRowsFrame*)CWnd_GetParentFrame((CWnd*)e));
        if (num != 26078u)
        {
            if (num != 26079u)
            {
                if (num != 26080u)
                {
                    return;
                }
                bool enable = true;
                // Every collapse handler reads the byte at offset 272 the same way: a nonzero
                // value turns the enable argument to false.
                byte* ptr = (byte*)e + 272;
                if (*ptr != 0)
                {
                    enable = false;
                }
                EnableCollapseAll(e, true, enable);
            }
            else
            {
                bool enable2 = true;
                byte* ptr2 = (byte*)e + 272;
                if (*ptr2 != 0)
                {
                    enable2 = false;
                }
                EnableCollapseAll(e, false, enable2);
            }
        }
        else
        {
            bool enable3 = true;
            byte* ptr3 = (byte*)e + 272;
            if (*ptr3 != 0)
            {
                enable3 = false;
            }
            EnableCollapseEmptyColumn(e, enable3);
        }
    }

    /// <summary>
    /// Calls EnableCollapseEmptyColumn with enable set to false when the byte at offset 272 is
    /// nonzero, and true otherwise.
    /// </summary>
    internal static unsafe void OnCollapseEmptyColumns(CConRowsView* e)
    {
        bool enable = true;
        byte* ptr = (byte*)e + 272;
        if (*ptr != 0)
        {
            enable = false;
        }
        EnableCollapseEmptyColumn(e, enable);
    }

    /// <summary>
    /// Same as OnCollapseAllReverse except that the first flag passed to EnableCollapseAll is
    /// false.
    /// </summary>
    internal static unsafe void OnCollapseAll(CConRowsView* e)
    {
        bool enable = true;
        byte* ptr = (byte*)e + 272;
        if (*ptr != 0)
        {
            enable = false;
        }
        EnableCollapseAll(e, false, enable);
    }

    internal static unsafe void OnCollapseAllReverse(CConRowsView* e)
    {
        bool enable = true;
        byte* ptr = (byte*)e + 272;
        if (*ptr != 0)
        {
            enable = false;
        }
        EnableCollapseAll(e, true, enable);
    }

    internal static unsafe void OnShowActiveColumns(CConRowsView* e)
    {
        ShowActiveColumns(e, true);
    }

    internal static unsafe void OnShowEmptyColumns(CConRowsView* e)
    {
        ShowEmptyColumns(e, true);
    }

    internal static unsafe void OnSetDataGridLayout(CConRowsView* e)
    {
        SetDataGridLayout(e);
    }

    internal static unsafe void PopulateColorCombo(CComboColor* e)
    {
        CColorListBox_PopulateList((CAcUiComboBox*)e);
    }

    /// <summary>
    /// Bit 0 of the mode word at offset 24 of the archive selects the direction: clear means store,
    /// set means load. When storing, the count at offset 8 is written. When loading, the count is
    /// read and the array is resized first, so the buffer pointer at offset 4 has room before the
    /// elements are read into it.
    /// </summary>
    internal static unsafe void CSortInfoArray_Serialize(CSortInfoArray* e, CArchive* ar)
    {
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            CArchive_WriteCount(ar, (uint)(*(int*)((byte*)e + 8)));
        }
        else
        {
            uint num = CArchive_ReadCount(ar);
            CSortInfoArray_SetSize(e, (int)num, -1);
        }
        SerializeSortInfoElements(ar, (CSortInfo*)(*(int*)((byte*)e + 4)), *(int*)((byte*)e + 8));
    }

    /// <summary>
    /// Moves the elements as raw 8-byte blocks. Each chunk is capped at 268435455 elements so that
    /// chunk*8 (at most 0x7FFFFFF8) fits the uint byte count. For example, nCount 3 is moved in one
    /// 24-byte call. A short read throws an archive exception. A null buffer with a nonzero count
    /// throws before any I/O.
    /// </summary>
    internal static unsafe void SerializeSortInfoElements(CArchive* ar, CSortInfo* pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            uint num = (uint)nCount;
            CSortInfo* ptr = pElements;
            if ((uint)nCount > 0u)
            {
                do
                {
                    uint num3;
                    if (num < 268435455u)
                    {
                        num3 = num;
                    }
                    else
                    {
                        num3 = 268435455u;
                    }
                    CArchive_Write(ar, (void*)ptr, num3 * 8u);
                    num -= num3;
                    ptr = (CSortInfo*)((byte*)ptr + num3 * 8u);
                }
                while (num > 0u);
            }
        }
        else
        {
            uint num4 = (uint)nCount;
            CSortInfo* ptr2 = pElements;
            if ((uint)nCount > 0u)
            {
                uint num5;
                uint num6;
                do
                {
                    if (num4 < 268435455u)
                    {
                        num5 = num4;
                    }
                    else
                    {
                        num5 = 268435455u;
                    }
                    num6 = num5 * 8u;
                    if (CArchive_Read(ar, (void*)ptr2, num6) != num6)
                    {
                        AfxThrowArchiveException(3, null);
                        return;
                    }
                    num4 -= num5;
                    ptr2 = (CSortInfo*)((byte*)ptr2 + num5 * 8u);
                }
                while (num4 > 0u);
            }
        }
    }

    /// <summary>
    /// Turns GetLastError into an HRESULT and throws it through AtlThrow. Values that are zero or
    /// negative as int are passed unchanged. Positive codes keep their low 16 bits and are OR-ed
    /// with 0x80070000, so error 122 becomes 0x8007007A.
    /// </summary>
    internal static void ThrowLastError()
    {
        uint lastError = GetLastError();
        uint hr;
        if ((int)lastError <= 0)
        {
            hr = lastError;
        }
        else
        {
            hr = ((lastError & 65535u) | 2147942400u);
        }
        AtlThrow((int)hr);
    }

    /// <summary>
    /// Stores the field count at offset 4, clamping a negative count to 0 (for example, -3 becomes
    /// 0). It then resizes both string arrays, the field values at offset 8 and the cached values
    /// at offset 28, to that same length.
    /// </summary>
    internal static unsafe void CRowDataCache_SetFieldCount(CRowDataCache* e, int nFieldCount)
    {
        int num;
        if (nFieldCount < 0)
        {
            num = 0;
        }
        else
        {
            num = nFieldCount;
        }
        int num2 = num;
        *(int*)((byte*)e + 4) = num2;
        CStringFieldArray_SetSize((CStringFieldArray*)((byte*)e + 8), num2, -1);
        CStringFieldArray_SetSize((CStringFieldArray*)((byte*)e + 28), *(int*)((byte*)e + 4), -1);
    }

    /// <summary>
    /// The array at offset 28 keeps its data pointer at 32 and its size at 36, and each element is
    /// a 4-byte CStringT. An index outside 0..size-1 is ignored without error.
    /// </summary>
    internal static unsafe void CRowDataCache_SetCachedValue(CRowDataCache* e, int nField, ATL.CStringT* val)
    {
        if (nField >= 0 && nField < *(int*)((byte*)e + 36))
        {
            if (nField < *(int*)((byte*)e + 28 + 8))
            {
                CStringT_Assign((ATL.CStringT*)(*(int*)((byte*)e + 28 + 4) + nField * 4), val);
                return;
            }
            AfxThrowInvalidArgException();
        }
    }

    /// <summary>
    /// Copies the cached string at nField into val and returns true. For an out-of-range index it
    /// returns false and leaves val untouched.
    /// </summary>
    internal static unsafe bool CRowDataCache_GetCachedValue(CRowDataCache* e, int nField, ATL.CStringT* val)
    {
        if (nField >= 0 && nField < *(int*)((byte*)e + 36))
        {
            if (nField < *(int*)((byte*)e + 28 + 8))
            {
                CStringT_Assign(val, (ATL.CStringT*)(*(int*)((byte*)e + 28 + 4) + nField * 4));
                return true;
            }
            AfxThrowInvalidArgException();
        }
        return false;
    }

    /// <summary>
    /// Same as SetCachedValue but for the field-value array at offset 8, which keeps its data
    /// pointer at 12 and its size at 16.
    /// </summary>
    internal static unsafe void CRowDataCache_SetFieldValue(CRowDataCache* e, int nField, ATL.CStringT* val)
    {
        if (nField >= 0 && nField < *(int*)((byte*)e + 16))
        {
            if (nField < *(int*)((byte*)e + 8 + 8))
            {
                CStringT_Assign((ATL.CStringT*)(*(int*)((byte*)e + 8 + 4) + nField * 4), val);
                return;
            }
            AfxThrowInvalidArgException();
        }
    }

    /// <summary>
    /// Returns false without touching val when nField is outside the field-value array.
    /// </summary>
    internal static unsafe bool CRowDataCache_GetFieldValue(CRowDataCache* e, int nField, ATL.CStringT* val)
    {
        if (nField >= 0 && nField < *(int*)((byte*)e + 16))
        {
            if (nField < *(int*)((byte*)e + 8 + 8))
            {
                CStringT_Assign(val, (ATL.CStringT*)(*(int*)((byte*)e + 8 + 4) + nField * 4));
                return true;
            }
            AfxThrowInvalidArgException();
        }
        return false;
    }

    /// <summary>
    /// The cached row index sits at offset 0. A negative stored index never matches, so -1 reads as
    /// "no row cached". For example, stored 4 with query 4 returns true, while stored -1 with query
    /// -1 returns false.
    /// </summary>
    internal static unsafe bool CRowDataCache_IsCachedRow(CRowDataCache* e, int nRowIndex)
    {
        int num;
        int num2 = *(int*)e;
        if (num2 >= 0 && num2 == nRowIndex)
        {
            num = 1;
        }
        else
        {
            num = 0;
        }
        return (byte)num != 0;
    }

    internal static unsafe void CWinFormsView_OnDraw(CWinFormsView* e, CDC* dc)
    {
    }

    internal static unsafe void CWinFormsControlHost_OnMessage(CWinFormsControlHost* e)
    {
        CWnd_OnWndMsg((CWnd*)e);
    }

    /// <summary>
    /// Allocates 380 bytes and runs the constructor on them. If the constructor throws, flag stays
    /// false and the finally block frees the raw memory. A null allocation yields null instead of
    /// throwing.
    /// </summary>
    internal static unsafe CObject* CConRowsView_CreateObject()
    {
        CConRowsView* ptr = (CConRowsView*)CObject_operator_new(380U);
        bool flag = false;
        CConRowsView* result;
        try
        {
            if (ptr != null)
            {
                result = CConRowsView_ctor(ptr);
                flag = true;
            }
            else
            {
                result = null;
                flag = true;
            }
        }
        finally
        {
            if (!flag)
            {
                ___CxxCallUnwindDelDtor((delegate*<void*, void>)(&CObject_operator_delete), (void*)ptr);
            }
        }
        return (CObject*)result;
    }

    internal static unsafe CRuntimeClass* CConRowsView_GetRuntimeClass()
    {
        return CConRowsView_GetThisClass();
    }

    /// <summary>
    /// Returns null when the view has no document, or when the document has no recordset.
    /// </summary>
    internal static unsafe CConRecordset* GetRecordset(CConRowsView* e)
    {
        CConRowsDoc* val = (CConRowsDoc*)(*(int*)((byte*)e + 84));
        if (val != null)
        {
            return (CConRecordset*)(*(int*)((byte*)val + 84));
        }
        return null;
    }

    /// <summary>
    /// Stores the recordset and the path pointer (at document offset 88) in the view's document,
    /// then updates all of that document's views. Returns false, changing nothing, when the view
    /// has no document.
    /// </summary>
    internal static unsafe bool SetRecordset(CConRowsView* e, CConRecordset* pRecordset, CAsePath* pPath)
    {
        CConRowsDoc* ptr = (CConRowsDoc*)(*(int*)((byte*)e + 84));
        if (ptr == null)
        {
            return false;
        }
        CConRowsDoc_SetRecordset(ptr, pRecordset);
        *(int*)((byte*)ptr + 88) = (int)pPath;
        CDocument_UpdateAllViews((CDocument*)ptr, null, 0, null);
        return true;
    }

    /// <summary>
    /// Tells the parent frame the view changed before refreshing the grid.
    /// </summary>
    internal static unsafe void OnUpdate(CConRowsView* e, CView* pSender, int lHint, CObject* pHint)
    {
        CConRowsFrame_OnViewChanged((CConRowsFrame*)CWnd_GetParentFrame((CWnd*)e));
        RefreshGridView(e);
    }

    /// <summary>
    /// Sets up the grid first, and loads rows only when the document already holds a recordset.
    /// </summary>
    internal static unsafe void OnInitialUpdate(CConRowsView* e)
    {
        InitializeGridView(e);
        CConRowsDoc* val = (CConRowsDoc*)(*(int*)((byte*)e + 84));
        if (val != null && *(int*)((byte*)val + 84) != 0)
        {
            LoadGridRows(e);
        }
    }

    /// <summary>
    /// Sends WM_COMMAND with ID 26112 synchronously to the view window, then marks the event
    /// handled. If an earlier handler already set Handled, it does nothing.
    /// </summary>
    internal static unsafe void OnGridActionRequested(CConRowsView* o, object sender, HandledEventArgs e)
    {
        if (!e.Handled)
        {
            SendMessageW(*(int*)((byte*)o + 32), 273u, 26112u, 0);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Row and record indexes are identical here. Any negative row maps to -1.
    /// </summary>
    internal static unsafe int RecordIndexFromRow(CConRowsView* e, int rowIndex)
    {
        if (rowIndex < 0)
        {
            return -1;
        }
        return rowIndex;
    }

    /// <summary>
    /// Takes the edited-row index from offset 280 and resets it to -1 before invalidating. The
    /// repaint happens only when a grid exists and the old index lies in 0..RowCount-1.
    /// </summary>
    internal static unsafe void InvalidateEditedRow(CConRowsView* e)
    {
        int num = *(int*)((byte*)e + 280);
        *(int*)((byte*)e + 280) = -1;
        if (num != -1)
        {
            ConDataGridView val = CConRowsView_DataGridView(e);
            if (val != null)
            {
                if (num >= 0)
                {
                    if (num < ((DataGridView)val).RowCount)
                    {
                        ((DataGridView)val).InvalidateRow(num);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Index equal to the record count means the new-record row. For example, with 10 records,
    /// index 10 sets *bNew to 1 and returns true, index 9 sets it to 0, and index 11 returns false.
    /// *bNew is written only when the method returns true.
    /// </summary>
    internal static unsafe bool IsValidRecordIndex(CConRowsView* e, int recIndex, bool* bNew)
    {
        if (GetRecordset(e) == null)
        {
            return false;
        }
        int num = GetRecordCount(e);
        if (recIndex >= 0)
        {
            if (recIndex <= num)
            {
                int num2;
                if (recIndex == num)
                {
                    num2 = 1;
                }
                else
                {
                    num2 = 0;
                }
                *(sbyte*)bNew = (sbyte)num2;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reports editing if an edited row is recorded at offset 280 (value 0 or more), or if the
    /// grid's current cell is in edit mode.
    /// </summary>
    internal static unsafe bool IsEditing(CConRowsView* e)
    {
        int num;
        if (*(int*)((byte*)e + 280) < 0)
        {
            num = 0;
        }
        else
        {
            num = 1;
        }
        if ((byte)num != 0)
        {
            return true;
        }
        ConDataGridView obj = CConRowsView_DataGridView(e);
        if (obj == null)
        {
            return false;
        }
        DataGridViewCell val = ((DataGridView)obj).CurrentCell;
        if (val == null)
        {
            return false;
        }
        return val.IsInEditMode;
    }

    /// <summary>
    /// Returns true when nothing is being edited or no grid exists. Otherwise it ends the grid edit
    /// and validates the current row. It then returns true only if the field at offset 280 has
    /// become negative, that is, no row is still marked as edited.
    /// </summary>
    internal static unsafe bool EndEditing(CConRowsView* e)
    {
        if (IsEditing(e))
        {
            ConDataGridView val = CConRowsView_DataGridView(e);
            if (val == null)
            {
                return true;
            }
            ((DataGridView)val).EndEdit();
            val.ValidateCurrentRow();
            int num;
            if (*(int*)((byte*)e + 280) < 0)
            {
                num = 0;
            }
            else
            {
                num = 1;
            }
            return (byte)((byte)num == 0 ? 1 : 0) != 0;
        }
        return true;
    }

    /// <summary>
    /// Raises the byte at offset 274 for the duration of the views update and clears it afterwards.
    /// If the update throws, the byte stays set.
    /// </summary>
    internal static unsafe void RefreshViewLocked(CConRowsView* e)
    {
        *(sbyte*)((byte*)e + 274) = 1;
        CView_UpdateAllViews((CView*)e);
        *(sbyte*)((byte*)e + 274) = 0;
    }

    /// <summary>
    /// Toggles print preview using the byte at offset 273. When preview is on, it clears the flag,
    /// restores docking, destroys the window handle kept at offset 192 and zeroes that field. When
    /// preview is off, it changes docking, sets the flag and starts the preview with a newly
    /// allocated preview state.
    /// </summary>
    internal static unsafe void OnFilePrintPreview(CConRowsView* e)
    {
        CConRowsFrame* val;
        CPrintPreviewState* val2;
        if (*((byte*)e + 273) != 0)
        {
            CConRowsFrame* frame = (CConRowsFrame*)CWnd_GetParentFrame((CWnd*)e);
            *(sbyte*)((byte*)e + 273) = 0;
            if (frame != null)
            {
                CConRowsFrame_EnableDocking(frame, false, true);
            }
            uint num = (uint)(*(int*)((byte*)e + 192));
            if (num != 0u)
            {
                DestroyPreviewWindow(num);
            }
            *(int*)((byte*)e + 192) = 0;
        }
        else
        {
            val = (CConRowsFrame*)CWnd_GetParentFrame((CWnd*)e);
            if (val != null)
            {
                CConRowsFrame_EnableDocking(val, true, false);
            }
            *(sbyte*)((byte*)e + 273) = 1;
            CPrintPreviewState* val3 = (CPrintPreviewState*)CObject_operator_new(24U);
            bool flag = false;
            try
            {
                if (val3 != null)
                {
                    val2 = CPrintPreviewState_ctor(val3);
                    flag = true;
                }
                else
                {
                    val2 = null;
                    flag = true;
                }
            }
            finally
            {
                if (!flag)
                {
                    OperatorDelete((void*)val3);
                }
            }
            // If the preview cannot start, it shows a message and undoes every step taken above:
            // it clears the flag, restores docking and deletes the preview state it allocated.
            if (CView_DoPrintPreview(e, 30723u, (CView*)e, CPreviewView_GetThisClass(), val2) == 0)
            {
                ConDlgMessageBox(0, 61705u, 0u, 0u);
                *(sbyte*)((byte*)e + 273) = 0;
                if (val != null)
                {
                    CConRowsFrame_EnableDocking(val, false, true);
                }
                OperatorDelete((void*)val2);
            }
        }
    }

    /// <summary>
    /// Runs the base end-of-preview first. Docking is restored only when the preview flag is
    /// already clear. Grid print state is torn down only if printing was initialized.
    /// </summary>
    internal static unsafe void OnEndPrintPreview(CConRowsView* e, CDC* pDC, CPrintInfo* pInfo)
    {
        CView_OnEndPrintPreview((CView*)e, pDC, pInfo);
        CConRowsFrame* val = (CConRowsFrame*)CWnd_GetParentFrame((CWnd*)e);
        if (*((byte*)e + 273) == 0 && val != null)
        {
            CConRowsFrame_EnableDocking(val, false, true);
        }
        // The WinForms control site pointer is at offset 172. The hosted control is cast to
        // ConDataGridControl, and the grid view is taken from it.
        CWinFormsControlSite* ptr = (CWinFormsControlSite*)(*(int*)((byte*)e + 172));
        Control val2 = null;
        if (ptr != null)
        {
            val2 = PointWinFormToControl(ptr);
        }
        ConDataGridControl obj = (ConDataGridControl)val2;
        ConDataGridView obj2;
        if (obj == null)
        {
            obj2 = null;
        }
        else
        {
            obj2 = obj.GetGridViewControl();
        }
        if (obj2 != null && obj2.IsPrintInit)
        {
            obj2.TermPrint();
        }
    }

    /// <summary>
    /// Draws one page with the grid's own printer. The int at pInfo offset 16 is set to 1 only when
    /// a grid exists, printing is initialized, the page number at offset 20 is within NumPages, and
    /// DrawPage succeeds. In every other case it is set to 0.
    /// </summary>
    internal static unsafe void OnPrint(CConRowsView* e, CDC* pDC, CPrintInfo* pInfo)
    {
        CWinFormsControlSite* ptr = (CWinFormsControlSite*)(*(int*)((byte*)e + 172));
        Control val = null;
        if (ptr != null)
        {
            val = PointWinFormToControl(ptr);
        }
        ConDataGridControl obj = (ConDataGridControl)val;
        ConDataGridView obj2;
        if (obj == null)
        {
            obj2 = null;
        }
        else
        {
            obj2 = obj.GetGridViewControl();
        }
        if (obj2 == null)
        {
            *(int*)((byte*)pInfo + 16) = 0;
            return;
        }
        if (obj2.IsPrintInit)
        {
            int numPages = obj2.NumPages;
            bool flag = true;
            // The comparison is unsigned, so a page number above NumPages is rejected and no
            // drawing is attempted.
            if ((uint)(*(int*)((byte*)pInfo + 20)) <= (uint)numPages)
            {
                int num = 0;
                if (pDC != null)
                {
                    num = *(int*)((byte*)pDC + 4);
                }
                IntPtr hdc = new IntPtr(num);
                Graphics graphics = Graphics.FromHdc(hdc);
                graphics.PageUnit = GraphicsUnit.Pixel;
                CRect* val3 = (CRect*)((byte*)pInfo + 36);
                // The rectangle at pInfo offset 36 holds left, top, right and bottom. For example,
                // (10,20,810,1020) becomes Rectangle(10,20,800,1000).
                int height = *(int*)((byte*)val3 + 12) - *(int*)((byte*)val3 + 4);
                CRect* val4 = (CRect*)((byte*)pInfo + 36);
                Rectangle rect = new Rectangle(*(int*)((byte*)pInfo + 36), *(int*)((byte*)pInfo + 40), *(int*)((byte*)val4 + 8) - *(int*)val4, height);
                if (graphics != null)
                {
                    try
                    {
                        // Passes true for the last argument when the int at pInfo offset 8 equals
                        // 1. Any exception thrown by DrawPage counts as failure, and the Graphics
                        // object is always disposed.
                        flag = obj2.DrawPage(graphics, rect, *(int*)((byte*)pInfo + 20), *(int*)((byte*)pInfo + 8) == 1);
                    }
                    catch (Exception)
                    {
                        flag = false;
                    }
                    finally
                    {
                        graphics.Dispose();
                    }
                }
                else
                {
                    flag = false;
                }
            }
            if ((uint)(*(int*)((byte*)pInfo + 20)) <= (uint)numPages && flag)
            {
                *(int*)((byte*)pInfo + 16) = 1;
                return;
            }
            *(int*)((byte*)pInfo + 16) = 0;
            return;
        }
        *(int*)((byte*)pInfo + 16) = 0;
    }

    internal static unsafe void OnEndPrinting(CConRowsView* e, CDC* pDC)
    {
    }

    /// <summary>
    /// Leaves the event unhandled when CommitEdit fails, so later handlers still see it.
    /// </summary>
    internal static unsafe void OnGridCommitRequested(CConRowsView* o, object sender, HandledEventArgs e)
    {
        if (!e.Handled && CommitEdit(o))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Accepts only a valid column and an order other than None. It maps Ascending to 0 and
    /// anything else to 1, then posts message 1025 (WM_USER+1) with the order in wParam and the
    /// column in lParam. Because the message is posted, the sort runs after this event returns.
    /// </summary>
    internal static unsafe void OnUserSortingOnColumn(CConRowsView* o, object sender, UserSortingOnColumnEventArgs e)
    {
        if (!((HandledEventArgs)e).Handled)
        {
            ConDataGridView val = CConRowsView_DataGridView(o);
            if (val != null)
            {
                if (e.IndexOfColumnSorted >= 0 && e.IndexOfColumnSorted < ((DataGridView)val).ColumnCount && e.SortOrder != SortOrder.None)
                {
                    int num = e.IndexOfColumnSorted;
                    int num2;
                    if (e.SortOrder != SortOrder.Ascending)
                    {
                        num2 = 1;
                    }
                    else
                    {
                        num2 = 0;
                    }
                    CSortInfo.SORTORDER wParam = (CSortInfo.SORTORDER)num2;
                    PostMessageW(*(int*)((byte*)o + 32), 1025u, (uint)(int)wParam, num);
                    ((HandledEventArgs)e).Handled = true;
                }
            }
        }
    }

    /// <summary>
    /// Frees the GCHandle whose value is stored in the first int, then zeroes that int.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe void GcRootHandle_Free(GcRootHandle* e)
    {
        IntPtr ptr = new IntPtr(*(int*)e);
        GCHandle gCHandle = (GCHandle)ptr;
        gCHandle.Free();
        *(int*)e = 0;
    }

    /// <summary>
    /// Creates the proxy lazily. The first call wraps pNativeTarget and stores the proxy as the
    /// target of the GCHandle at offset 4. Later calls return that same proxy and ignore
    /// pNativeTarget.
    /// </summary>
    internal static unsafe CConRowsView.delegate_proxy_type GetDelegateProxy(msclr.delegate_map.@internal.delegate_proxy_factory* e, CConRowsView* pNativeTarget)
    {
        GCHandle handle = (GCHandle)new IntPtr(*(int*)((byte*)e + 4));
        if (handle.Target == null)
        {
            CConRowsView.delegate_proxy_type result = new CConRowsView.delegate_proxy_type(pNativeTarget);
            handle.Target = result;
        }
        return (CConRowsView.delegate_proxy_type)handle.Target;
    }

    /// <summary>
    /// Frees the buffer only when it is heap memory, that is, when the pointer differs from the
    /// inline buffer that starts at offset 4.
    /// </summary>
    internal static unsafe void CA2W_Free(ATL.CA2W* e)
    {
        char* s = (char*)(*(int*)e);
        if (s != (char*)((byte*)e + 4))
        {
            free((void*)s);
        }
    }

    [DebuggerStepThrough]
    internal static unsafe void AutoGcRootHandle_Free(AutoGcRootHandle* e)
    {
        IntPtr ptr = new IntPtr(*(int*)e);
        GCHandle gCHandle = (GCHandle)ptr;
        gCHandle.Free();
        *(int*)e = 0;
    }

    /// <summary>
    /// Converts psz into the wide buffer at offset 0, and a null psz gives a null pointer. The
    /// length counts the terminator, so "abc" converts 4 units. A failure with error 122
    /// (insufficient buffer) triggers a size query, a regrow and one retry. Any other failure, or a
    /// failed retry, throws through ThrowLastError.
    /// </summary>
    internal static unsafe void CA2W_Init(ATL.CA2W* e, sbyte* psz, uint nCodePage)
    {
        if (psz == null)
        {
            *(int*)e = 0;
            return;
        }
        int num = lstrlenA(psz) + 1;
        AllocateConversionBuffer((char**)e, num, (char*)((byte*)e + 4), 128);
        if (0 != MultiByteToWideChar(nCodePage, 0u, psz, num, *(char**)e, num))
        {
            return;
        }
        if (GetLastError() == 122u)
        {
            int num2 = MultiByteToWideChar(nCodePage, 0u, psz, num, null, 0);
            AllocateConversionBuffer((char**)e, num2, (char*)((byte*)e + 4), 128);
            if (0 != MultiByteToWideChar(nCodePage, 0u, psz, num, *(char**)e, num2))
            {
                return;
            }
        }
        ThrowLastError();
    }

    /// <summary>
    /// Same count-then-elements scheme as the other array serializers. On load, the array is
    /// resized before its strings are read.
    /// </summary>
    internal static unsafe void CStringFieldArray_Serialize(CStringFieldArray* e, CArchive* ar)
    {
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            CArchive_WriteCount(ar, (uint)(*(int*)((byte*)e + 8)));
        }
        else
        {
            uint num = CArchive_ReadCount(ar);
            CStringFieldArray_SetSize(e, (int)num, -1);
        }
        SerializeStringElements(ar, (ATL.CStringT*)(*(int*)((byte*)e + 4)), *(int*)((byte*)e + 8));
    }

    /// <summary>
    /// Column-info counterpart of the same scheme, using 24-byte elements.
    /// </summary>
    internal static unsafe void CColumnInfoArray_Serialize(CColumnInfoArray* e, CArchive* ar)
    {
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            CArchive_WriteCount(ar, (uint)(*(int*)((byte*)e + 8)));
        }
        else
        {
            uint num = CArchive_ReadCount(ar);
            CColumnInfoArray_SetSize(e, (int)num, -1);
        }
        SerializeColumnInfoElements(ar, (tagCColumnInfo*)(*(int*)((byte*)e + 4)), *(int*)((byte*)e + 8));
    }

    /// <summary>
    /// Bounds-checked access to 8-byte elements. An index outside 0..size-1 throws an
    /// invalid-argument exception.
    /// </summary>
    internal static unsafe CSortInfo* CSortInfoArray_ElementAt(CSortInfoArray* e, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *(int*)((byte*)e + 8))
        {
            return (CSortInfo*)(nIndex * 8 + *(int*)((byte*)e + 4));
        }
        AfxThrowInvalidArgException();
        return null;
    }

    internal static unsafe CSortInfo* CSortInfoArray_GetAt(CSortInfoArray* e, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *(int*)((byte*)e + 8))
        {
            return (CSortInfo*)(nIndex * 8 + *(int*)((byte*)e + 4));
        }
        AfxThrowInvalidArgException();
        return null;
    }

    internal static unsafe int CIntArray_GetSize(CIntArray* e)
    {
        return *(int*)((byte*)e + 8);
    }

    internal static unsafe int* CIntArray_ElementAt(CIntArray* e, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *(int*)((byte*)e + 8))
        {
            return (int*)(nIndex * 4 + *(int*)((byte*)e + 4));
        }
        AfxThrowInvalidArgException();
        return null;
    }

    /// <summary>
    /// On load, the array is resized to the stored count before SerializeIntElements fills it.
    /// </summary>
    internal static unsafe void CIntArray_Serialize(CIntArray* e, CArchive* ar)
    {
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            CArchive_WriteCount(ar, (uint)(*(int*)((byte*)e + 8)));
        }
        else
        {
            uint num = CArchive_ReadCount(ar);
            CIntArray_SetSize(e, (int)num, -1);
        }
        SerializeIntElements(ar, (int*)(*(int*)((byte*)e + 4)), *(int*)((byte*)e + 8));
    }

    /// <summary>
    /// Points *ppBuff at storage for nLength wide chars, reusing the fixed buffer whenever nLength
    /// is at most nFixedBufferLength. If the current buffer is on the heap, it is regrown with
    /// _recalloc or freed back to the fixed buffer. If it is the fixed buffer, calloc is used only
    /// for larger lengths. Bad arguments throw E_INVALIDARG, and an allocation failure throws
    /// E_OUTOFMEMORY.
    /// </summary>
    internal static unsafe void AllocateConversionBuffer(char** ppBuff, int nLength, char* pszFixedBuffer, int nFixedBufferLength)
    {
        if (ppBuff == null)
        {
            AtlThrow(-2147024809);
        }
        if (nLength < 0)
        {
            AtlThrow(-2147024809);
        }
        if (pszFixedBuffer == null)
        {
            AtlThrow(-2147024809);
        }
        char* ptr = *ppBuff;
        if (ptr != pszFixedBuffer)
        {
            if (nLength > nFixedBufferLength)
            {
                char* ptr2 = (char*)_recalloc((void*)ptr, (uint)nLength, 2u);
                if (ptr2 == null)
                {
                    AtlThrow(-2147024882);
                }
                *ppBuff = ptr2;
            }
            else
            {
                free((void*)ptr);
                *ppBuff = pszFixedBuffer;
            }
        }
        else if (nLength > nFixedBufferLength)
        {
            *ppBuff = (char*)calloc((uint)nLength, 2u);
        }
        else
        {
            *ppBuff = pszFixedBuffer;
        }
        if (*ppBuff == null)
        {
            AtlThrow(-2147024882);
        }
    }

    /// <summary>
    /// Same chunked raw copy as the 8-byte version. The cap of 536870911 ints keeps chunk*4 below
    /// 2^31.
    /// </summary>
    internal static unsafe void SerializeIntElements(CArchive* ar, int* pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            uint num = (uint)nCount;
            int* ptr = pElements;
            if ((uint)nCount > 0u)
            {
                do
                {
                    uint num3;
                    if (num < 536870911u)
                    {
                        num3 = num;
                    }
                    else
                    {
                        num3 = 536870911u;
                    }
                    CArchive_Write(ar, (void*)ptr, num3 * 4u);
                    num -= num3;
                    ptr = (int*)((byte*)ptr + num3 * 4u);
                }
                while (num > 0u);
            }
        }
        else
        {
            uint num4 = (uint)nCount;
            int* ptr2 = pElements;
            if ((uint)nCount > 0u)
            {
                uint num5;
                uint num6;
                do
                {
                    if (num4 < 536870911u)
                    {
                        num5 = num4;
                    }
                    else
                    {
                        num5 = 536870911u;
                    }
                    num6 = num5 * 4u;
                    if (CArchive_Read(ar, (void*)ptr2, num6) != num6)
                    {
                        AfxThrowArchiveException(3, null);
                        return;
                    }
                    num4 -= num5;
                    ptr2 = (int*)((byte*)ptr2 + num6);
                }
                while (num4 > 0u);
            }
        }
    }

    /// <summary>
    /// Grows the array to nIndex+1 when needed; for example, index 5 on a 3-element array resizes
    /// it to 6. It then copies the 24-byte element field by field: two strings by assignment, and
    /// the ints and the byte at offsets 8 to 20 directly.
    /// </summary>
    internal static unsafe void CColumnInfoArray_SetAtGrow(CColumnInfoArray* e, int nIndex, tagCColumnInfo* newElement)
    {
        if (nIndex < 0)
        {
            AfxThrowInvalidArgException();
        }
        if (nIndex >= *(int*)((byte*)e + 8))
        {
            CColumnInfoArray_SetSize(e, nIndex + 1, -1);
        }
        tagCColumnInfo* ptr = (tagCColumnInfo*)(nIndex * 24 + *(int*)((byte*)e + 4));
        CStringT_Assign((ATL.CStringT*)ptr, (ATL.CStringT*)newElement);
        CStringT_Assign((ATL.CStringT*)((byte*)ptr + 4), (ATL.CStringT*)((byte*)newElement + 4));
        *(int*)((byte*)ptr + 8) = *(int*)((byte*)newElement + 8);
        *(int*)((byte*)ptr + 12) = *(int*)((byte*)newElement + 12);
        *((byte*)ptr + 16) = *((byte*)newElement + 16);
        *(int*)((byte*)ptr + 20) = *(int*)((byte*)newElement + 20);
    }

    /// <summary>
    /// Each 24-byte element is handled as two strings at offsets 0 and 4, then 16 raw bytes from
    /// offset 8. The cap of 89478485 elements keeps chunk*24 (0x7FFFFFF8) inside uint. On load, a
    /// short read of the raw part throws an archive exception.
    /// </summary>
    internal static unsafe void SerializeColumnInfoElements(CArchive* ar, tagCColumnInfo* pElements, int nCount)
    {
        if (nCount != 0 && pElements == null)
        {
            AfxThrowInvalidArgException();
        }
        if ((*(int*)((byte*)ar + 24) & 1) == 0)
        {
            uint num = (uint)nCount;
            tagCColumnInfo* ptr = pElements;
            if ((uint)nCount > 0u)
            {
                do
                {
                    uint num3;
                    if (num < 89478485u)
                    {
                        num3 = num;
                    }
                    else
                    {
                        num3 = 89478485u;
                    }
                    uint num4 = num3 * 24u;
                    for (uint i = 0u; i < num3; i++)
                    {
                        SerializeStringElements(ar, (ATL.CStringT*)(ptr + i), 2);
                        CArchive_Write(ar, (byte*)(ptr + i) + 8, 16u);
                    }
                    num -= num3;
                    ptr = (tagCColumnInfo*)((byte*)ptr + num4);
                }
                while (num > 0u);
            }
        }
        else
        {
            uint num5 = (uint)nCount;
            tagCColumnInfo* ptr2 = pElements;
            if ((uint)nCount > 0u)
            {
                uint num6;
                uint num7;
                do
                {
                    if (num5 < 89478485u)
                    {
                        num6 = num5;
                    }
                    else
                    {
                        num6 = 89478485u;
                    }
                    num7 = num6 * 24u;
                    for (uint i = 0u; i < num6; i++)
                    {
                        SerializeStringElements(ar, (ATL.CStringT*)(ptr2 + i), 2);
                        if (CArchive_Read(ar, (byte*)(ptr2 + i) + 8, 16u) != 16u)
                        {
                            AfxThrowArchiveException(3, null);
                            return;
                        }
                    }
                    num5 -= num6;
                    ptr2 = (tagCColumnInfo*)((byte*)ptr2 + num7);
                }
                while (num5 > 0u);
            }
        }
    }

    /// <summary>
    /// memmove_s results 0 and 80 (STRUNCATE in the CRT) are both accepted. Result 12 (ENOMEM)
    /// throws a memory exception, and any other code throws invalid-argument.
    /// </summary>
    internal static unsafe void CheckedMemmove(void* _S1, uint _S1max, void* _S2, uint _N)
    {
        switch (memmove_s(_S1, _S1max, _S2, _N))
        {
            case 0:
            case 80:
                return;
            case 12:
                AfxThrowMemoryException();
                return;
        }
        AfxThrowInvalidArgException();
    }

    internal static unsafe int CDWordArray_GetSize(CDWordArray* e)
    {
        return *(int*)((byte*)e + 8);
    }

    internal static unsafe CWnd* CWnd_SetActiveWindow(CWnd* e)
    {
        return CWnd_FromHandle(SetActiveWindow(*(int*)((byte*)e + 32)));
    }

    /// <summary>
    /// Empties both member arrays: the DWORD array at offset 0 and the string array at offset 20.
    /// </summary>
    internal static unsafe void CSelObjKeyValues_RemoveAll(tagCSelObjKeyValues* e)
    {
        CDWordArray_SetSize((CDWordArray*)e, 0, -1);
        CStringArray_SetSize((CStringArray*)((byte*)e + 20), 0, -1);
    }

    internal static unsafe AcDbDatabase* GetWorkingDatabase(AcDbHostApplicationServices* e)
    {
        return (AcDbDatabase*)(*(int*)((byte*)e + 8));
    }

    /// <summary>
    /// Posts WM_COMMAND with ID 26073 on every cell mouse event it receives, whatever the event
    /// arguments are.
    /// </summary>
    internal static unsafe void OnGridCellMouseEvent(CConRowsView* o, object sender, DataGridViewCellMouseEventArgs e)
    {
        PostMessageW(*(int*)((byte*)o + 32), 273u, 26073u, 0);
    }

    /// <summary>
    /// Releases the global memory handle only when it is nonzero. The stored handle is not cleared
    /// afterwards.
    /// </summary>
    internal static unsafe void GlobalMemoryBlock_Free(GlobalMemoryBlock* e)
    {
        uint num = (uint)(*(int*)e);
        if (num != 0u)
        {
            GlobalFree(num);
        }
    }

    internal static unsafe int* CIntArray_GetAt(CIntArray* e, int nIndex)
    {
        if (nIndex >= 0 && nIndex < *(int*)((byte*)e + 8))
        {
            return (int*)(nIndex * 4 + *(int*)((byte*)e + 4));
        }
        AfxThrowInvalidArgException();
        return null;
    }

    /// <summary>
    /// Closes the gap by moving the tail down and then shrinking the count. For example, with size
    /// 5, index 1 and count 2, the end is 3, so 8 bytes move from index 3 to index 1 and the size
    /// becomes 3. The checks num &gt;= nIndex and num &gt;= nCount catch int wrap-around in
    /// nIndex+nCount.
    /// </summary>
    internal static unsafe void CIntArray_RemoveAt(CIntArray* e, int nIndex, int nCount)
    {
        int num = nIndex + nCount;
        if (nIndex >= 0 && nCount >= 0)
        {
            int num2 = *(int*)((byte*)e + 8);
            if (num <= num2 && num >= nIndex && num >= nCount)
            {
                int num4 = num2 - num;
                if (num4 != 0)
                {
                    uint num5 = (uint)(num4 * 4);
                    int num6 = *(int*)((byte*)e + 4);
                    CheckedMemmove((void*)(nIndex * 4 + num6), num5, (void*)(num * 4 + num6), num5);
                }
                *(int*)((byte*)e + 8) = *(int*)((byte*)e + 8) - nCount;
                return;
            }
        }
        AfxThrowInvalidArgException();
    }

    /// <summary>
    /// The modified flag lives at CDocument offset 72 and is read and written as a raw int.
    /// </summary>
    internal static unsafe int CDocument_IsModified(CDocument* e)
    {
        return *(int*)((byte*)e + 72);
    }

    internal static unsafe void CDocument_SetModifiedFlag(CDocument* e, int bModified)
    {
        *(int*)((byte*)e + 72) = bModified;
    }

    internal static unsafe CRuntimeClass* CConRowsDoc_GetRuntimeClass()
    {
        return CConRowsDoc_GetThisClass();
    }

    internal static unsafe void CConRowsDoc_DeleteContents(CConRowsDoc* e)
    {
        CDocument_DeleteContents((CDocument*)e);
    }

    /// <summary>
    /// Normalizes the base result, so any nonzero value becomes 1.
    /// </summary>
    internal static unsafe int CConRowsDoc_OnNewDocument(CConRowsDoc* e)
    {
        int num;
        if (CDocument_OnNewDocument((CDocument*)e) != 0)
        {
            num = 1;
        }
        else
        {
            num = 0;
        }
        return num;
    }

    /// <summary>
    /// Returns a pointer to the string stored inside the document at offset 92; it is not a copy.
    /// </summary>
    internal static unsafe ATL.CStringT* CConRowsDoc_GetSourceName(CConRowsDoc* e)
    {
        return (ATL.CStringT*)((byte*)e + 92);
    }

    /// <summary>
    /// Sends WM_SETFONT with the font's handle taken from its offset 4, or 0 when pFont is null.
    /// </summary>
    internal static unsafe void CWnd_SetFont(CWnd* e, CFont* pFont, int bRedraw)
    {
        uint num;
        if (pFont == null)
        {
            num = 0u;
        }
        else
        {
            num = (uint)(*(int*)((byte*)pFont + 4));
        }
        SendMessageW(*(int*)((byte*)e + 32), 48u, num, bRedraw);
    }

    /// <summary>
    /// Sends CB_GETCURSEL, which returns the selected index, or CB_ERR (-1) when nothing is
    /// selected.
    /// </summary>
    internal static unsafe int CComboBox_GetCurSel(CComboBox* e)
    {
        return SendMessageW(*(int*)((byte*)e + 32), 327u, 0u, 0);
    }
}
