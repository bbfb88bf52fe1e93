/*
 * Mirrors native objects as explicit-layout structs, so managed code can read and write their
 * fields through pointers at fixed byte offsets. Each Size and FieldOffset must match the native
 * object, because a field at the wrong offset reads whatever bytes sit there. The types link
 * through pointer or int fields: the data view points to its rows frame and rows view, and the
 * rows view holds its document and row cache. The four small array structs share one 20-byte
 * header of vtable slot, data pointer and count at 0, 4 and 8. The one managed type,
 * delegate_proxy_type, holds a rows-view pointer and turns grid events into calls that pass that
 * pointer first.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ConDataGrid;
using Microsoft.VisualC.MFC;

// The product's native classes, with the fields the code reads at the offsets it reads them.

[StructLayout(LayoutKind.Explicit, Size = 192)]
internal unsafe struct CConDataView
{
    /// <summary>
    /// Values follow declaration order from 0, so eLink is 0 and eLinkAndLabel is 2; reordering the
    /// names changes the number each one maps to.
    /// </summary>
    internal enum eLinkMode { eLink, eLabel, eLinkAndLabel }
    internal enum eSelectType { eSelectAll, eSelectFirst, eSelectLast, eSelectNext, eSelectPrevious, eSelectRange, eSelectFind }

    [FieldOffset(0)] internal int vfptr;
    /// <summary>
    /// The three pointer slots sit 8 bytes apart at 160, 168 and 176, and the two flags follow at
    /// 184 and 185, all inside the 192-byte Size.
    /// </summary>
    [FieldOffset(160)] internal CConRowsFrame* m_pRowsFrame;
    [FieldOffset(168)] internal CConRowsView* m_pRowsView;
    [FieldOffset(176)] internal AcDbDatabase* m_pDataViewDatabase;
    [FieldOffset(184)] internal bool m_bDocked;
    [FieldOffset(185)] internal bool m_bWasFloating;
}

[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct CConDataViewManager
{
    [FieldOffset(0)] internal int vfptr;
}

[StructLayout(LayoutKind.Explicit, Size = 616)]
internal unsafe struct CConRowsFrame
{
    [FieldOffset(0)] internal int vfptr;
    /// <summary>
    /// Both combo boxes are embedded by value, 84 bytes apart at 428 and 512, and the flags start
    /// 84 bytes later at 596, so each CComboBox must fit in 84 bytes.
    /// </summary>
    [FieldOffset(232)] internal CFont* m_pFont;
    [FieldOffset(240)] internal CToolBar m_wndToolBar;
    [FieldOffset(428)] internal CComboBox m_wndLinkCombo;
    [FieldOffset(512)] internal CComboBox m_wndLabelCombo;
    /// <summary>
    /// Each option comes as a pair of bytes, its current state and whether it is enabled, as with
    /// m_bAutoView and m_bAutoViewEnabled. Bytes 601 to 603 are left unmapped before m_bLinkOption.
    /// </summary>
    [FieldOffset(596)] internal bool m_bAutoView;
    [FieldOffset(597)] internal bool m_bAutoViewEnabled;
    [FieldOffset(598)] internal bool m_bAutoSelect;
    [FieldOffset(599)] internal bool m_bAutoSelectEnabled;
    [FieldOffset(600)] internal bool m_bViewLocked;
    [FieldOffset(604)] internal bool m_bLinkOption;
    [FieldOffset(605)] internal bool m_bLabelOption;
}

[StructLayout(LayoutKind.Explicit, Size = 380)]
internal unsafe struct CConRowsView
{
    [FieldOffset(0)] internal int vfptr;
    [FieldOffset(84)] internal int m_pDocument;
    [FieldOffset(172)] internal CWinFormsControlSite* m_pMFCSite;
    [FieldOffset(192)] internal int m_hPreviewWnd;
    [FieldOffset(196)] internal msclr.delegate_map.@internal.delegate_proxy_factory m_delegateMap;
    /// <summary>
    /// The three embedded arrays are 20 bytes each and start at 204, 224 and 244, so m_nClickedRow
    /// lands at 264 right after the last one.
    /// </summary>
    [FieldOffset(204)] internal CSortInfoArray m_sortInfo;
    [FieldOffset(224)] internal CIntArray m_collapsedColumns;
    [FieldOffset(244)] internal CIntArray m_marks;
    [FieldOffset(264)] internal int m_nClickedRow;
    [FieldOffset(272)] internal bool m_bInCommand;
    [FieldOffset(273)] internal bool m_bPreview;
    [FieldOffset(274)] internal bool m_bRefreshLocked;
    [FieldOffset(275)] internal bool m_bNotOnACell;
    [FieldOffset(276)] internal int m_nCollapseCmd;
    [FieldOffset(280)] internal int m_nEditRow;
    /// <summary>
    /// The 48-byte cache runs from 284 to 332, inside the 380-byte Size.
    /// </summary>
    [FieldOffset(284)] internal CRowDataCache m_rowCache;

    /// <summary>The managed target of the grid's events: forwards each to the view's handler.</summary>
    internal class delegate_proxy_type
    {
        /// <summary>
        /// Raw pointer to the native rows view; nothing here frees it, and each handler
        /// dereferences it, so the view must still exist when an event fires.
        /// </summary>
        private readonly CConRowsView* m_p;
        internal delegate_proxy_type(CConRowsView* pNativeTarget) { m_p = pNativeTarget; }
        /// <summary>
        /// These three handlers forward their arguments unchanged, with the native view pointer
        /// added as the first argument.
        /// </summary>
        internal void OnGridActionRequested(object sender, HandledEventArgs e) => Module1.OnGridActionRequested(m_p, sender, e);
        internal void OnGridCommitRequested(object sender, HandledEventArgs e) => Module1.OnGridCommitRequested(m_p, sender, e);
        internal void OnUserSortingOnColumn(object sender, UserSortingOnColumnEventArgs e) => Module1.OnUserSortingOnColumn(m_p, sender, e);
        internal void OnGridCellMouseEvent(object sender, DataGridViewCellMouseEventArgs e)
        {
            // The row the user clicked is taken as it is by the row command that the click posts.
            m_p->m_nClickedRow = e.RowIndex;
            // The forward comes after the store, so the handler already sees the new row. A click
            // on a column header stores -1, the row index DataGridView reports for headers.
            Module1.OnGridCellMouseEvent(m_p, sender, e);
        }
    }
}

[StructLayout(LayoutKind.Explicit, Size = 136)]
internal struct CConRowsDoc
{
    [FieldOffset(0)] internal int vfptr;
    /// <summary>
    /// Three 4-byte fields at 84, 88 and 92 are followed by two 20-byte layout arrays at 96 and
    /// 116, ending exactly at the 136-byte Size.
    /// </summary>
    [FieldOffset(84)] internal int m_pRecordset;
    [FieldOffset(88)] internal int m_pPath;
    [FieldOffset(92)] internal int m_strSourceName;
    [FieldOffset(96)] internal CColumnInfoArray m_layoutColumns;
    [FieldOffset(116)] internal CSortInfoArray m_layoutSort;
}

/// <summary>A table of the host's SQL environment, held through a GC root of its DataTable.</summary>
[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CConRecordset
{
    [FieldOffset(0)] internal GcRootHandle m_table;
    /// <summary>
    /// The read-only flag is a 4-byte int, not a one-byte bool.
    /// </summary>
    [FieldOffset(4)] internal int m_bReadOnly;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct CConQueryInfo
{
    /// <summary>
    /// Only the first 4 of the 48 bytes are mapped.
    /// </summary>
    [FieldOffset(0)] internal int m_nFirst;
}

[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct CDataViewEditorReactor { [FieldOffset(0)] internal int vfptr; }

[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct CDataViewDocManReactor { [FieldOffset(0)] internal int vfptr; }

[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct CDataViewLongTransactionReactor { [FieldOffset(0)] internal int vfptr; }

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal unsafe struct CDataViewLinkTReactor
{
    [FieldOffset(0)] internal int vfptr;
    /// <summary>
    /// The link and label reactors have the same shape, and both hold a pointer to a link reactor
    /// at offset 8.
    /// </summary>
    [FieldOffset(8)] internal CDataViewLinkTReactor* m_pLinkReactor;
}

[StructLayout(LayoutKind.Explicit, Size = 16)]
internal unsafe struct CDataViewLabelTReactor
{
    [FieldOffset(0)] internal int vfptr;
    [FieldOffset(8)] internal CDataViewLinkTReactor* m_pLinkReactor;
}

[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct CSortInfo
{
    /// <summary>
    /// Ascending is 0 and Descending is 1, stored as a 4-byte value at offset 4.
    /// </summary>
    internal enum SORTORDER { Ascending, Descending }

    [FieldOffset(0)] internal int m_nColumn;
    [FieldOffset(4)] internal SORTORDER m_order;
}

[StructLayout(LayoutKind.Explicit, Size = 20)]
internal struct CSortInfoArray { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_pData; [FieldOffset(8)] internal int m_nSize; }

[StructLayout(LayoutKind.Explicit, Size = 20)]
internal struct CColumnInfoArray { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_pData; [FieldOffset(8)] internal int m_nSize; }

[StructLayout(LayoutKind.Explicit, Size = 20)]
internal struct CIntArray { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_pData; [FieldOffset(8)] internal int m_nSize; }

[StructLayout(LayoutKind.Explicit, Size = 20)]
internal struct CStringFieldArray { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_pData; [FieldOffset(8)] internal int m_nSize; }

/// <summary>One column of a stored layout: name, caption, index, width, visible, alignment.</summary>
[StructLayout(LayoutKind.Explicit, Size = 24)]
internal struct tagCColumnInfo
{
    /// <summary>
    /// The name and caption are 4-byte ints, not managed strings. m_bVisible takes one byte at 16,
    /// leaving 17 to 19 unmapped before m_nAlign.
    /// </summary>
    [FieldOffset(0)] internal int m_strName;
    [FieldOffset(4)] internal int m_strCaption;
    [FieldOffset(8)] internal int m_nIndex;
    [FieldOffset(12)] internal int m_nWidth;
    [FieldOffset(16)] internal bool m_bVisible;
    [FieldOffset(20)] internal int m_nAlign;
}

[StructLayout(LayoutKind.Explicit, Size = 48)]
internal struct CRowDataCache
{
    [FieldOffset(0)] internal int m_nRowIndex;
    [FieldOffset(4)] internal int m_nFieldCount;
    [FieldOffset(8)] internal CStringFieldArray m_fieldValues;
    /// <summary>
    /// The two value arrays sit 20 bytes apart at 8 and 28 and end exactly at the 48-byte Size.
    /// </summary>
    [FieldOffset(28)] internal CStringFieldArray m_cachedValues;
}

[StructLayout(LayoutKind.Explicit, Size = 92)]
internal struct CComboColor { [FieldOffset(0)] internal int vfptr; }

[StructLayout(LayoutKind.Explicit, Size = 248)]
internal struct CColumnSortDlg { [FieldOffset(0)] internal int vfptr; [FieldOffset(232)] internal CColumnSortInfo m_sortInfo; }

/// <summary>The sort of one column: its index, the sort data block, its size and the sort type.</summary>
[StructLayout(LayoutKind.Explicit, Size = 16)]
internal struct CColumnSortInfo
{
    [FieldOffset(0)] internal int m_nColumn;
    /// <summary>
    /// The sort data is held as a uint handle, with its size in the next field.
    /// </summary>
    [FieldOffset(4)] internal uint m_hSortData;
    [FieldOffset(8)] internal int m_nSortData;
    [FieldOffset(12)] internal int m_nSortType;
}

[StructLayout(LayoutKind.Explicit, Size = 300)]
internal struct CProgressDlg { [FieldOffset(0)] internal int vfptr; [FieldOffset(296)] internal bool m_bCancel; }

/// <summary>The objects of the selected records (a CDWordArray) and their keys (a CStringArray at +20).</summary>
[StructLayout(LayoutKind.Explicit, Size = 40)]
internal struct tagCSelObjKeyValues { [FieldOffset(0)] internal CDWordArray m_ids; [FieldOffset(20)] internal CStringArray m_keys; }

[StructLayout(LayoutKind.Explicit, Size = 4)]
internal struct GlobalMemoryBlock { [FieldOffset(0)] internal uint m_hMem; }

internal struct tagAlignOption
{
    /// <summary>
    /// Values run from 0 to 3 in declaration order, with AlignDefault as 0.
    /// </summary>
    internal enum Option { AlignDefault, AlignLeft, AlignRight, AlignCenter }
}
