/*
 * Starts and stops the plug-in inside the host and builds the docked data view for a table. On
 * load, acrxEntryPoint creates the manager and reactors and registers the link and label reactors;
 * on unload it destroys any open view's window, then unregisters and frees them.
 * CConDataViewManager_Open opens the recordset, nests a bar, a rows frame and a rows view hosting
 * the grid control, joins them to a rows document, and stores the bar in
 * CConDataViewManager_m_pView. The CConDataView functions build the bar's vtable, runtime class
 * and message map, and answer readiness, hiding and the Options menu from the bar's frame and view
 * pointers.
 */
using System.Runtime.InteropServices;
using ConDataGrid;
using Microsoft.VisualC.MFC;

internal unsafe partial class Module1
{
    /////////////////////////////////////////////////////////////////////////////
    // The plug-in's entry and the start

    internal static CConDataViewManager* s_pDataViewManager;
    /// <summary>
    /// The editor, document-manager and long-transaction reactors are created and freed by
    /// acrxEntryPoint but not registered with the host by it.
    /// </summary>
    private static CDataViewLinkTReactor* s_pLinkReactor;
    private static CDataViewLabelTReactor* s_pLabelReactor;
    private static CDataViewEditorReactor* s_pEditorReactor;
    private static CDataViewDocManReactor* s_pDocManReactor;
    private static CDataViewLongTransactionReactor* s_pLongTransactionReactor;

    /// <summary>The host's entry: load (1) creates the manager and the reactors and registers the link and label
    /// reactors; unload (2) deletes them.</summary>
    internal static int acrxEntryPoint(int msg, void* pkt)
    {
        if (msg == 1 /* kInitAppMsg */)
        {
            s_pDataViewManager = (CConDataViewManager*)@new((uint)sizeof(CConDataViewManager));
            s_pLinkReactor = (CDataViewLinkTReactor*)@new((uint)sizeof(CDataViewLinkTReactor));
            // The link reactor refers to itself, and the label reactor refers to that same link
            // reactor, so both reach one shared link reactor.
            s_pLinkReactor->m_pLinkReactor = s_pLinkReactor;
            s_pLabelReactor = (CDataViewLabelTReactor*)@new((uint)sizeof(CDataViewLabelTReactor));
            s_pLabelReactor->m_pLinkReactor = s_pLinkReactor;
            s_pEditorReactor = (CDataViewEditorReactor*)@new((uint)sizeof(CDataViewEditorReactor));
            s_pDocManReactor = (CDataViewDocManReactor*)@new((uint)sizeof(CDataViewDocManReactor));
            s_pLongTransactionReactor = (CDataViewLongTransactionReactor*)@new((uint)sizeof(CDataViewLongTransactionReactor));
            // Each registration passes three callbacks, one each for modified, erased and
            // overruled objects.
            HostAddReactor(s_pLinkReactor, "link", (nint)(delegate*<CDataViewLinkTReactor*, AcDbDatabase*, CAseObj*, void>)&CDataViewLinkTReactor_objectModified,
                (nint)(delegate*<CDataViewLinkTReactor*, AcDbDatabase*, CAseObj*, EAsiBoolean, void>)&CDataViewLinkTReactor_objectErased,
                (nint)(delegate*<CDataViewLinkTReactor*, AcDbDatabase*, CAseObj*, CAseObj*, void>)&CDataViewLinkTReactor_objectOverruled);
            HostAddReactor(s_pLabelReactor, "label", (nint)(delegate*<CDataViewLabelTReactor*, AcDbDatabase*, CAseObj*, void>)&CDataViewLabelTReactor_objectModified,
                (nint)(delegate*<CDataViewLabelTReactor*, AcDbDatabase*, CAseObj*, EAsiBoolean, void>)&CDataViewLabelTReactor_objectErased,
                (nint)(delegate*<CDataViewLabelTReactor*, AcDbDatabase*, CAseObj*, CAseObj*, void>)&CDataViewLabelTReactor_objectOverruled);
        }
        else if (msg == 2 /* kUnloadAppMsg */)
        {
            // Any open view's window goes first, and the reactors are unregistered before any of
            // them is freed, so the host no longer holds them when their memory is released.
            if (CConDataViewManager_m_pView != null)
                DestroyWindow(*(int*)((byte*)CConDataViewManager_m_pView + 32));
            CConDataViewManager_m_pView = null;
            HostRemoveReactor(s_pLinkReactor);
            HostRemoveReactor(s_pLabelReactor);
            CDataViewEditorReactor_Destructor(s_pEditorReactor);
            CDataViewDocManReactor_Destructor(s_pDocManReactor);
            CDataViewLongTransactionReactor_Destructor(s_pLongTransactionReactor);
            OperatorDelete(s_pEditorReactor);
            OperatorDelete(s_pDocManReactor);
            OperatorDelete(s_pLongTransactionReactor);
            OperatorDelete(s_pLinkReactor);
            OperatorDelete(s_pLabelReactor);
            OperatorDelete(s_pDataViewManager);
            s_pDataViewManager = null;
        }
        // Every message, handled or not, returns 0.
        return 0 /* kRetOK */;
    }

    /// <summary>Opens a data view on the table: the bar, its rows frame, document and view, the grid, the recordset.</summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConDataViewManager_Open(CConDataViewManager* @__this, char* szTable)
    {
        var pRecordset = (CConRecordset*)@new((uint)sizeof(CConRecordset));
        // The recordset is opened before any window is made; if that fails it is freed, and
        // nothing else exists yet to clean up.
        if (!CConRecordset_Open(pRecordset, szTable))
        {
            OperatorDelete(pRecordset);
            return false;
        }

        CConDataView* pView = CConDataView_ctor((CConDataView*)@new((uint)sizeof(CConDataView)));
        // The windows nest: the bar under the host frame, the rows frame under the bar, and the
        // rows view under the frame, each created with the parent value read from its parent
        // object.
        CWnd_Create(pView, "bar", "", 0xF000u /* CBRS_ALIGN_ANY */, *(int*)((byte*)acedGetAcadFrame() + 32), (int)IDC_DATA_VIEW);

        CRuntimeClass* pFrameClass = ConRowsFrameGetThisClass();
        // The frame, the document and the rows view are made through their runtime classes' create
        // functions instead of @new.
        var pFrame = (CConRowsFrame*)((delegate*<CObject*>)pFrameClass->m_pfnCreateObject)();
        CWnd_Create(pFrame, "frame", "", 0, *(int*)((byte*)pView + 32), (int)IDC_ROWS_FRAME, (int)szTable);

        CRuntimeClass* pDocClass = CConRowsDoc_GetThisClass();
        var pDoc = (CConRowsDoc*)((delegate*<CObject*>)pDocClass->m_pfnCreateObject)();
        CConRowsDoc_OnNewDocument(pDoc);
        CRuntimeClass* pViewClass = CConRowsView_GetThisClass();
        var pRowsView = (CConRowsView*)((delegate*<CObject*>)pViewClass->m_pfnCreateObject)();
        CWnd_Create(pRowsView, "view", "", 0, *(int*)((byte*)pFrame + 32), 0xE900 /* AFX_IDW_PANE_FIRST */);
        CDocument_AddView((CDocument*)pDoc, (CView*)pRowsView);
        // The rows view hosts a new ConDataGridControl, and that is the grid the sort dialog later
        // reaches through CConRowsView_DataGridView.
        CWinFormsView_CreateControl((CWinFormsView*)pRowsView, new ConDataGridControl());

        // The bar learns its frame and view and records the working database before it becomes the
        // manager's current view and is docked.
        pView->m_pRowsFrame = pFrame;
        pView->m_pRowsView = pRowsView;
        pView->m_pDataViewDatabase = GetWorkingDatabase(acdbHostApplicationServices());
        CConDataViewManager_m_pView = pView;
        CAdUiDockControlBar_DockControlBar((CAdUiDockControlBar*)pView);

        var pPath = (CAsePath*)@new((uint)sizeof(CAsePath));
        pPath->m_strTable = NewStr(new string(szTable));
        // The rows view gets the recordset opened above and a new path naming the table.
        SetRecordset(pRowsView, pRecordset, pPath);
        OnInitialUpdate(pRowsView);
        CConRowsFrame_RecalcLayout(pFrame);
        CConDataView_SetWindowTitle(pView, (ATL.CStringW*)CConRowsDoc_GetSourceName(pDoc));
        CConDataView_Show(pView);
        return true;
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConDataViewManager

    internal static CConDataView* CConDataViewManager_m_pView;
    internal static CConQueryInfo* CConDataViewManager_m_pQueryInfo;

    /// <summary>
    /// Construction leaves the memory as it was allocated and only returns the pointer.
    /// </summary>
    internal static CConQueryInfo* CConQueryInfo_CConQueryInfo(CConQueryInfo* @__this)
    {
        return @__this;
    }

    internal static CConQueryInfo* CConQueryInfo_operator_eq(CConQueryInfo* @__this, CConQueryInfo* pOther)
    {
        // Assignment is a byte copy of the whole struct, so any pointers inside it end up shared
        // between both copies.
        CheckedMemcpy(@__this, (uint)sizeof(CConQueryInfo), pOther, (uint)sizeof(CConQueryInfo));
        return @__this;
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConDataView

    private static int s_vtblDataView;
    private static CRuntimeClass* s_classDataView;
    private static AFX_MSGMAP* s_mapDataView;

    internal static CConDataView* CConDataView_ctor(CConDataView* @__this)
    {
        // The vtable is built on the first construction and shared by every later instance.
        if (s_vtblDataView == 0)
        {
            s_vtblDataView = MakeVtable((VT.GetRuntimeClass, (nint)(delegate*<CRuntimeClass*>)&CConDataView_GetRuntimeClass),
                (VT.GetMessageMap, (nint)(delegate*<CConDataView*, AFX_MSGMAP*>)&CConDataView_GetMessageMap),
                (VT.PreTranslateMessage, (nint)(delegate*<CConDataView*, tagMSG*, int>)&CConDataView_PreTranslateMessage),
                (VT.OnBarStyleChange, (nint)(delegate*<CConDataView*, uint, uint, void>)&CConDataView_OnBarStyleChange),
                (VT.OnGetDockingMetric, (nint)(delegate*<CConDataView*, CRect*, int, int, void>)&CConDataView_OnGetDockingMetric));
        }
        @__this->vfptr = s_vtblDataView;
        // A new bar starts marked as docked; the constructor sets no other field.
        @__this->m_bDocked = true;
        return @__this;
    }

    internal static CRuntimeClass* CConDataView_classCConDataView()
    {
        // The runtime class is built on the first call, with CAdUiDockControlBar as its base.
        return MakeClass(ref s_classDataView, "CConDataView", sizeof(CConDataView), &CAdUiDockControlBar_GetThisClass, null);
    }

    internal static AFX_MSGMAP* CConDataView__messageMap_get()
    {
        // Routes the dock-state, destroy and help messages and the browse and options commands to
        // their handlers.
        return MakeMessageMap(ref s_mapDataView, null,
            OnMessage(WM_DOCK_STATE_CHANGED, (nint)(delegate*<CConDataView*, uint, int, int>)&CConDataView_OnDockStateChanged),
            OnMessage(2 /* WM_DESTROY */, (nint)(delegate*<CConDataView*, void>)&CConDataView_OnDestroy, Sig.vv),
            OnMessage(83 /* WM_HELPINFO */, (nint)(delegate*<CConDataView*, tagHELPINFO*, int>)&CConDataView_OnHelpInfo, Sig.ip),
            OnCommand(ID_BROWSE, (nint)(delegate*<CConDataView*, void>)&CConDataView_OnBrowsing),
            OnCommand(ID_OPTIONS, (nint)(delegate*<CConDataView*, void>)&CConDataView_OnCBOptions));
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConDataView_IsReady(CConDataView* @__this)
    {
        // Ready means the bar, its frame and its view all exist and the view has a recordset; each
        // check guards the dereference that follows it.
        return @__this != null && @__this->m_pRowsFrame != null && @__this->m_pRowsView != null
            && GetRecordset(@__this->m_pRowsView) != null;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConDataView_HideAll(CConDataView* @__this)
    {
        // Hiding is refused when there is no bar or frame, or when the frame says it cannot hide;
        // otherwise the bar is hidden on the host frame.
        if (@__this == null || @__this->m_pRowsFrame == null || !CConRowsFrame_CanHideAll(@__this->m_pRowsFrame))
            return false;
        CFrameWnd_ShowControlBar((CFrameWnd*)acedGetAcadFrame(), (CControlBar*)@__this, 0, 0);
        return true;
    }

    /// <summary>The Options button: the options menu, its options checked and what the view cannot do grayed, placed
    /// under the button; the chosen command goes to the frame.</summary>
    internal static void CConDataView_OnCBOptions(CConDataView* @__this)
    {
        CConRowsFrame* pFrame = @__this->m_pRowsFrame;
        CConRowsView* pView = @__this->m_pRowsView;
        if (pFrame == null || pView == null)
            return;
        CMenu menu = default(CMenu);
        if (CMenu_LoadMenuW(&menu, IDR_OPTIONS_MENU) == 0)
            return;
        CMenu* popup = CMenu_GetSubMenu(&menu, 0);
        // Each of the four option items shows the frame's matching flag as a check mark.
        CMenu_CheckMenuItem(popup, ID_AUTO_VIEW, pFrame->m_bAutoView ? 8u : 0u /* MF_CHECKED */);
        CMenu_CheckMenuItem(popup, ID_AUTO_SELECT, pFrame->m_bAutoSelect ? 8u : 0u);
        CMenu_CheckMenuItem(popup, ID_TOGGLE_LINK_OPTION, pFrame->m_bLinkOption ? 8u : 0u);
        CMenu_CheckMenuItem(popup, ID_TOGGLE_LABEL_OPTION, pFrame->m_bLabelOption ? 8u : 0u);
        // At most seven items can be grayed (one, one, two, two and one), and with the terminating
        // zero that fills the eight slots exactly.
        uint* items = stackalloc uint[8];
        int n = 0;
        if (!pFrame->m_bAutoViewEnabled)
            items[n++] = ID_AUTO_VIEW;
        if (!pFrame->m_bAutoSelectEnabled)
            items[n++] = ID_AUTO_SELECT;
        if (!CConRowsView_CanAddRows(pView))
        {
            items[n++] = ID_ADD_ROW;
            items[n++] = ID_GOTO_NEW_ROW;
        }
        if (!CConRowsView_CanCutCopy(pView))
        {
            items[n++] = ID_EDIT_CUT;
            items[n++] = ID_EDIT_COPY;
        }
        if (!CConRowsView_CanPaste(pView))
            items[n++] = ID_EDIT_PASTE;
        items[n] = 0;
        CConRowsView_AutoMergeMenus(pView, popup, items, 1u /* MF_GRAYED */);
        CMenu_SetDefaultItem(popup, ID_AUTO_VIEW, 0);
        tagPOINT pt = new tagPOINT { y = 26 };
        CWnd_ClientToScreen((CWnd*)@__this, &pt);
        // TPM_RETURNCMD makes TrackPopupMenu return the chosen command rather than post it; a
        // result of 0 means the menu was dismissed, and any other choice is sent to the frame as
        // WM_COMMAND straight away.
        uint nCmd = TrackPopupMenu(popup->m_hMenu, 0x100u /* TPM_RETURNCMD */, pt.x, pt.y, 0, ((CWnd*)@__this)->m_hWnd, null);
        if (nCmd != 0)
            SendMessageW(*(HWND__**)((byte*)pFrame + 32), 273u /* WM_COMMAND */, nCmd, 0);
    }
}
