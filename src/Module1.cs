/*
 * Static helpers that stand in for member functions of native window classes: each takes the
 * object as an explicit `@__this` pointer and works on its fields or forwards to other helpers. A
 * dockable data view bar owns a rows frame and a rows view. Its commands first check that the view
 * is ready, then pass the work to one of those two children. Rows-view commands reach the hosted
 * Windows Forms grid by turning the control site's stored GCHandle back into a managed control,
 * and do nothing when no grid is found. Link and label reactor callbacks both send erase, modify
 * and overrule events to the same link-reactor handlers. The data view manager shares a query info
 * object that is created the first time it is needed.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ConDataGrid;
using Microsoft.VisualC.MFC;

internal partial class Module1
{
    /// <summary>
    /// Turns a failing HRESULT into an MFC exception. E_OUTOFMEMORY becomes a memory exception,
    /// since AfxThrowMemoryException throws and the next call is never reached for it. Every other
    /// code becomes an OLE exception that carries hr.
    /// </summary>
    static internal void ThrowHResult(int hr)
    {
        if (hr == -2147024882 /* E_OUTOFMEMORY */)
        {
            AfxThrowMemoryException();
        }
        AfxThrowOleException(hr);
    }

    static unsafe internal void OperatorDelete(void* p)
    {
        delete(p);
    }

    /// <summary>
    /// Acts as the object id's constructor by writing zero into its first 32-bit word. It returns
    /// the same pointer so the caller can use it as the constructed object.
    /// </summary>
    static unsafe internal AcDbObjectId* AcDbObjectId_AcDbObjectId(AcDbObjectId* @__this)
    {
        *(int*)@__this = 0;
        return @__this;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataViewManager_HideAll(CConDataViewManager* @__this, CConDataView* pView)
    {
        if (pView == null)
            pView = CConDataViewManager_m_pView;

        return CConDataView_HideAll(pView);
    }

    static unsafe internal CConQueryInfo* CConDataViewManager_QueryInfoPtr(CConDataViewManager* @__this)
    {
        if (CConDataViewManager_m_pQueryInfo == null)
        {
            // Allocates a raw block; the object is constructed in place below only if the block is
            // non-null.
            CConQueryInfo* t = (CConQueryInfo*)@new(48u);
            bool constructed = false;
            CConQueryInfo* pQueryInfo;
            try
            {
                pQueryInfo = null;
                if (t != null)
                {
                    pQueryInfo = CConQueryInfo_CConQueryInfo(t);
                }
                // Set only once the constructor has returned, so the finally block can tell a
                // normal exit from a throw.
                constructed = true;
            }
            finally
            {
                // True only when construction threw; the block was never handed over, so it must
                // be freed here.
                if (!constructed)
                {
                    delete(t);
                }
            }
            // Assigned after the try so that a failed construction never leaves a half-built
            // object in the shared field.
            CConDataViewManager_m_pQueryInfo = pQueryInfo;
        }

        return CConDataViewManager_m_pQueryInfo;
    }

    /// <summary>
    /// Makes sure the shared query info exists, using the same guarded allocation as
    /// CConDataViewManager_QueryInfoPtr. It then assigns pQueryInfo into it with the assignment
    /// operator, so the stored object stays distinct from the argument, which the caller still
    /// owns.
    /// </summary>
    static unsafe internal void CConDataViewManager_QueryInfoSet(CConDataViewManager* @__this, CConQueryInfo* pQueryInfo)
    {
        if (CConDataViewManager_m_pQueryInfo == null)
        {
            CConQueryInfo* t = (CConQueryInfo*)@new(48u);
            bool constructed = false;
            CConQueryInfo* pNewQueryInfo;
            try
            {
                pNewQueryInfo = null;
                if (t != null)
                {
                    pNewQueryInfo = CConQueryInfo_CConQueryInfo(t);
                }
                constructed = true;
            }
            finally
            {
                if (!constructed)
                {
                    delete(t);
                }
            }
            CConDataViewManager_m_pQueryInfo = pNewQueryInfo;
        }
        CConQueryInfo_operator_eq(CConDataViewManager_m_pQueryInfo, pQueryInfo);
    }

    /// <summary>
    /// Reads the application pointer stored four bytes into the current module state.
    /// </summary>
    static unsafe internal CWinApp* AfxGetApp()
    {
        return *(CWinApp**)((byte*)AfxGetModuleState() + 4);
    }

    /// <summary>
    /// Constructing the wait cursor starts the application's wait cursor at once. It returns the
    /// same pointer, as a constructor would.
    /// </summary>
    static unsafe internal CWaitCursor* CWaitCursor_CWaitCursor(CWaitCursor* @__this)
    {
        CWinApp_BeginWaitCursor(AfxGetApp());
        return @__this;
    }

    static unsafe internal AcDbDatabase* CConDataView_Database(CConDataView* @__this)
    {
        return @__this->m_pDataViewDatabase;
    }

    /// <summary>
    /// Hiding all is allowed only when auto-view is both enabled and switched on. This is the same
    /// pair of flags that CConDataView_GetAutoViewState reports.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConRowsFrame_CanHideAll(CConRowsFrame* @__this)
    {
        bool __retVal = (@__this->m_bAutoViewEnabled && @__this->m_bAutoView);
        return __retVal;
    }

    /// <summary>
    /// A view may be hidden unless it is locked.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConRowsFrame_CanHideView(CConRowsFrame* @__this)
    {
        bool __retVal = (!@__this->m_bViewLocked);
        return __retVal;
    }

    /// <summary>
    /// The site stores a GCHandle as an integer. Converting it back gives the events helper, and
    /// the helper holds the hosted control. If the handle's target is gone or the helper has no
    /// control, an invalid-argument exception is thrown, so this method never returns null.
    /// </summary>
    static unsafe internal Control PointWinFormToControl(CWinFormsControlSite* pCtl)
    {
        Control pControl = null;

        GCHandle handle = (GCHandle)new IntPtr(pCtl->m_winformsEvtHelperHandle);
        CWinFormsEventsHelper pEvtHelper = (CWinFormsEventsHelper)handle.Target;
        // The null-conditional gives a null control for a missing helper, and the check below
        // catches that case.
        pControl = pEvtHelper?.m_pControl;

        GCHandle handle2 = (GCHandle)new IntPtr(pCtl->m_winformsEvtHelperHandle);
        if (handle2.Target == null || pControl == null)
        {
            AfxThrowInvalidArgException();
        }

        return pControl;
    }

    /// <summary>
    /// Returns null only when the view has no control site. Otherwise the hosted control is cast to
    /// ConDataGridControl, and that explicit cast throws InvalidCastException if the control is of
    /// another type. Every rows-view command below checks this result for null before using the
    /// grid.
    /// </summary>
    static unsafe internal ConDataGridView CConRowsView_DataGridView(CConRowsView* @__this)
    {
        CWinFormsControlSite* pSite = @__this->m_pMFCSite;
        Control p = null;
        if (pSite != null)
        {
            p = PointWinFormToControl(pSite);
        }
        ConDataGridControl dataGrid = (ConDataGridControl)p;

        return (dataGrid == null) ? null : dataGrid.GetGridViewControl();
    }

    //==============================================================================
    //
    //  FUNCTION:   ~CDataViewEditorReactor()
    //
    //  SYNOPSIS:   Cleans up an CDataViewEditorReactor object
    //
    //==============================================================================
    static unsafe internal void CDataViewEditorReactor_Destructor(CDataViewEditorReactor* @__this)
    {
    }

    //==============================================================================
    //
    //  FUNCTION:   ~CDataViewDocManReactor()
    //
    //  SYNOPSIS:   Cleans up an CDataViewDocManReactor object
    //
    //==============================================================================
    static unsafe internal void CDataViewDocManReactor_Destructor(CDataViewDocManReactor* @__this)
    {
    }

    //==============================================================================
    //
    //  FUNCTION:   ~CDataViewLongTransactionReactor()
    //
    //  SYNOPSIS:   Cleans up an CDataViewLongTransactionReactor object
    //
    //==============================================================================
    static unsafe internal void CDataViewLongTransactionReactor_Destructor(
        CDataViewLongTransactionReactor* @__this)
    {
    }


    /////////////////////////////////////////////////////////////////////////////
    // CConDataView

    static unsafe internal AFX_MSGMAP* CConDataView_GetMessageMap(CConDataView* @__this)
    {
        // Returns the class-wide message map, which every CConDataView instance shares.
        return CConDataView__messageMap_get();
    }

    static unsafe internal CRuntimeClass* CConDataView_GetRuntimeClass()
    {
        return CConDataView_classCConDataView();
    }

    /// <summary>
    /// Shrinks the offered rectangle by 6 pixels on every side, then moves and resizes the rows
    /// frame to fill it without changing z-order. For example, a rectangle of (0,0)-(200,100)
    /// becomes (6,6)-(194,94), and the frame is placed at (6,6) with a size of 188 by 88.
    /// </summary>
    static unsafe internal void CConDataView_OnGetDockingMetric(CConDataView* @__this, CRect* lpRect, int bFloating,
        int flags)
    {
        InflateRect((tagRECT*)lpRect, -6, -6);

        int top = ((tagRECT*)lpRect)->top;
        int left = ((tagRECT*)lpRect)->left;
        CWnd_SetWindowPos((CWnd*)@__this->m_pRowsFrame, null, left, top,
            ((tagRECT*)lpRect)->right - left, ((tagRECT*)lpRect)->bottom - top, 4u /* SWP_NOZORDER */);
    }

    /// <summary>
    /// Always sets the bar's own caption. When the parent frame is a mini dock frame and m_bDocked
    /// is false, the parent window and, if it exists, the grandparent window get the same text too.
    /// </summary>
    static unsafe internal void CConDataView_SetWindowTitle(CConDataView* @__this, ATL.CStringW* strTitle)
    {
        CWnd_SetWindowTextW((CWnd*)@__this, CSimpleStringW_GetString((ATL.CSimpleStringW*)strTitle));

        CFrameWnd* pFrame = CWnd_GetParentFrame((CWnd*)@__this);
        if (pFrame != null && CObject_IsKindOf((CObject*)pFrame, CMiniDockFrameWnd_GetThisClass()) != 0 && !@__this->m_bDocked)
        {
            // Floating: the enclosing frames carry the title as well.
            CWnd* pParent = CWnd_FromHandle(GetParent(((CWnd*)@__this)->m_hWnd));
            CWnd_SetWindowTextW(pParent, CSimpleStringW_GetString((ATL.CSimpleStringW*)strTitle));

            CWnd* pGrandParent = CWnd_FromHandle(GetParent(pParent->m_hWnd));
            if (pGrandParent != null)
            {
                CWnd_SetWindowTextW(pGrandParent, CSimpleStringW_GetString((ATL.CSimpleStringW*)strTitle));
            }
        }
    }

    /// <summary>
    /// A null bar is ignored. Otherwise the main frame is asked to show this bar at once: show is 1
    /// and delay is 0.
    /// </summary>
    static unsafe internal void CConDataView_Show(CConDataView* @__this)
    {
        if (@__this != null)
        {
            CFrameWnd_ShowControlBar((CFrameWnd*)acedGetAcadFrame(), (CControlBar*)@__this, 1, 0);
        }
    }

    /// <summary>
    /// Relies on m_bDocked, which CConDataView_OnBarStyleChange sets. While floating, it records
    /// that the bar has floated. On docking it clears that flag and turns all four alignment bits
    /// back on so the bar can later dock to any side. Either way the rows frame then recomputes its
    /// layout, and 0 is returned.
    /// </summary>
    static unsafe internal int CConDataView_OnDockStateChanged(CConDataView* @__this, uint wParam, int lParam)
    {
        if (!@__this->m_bDocked)
        {
            if (!@__this->m_bWasFloating)
            {
                @__this->m_bWasFloating = true;
            }
        }
        else
        {
            @__this->m_bWasFloating = false;
            ((CControlBar*)@__this)->m_dwStyle |= 0xF000u; // CBRS_ALIGN_ANY
        }

        CConRowsFrame* pRowsFrame = @__this->m_pRowsFrame;
        if (pRowsFrame != null)
        {
            CConRowsFrame_RecalcLayout(pRowsFrame);
        }
        return 0;
    }

    static unsafe internal void CConDataView_OnBarStyleChange(CConDataView* @__this, uint oldStyle, uint newStyle)
    {
        // Docked means the floating bit is clear in the new style. For example, a newStyle of
        // 0xF001 gives false, and 0xF000 gives true.
        @__this->m_bDocked = (newStyle & 1u /* CBRS_FLOATING */) == 0;
        // Posts rather than sends, so the follow-up runs from the message queue after the style
        // change has finished, not in the middle of it.
        PostMessageW(((CWnd*)@__this)->m_hWnd, 1041u /* WM_USER + 17 */, 0u, 0);
    }

    /// <summary>
    /// Adds no handling of its own; the control bar base class decides whether the message is
    /// consumed.
    /// </summary>
    static unsafe internal int CConDataView_PreTranslateMessage(CConDataView* @__this, tagMSG* pMsg)
    {
        return CControlBar_PreTranslateMessage((CControlBar*)@__this, pMsg);
    }

    static unsafe internal void CConDataView_OnDestroy(CConDataView* @__this)
    {
        CControlBar_OnDestroy((CControlBar*)@__this);
    }

    /// <summary>
    /// The commands from here on share one rule. While CConDataView_IsReady is false they return
    /// false and do nothing. Otherwise they forward to the rows view or rows frame and return true
    /// whatever that call does.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_Requery(CConDataView* @__this, [MarshalAs(UnmanagedType.U1)] bool fSync)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_Requery(@__this->m_pRowsView, fSync);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_ClearSelection(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_ClearSelection(@__this->m_pRowsView);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SelectAll(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_SelectAll(@__this->m_pRowsView);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_ViewLinkedObjects(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_OnViewLinkedObjects(@__this->m_pRowsView);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SelectRows(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_OnSelectRows(@__this->m_pRowsView);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SelectColumns(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_OnSelectColumns(@__this->m_pRowsView);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_DeleteLinks(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_OnDeleteLinks(@__this->m_pRowsView);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_ClearMarks(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsView_OnClearMarks(@__this->m_pRowsView);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_Link(CConDataView* @__this, CConDataView.eLinkMode eMode)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        // Any eMode other than the three listed does nothing, yet the method still returns true.
        switch (eMode)
        {
            case CConDataView.eLinkMode.eLink:
                CConRowsFrame_OnCBLink(@__this->m_pRowsFrame);
                break;
            case CConDataView.eLinkMode.eLabel:
                CConRowsFrame_OnCBLabel(@__this->m_pRowsFrame);
                break;
            case CConDataView.eLinkMode.eLinkAndLabel:
                CConRowsFrame_OnCBLinkAndLabel(@__this->m_pRowsFrame);
                break;
        }
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_Synchronize(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsFrame_OnCBSynchronize(@__this->m_pRowsFrame);
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_Reload(CConDataView* @__this)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsFrame_OnCBReload(@__this->m_pRowsFrame);
        return true;
    }

    /// <summary>
    /// *fAutoState is written only on the ready path. When false is returned, the caller's value is
    /// left as it was.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_GetAutoViewState(CConDataView* @__this, bool* fAutoState)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsFrame* pRowsFrame = @__this->m_pRowsFrame;
        *fAutoState = pRowsFrame->m_bAutoViewEnabled && pRowsFrame->m_bAutoView;
        return true;
    }

    /// <summary>
    /// Same contract as the auto-view query, using the auto-select enabled and on flags.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_GetAutoSelectState(CConDataView* @__this, bool* fAutoState)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        CConRowsFrame* pRowsFrame = @__this->m_pRowsFrame;
        *fAutoState = pRowsFrame->m_bAutoSelectEnabled && pRowsFrame->m_bAutoSelect;
        return true;
    }

    /// <summary>
    /// Unlike the other commands, this returns SelectRows' own result, so true means the selection
    /// call succeeded and not just that the view was ready. The count written to
    /// nActualRowsSelected comes from that call.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SelectRecords(CConDataView* @__this, CConDataView.eSelectType eType,
        char* szRange, int* nActualRowsSelected, int nFindExact, int nFindAll)
    {
        if (!CConDataView_IsReady(@__this))
            return false;

        return SelectRows(@__this->m_pRowsView, eType, szRange, nActualRowsSelected, nFindExact, nFindAll);
    }


    /////////////////////////////////////////////////////////////////////////////
    // CDataViewLinkTReactor member functions

    static unsafe internal void CDataViewLinkTReactor_objectModified(CDataViewLinkTReactor* @__this, AcDbDatabase* pDwg,
        CAseObj* pObj)
    {
        // Every modification is handed to the shared link reactor through m_pLinkReactor.
        CDataViewLinkTReactor_AseObjectModified(@__this->m_pLinkReactor, pDwg, pObj);
    }

    static unsafe internal void CDataViewLinkTReactor_objectErased(CDataViewLinkTReactor* @__this, AcDbDatabase* pDwg,
        CAseObj* pObj, EAsiBoolean pErasing)
    {
        // Only BTrue is reported as an erase. Any other value is treated as a modification, so the
        // linked data is refreshed rather than removed.
        if (pErasing == EAsiBoolean.BTrue)
        {
            CDataViewLinkTReactor_AseObjectErased(@__this->m_pLinkReactor, pDwg, pObj, EAsiBoolean.BTrue);
        }
        else
        {
            CDataViewLinkTReactor_AseObjectModified(@__this->m_pLinkReactor, pDwg, pObj);
        }
    }

    static unsafe internal void CDataViewLinkTReactor_objectOverruled(CDataViewLinkTReactor* @__this, AcDbDatabase* pDwg,
        CAseObj* pOld, CAseObj* pNew)
    {
        CDataViewLinkTReactor_AseObjectOverruled(@__this->m_pLinkReactor, pDwg, pOld, pNew);
    }

    static unsafe internal void CDataViewLabelTReactor_objectModified(CDataViewLabelTReactor* @__this, AcDbDatabase* pDwg,
        CAseObj* pObj)
    {
        // The label reactor sends its events to the same link-reactor handlers as the link
        // reactor, so links and labels share one handling path.
        CDataViewLinkTReactor_AseObjectModified(@__this->m_pLinkReactor, pDwg, pObj);
    }

    static unsafe internal void CDataViewLabelTReactor_objectErased(CDataViewLabelTReactor* @__this, AcDbDatabase* pDwg,
        CAseObj* pObj, EAsiBoolean pErasing)
    {
        // Same erase rule as the link reactor: only BTrue counts as an erase.
        if (pErasing == EAsiBoolean.BTrue)
        {
            CDataViewLinkTReactor_AseObjectErased(@__this->m_pLinkReactor, pDwg, pObj, EAsiBoolean.BTrue);
        }
        else
        {
            CDataViewLinkTReactor_AseObjectModified(@__this->m_pLinkReactor, pDwg, pObj);
        }
    }

    static unsafe internal void CDataViewLabelTReactor_objectOverruled(CDataViewLabelTReactor* @__this, AcDbDatabase* pDwg,
        CAseObj* pOld, CAseObj* pNew)
    {
        CDataViewLinkTReactor_AseObjectOverruled(@__this->m_pLinkReactor, pDwg, pOld, pNew);
    }


    /////////////////////////////////////////////////////////////////////////////
    // CConDataView message handlers

    static unsafe internal void CConDataView_OnBrowsing(CConDataView* @__this)
    {
        CWnd_GetParentFrame((CWnd*)@__this);

        // The upper four style bits, 0xF000, are the alignment bits that allow docking. If any is
        // set, the bar is docked now. If none is set, the first call only turns on docking to any
        // side, and a second call does the actual docking.
        uint style = ((CControlBar*)@__this)->m_dwStyle;
        if ((style & 0xF000u) != 0)
        {
            CAdUiDockControlBar_DockControlBar((CAdUiDockControlBar*)@__this);
        }
        else
        {
            style |= 0xF000u; // CBRS_ALIGN_ANY
            ((CControlBar*)@__this)->m_dwStyle = style;
            CAdUiDockControlBar_EnableDocking((CAdUiDockControlBar*)@__this, style);
        }
    }

    /// <summary>
    /// Returns 1 when F1 is handled here and 0 otherwise.
    /// </summary>
    static unsafe internal int CConDataView_OnHelpInfo(CConDataView* @__this, tagHELPINFO* pHelpInfo)
    {
        // Specialize the Help key to bring the help for the object linker dialogue.
        if (GetKeyState(112 /* VK_F1 */) < 0 && GetKeyState(18 /* VK_MENU */) >= 0 && GetKeyState(16 /* VK_SHIFT */) >= 0 && GetKeyState(17 /* VK_CONTROL */) >= 0)
        {
            CConDataView_OnCBOptions(@__this);
            return 1;
        }

        // The help information is not dispatched in the dataview.
        return 0;
    }

    /// <summary>
    /// This and the three setters below forward to the rows frame or rows view and return its
    /// result. They return false when that child has not been created.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SetConnectionComponentName(CConDataView* @__this, char* szTemplateName)
    {
        CConRowsFrame* pRowsFrame = @__this->m_pRowsFrame;
        if (pRowsFrame != null)
        {
            return CConRowsFrame_SetConnectionComponentName(pRowsFrame, szTemplateName);
        }

        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SetLinkComponentName(CConDataView* @__this, char* szTemplateName)
    {
        CConRowsFrame* pRowsFrame = @__this->m_pRowsFrame;
        if (pRowsFrame != null)
        {
            return CConRowsFrame_SetLinkComponentName(pRowsFrame, szTemplateName);
        }

        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SetColumns(CConDataView* @__this, char* szColumn)
    {
        CConRowsView* pRowsView = @__this->m_pRowsView;
        if (pRowsView != null)
        {
            return CConRowsView_SetColumns(pRowsView, szColumn);
        }

        return false;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConDataView_SetColumnsWithCollation(CConDataView* @__this, char* szColumns,
        char* szCollation)
    {
        CConRowsView* pRowsView = @__this->m_pRowsView;
        if (pRowsView != null)
        {
            return CConRowsView_SetColumnsWithCollation(pRowsView, szColumns, szCollation);
        }

        return false;
    }

    /// <summary>
    /// Turns the memcpy_s return code into MFC behaviour. Zero and 80 return quietly, 12 throws a
    /// memory exception, and any other nonzero code throws an invalid-argument exception.
    /// </summary>
    static unsafe internal void CheckedMemcpy(void* dest, uint destSize, void* src, uint count)
    {
        switch (memcpy_s(dest, destSize, src, count))
        {
            case 0:
            case 80: // STRUNCATE
                return;
            case 12: // ENOMEM
                AfxThrowMemoryException();
                break;
            default:
                AfxThrowInvalidArgException();
                break;
        }
    }

    static unsafe internal HFONT__* CFont_operator_HFONT(CFont* @__this)
    {
        // A null CFont gives a null handle instead of dereferencing the pointer.
        return (@__this == null) ? null : (HFONT__*)((CGdiObject*)@__this)->m_hObject;
    }

    /// <summary>
    /// This and the menu wrappers below pass the stored HMENU to the Win32 call with the arguments
    /// unchanged.
    /// </summary>
    static unsafe internal uint CMenu_CheckMenuItem(CMenu* @__this, uint nIDCheckItem, uint nCheck)
    {
        return CheckMenuItem(@__this->m_hMenu, nIDCheckItem, nCheck);
    }

    static unsafe internal uint CMenu_EnableMenuItem(CMenu* @__this, uint nIDEnableItem, uint nEnable)
    {
        return (uint)EnableMenuItem(@__this->m_hMenu, nIDEnableItem, nEnable);
    }

    static unsafe internal int CMenu_SetDefaultItem(CMenu* @__this, uint uItem, int fByPos)
    {
        return SetMenuDefaultItem(@__this->m_hMenu, uItem, (uint)fByPos);
    }

    static unsafe internal CMenu* CMenu_GetSubMenu(CMenu* @__this, int nPos)
    {
        // The Win32 submenu handle is wrapped in a CMenu through FromHandle; a failed lookup is
        // passed to FromHandle as is.
        return CMenu_FromHandle(GetSubMenu(@__this->m_hMenu, nPos));
    }

    /// <summary>
    /// Cuts the resource ID to 16 bits and passes it as a pointer, following the integer-resource
    /// convention. It finds the module that holds the menu resource, loads the menu and attaches
    /// it. The return value is Attach's, which is nonzero on success.
    /// </summary>
    static unsafe internal int CMenu_LoadMenuW(CMenu* @__this, uint nIDResource)
    {
        ushort id = (ushort)nIDResource;
        return CMenu_Attach(@__this, LoadMenuW(AfxFindResourceHandle((char*)id, (char*)4 /* RT_MENU */), (char*)id));
    }

    static unsafe internal void CWnd_ClientToScreen(CWnd* @__this, tagPOINT* lpPoint)
    {
        ClientToScreen(@__this->m_hWnd, lpPoint);
    }


    /////////////////////////////////////////////////////////////////////////////
    // CConRowsView

    static unsafe internal AFX_MSGMAP* CConRowsView_GetMessageMap(CConRowsView* @__this)
    {
        return CConRowsView__messageMap_get();
    }

    /// <summary>
    /// items is a zero-terminated list of command IDs, and each one gets nOption through
    /// EnableMenuItem. A list whose first entry is 0 changes nothing. For example, {101, 102, 0}
    /// makes two calls and stops at the 0.
    /// </summary>
    static unsafe internal void CConRowsView_AutoMergeMenus(CConRowsView* @__this, CMenu* popup, uint* items, uint nOption)
    {
        uint nMenu;
        int itemIndex = 0;
        if ((nMenu = items[0]) != 0)
        {
            do
            {
                CMenu_EnableMenuItem(popup, nMenu, nOption);
                itemIndex++;
                nMenu = items[itemIndex];
            } while (nMenu != 0);
        }
    }

    /// <summary>
    /// Freezing and unfreezing are left entirely to the grid. Without a grid they do nothing.
    /// </summary>
    static unsafe internal void CConRowsView_OnUpdateColumnsFreeze(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            pGridView.OnFreezeColumns();
        }
    }

    static unsafe internal void CConRowsView_OnUpdateColumnsUnFreeze(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            pGridView.OnUnFreezeColumns();
        }
    }

    /// <summary>
    /// Each selected column is hidden and also deselected, so a hidden column does not stay
    /// selected.
    /// </summary>
    static unsafe internal void CConRowsView_OnUpdateColumnsHide(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            foreach (DataGridViewColumn column in pGridView.SelectedColumns)
            {
                column.Visible = false;
                column.Selected = false;
            }
        }
    }

    /// <summary>
    /// Makes every hidden column visible again, whether it was hidden by the command above or in
    /// some other way.
    /// </summary>
    static unsafe internal void CConRowsView_OnUpdateColumnsShowHidden(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            foreach (DataGridViewColumn column in pGridView.Columns)
            {
                if (!column.Visible)
                {
                    column.Visible = true;
                }
            }
        }
    }

    /// <summary>
    /// The four alignment commands differ only in the option they pass to
    /// CConRowsView_OnCmdAlignColumns.
    /// </summary>
    static unsafe internal void CConRowsView_OnColumnsAlignLeft(CConRowsView* @__this)
    {
        CConRowsView_OnCmdAlignColumns(@__this, tagAlignOption.Option.AlignLeft);
    }

    static unsafe internal void CConRowsView_OnColumnsAlignRight(CConRowsView* @__this)
    {
        CConRowsView_OnCmdAlignColumns(@__this, tagAlignOption.Option.AlignRight);
    }

    static unsafe internal void CConRowsView_OnColumnsAlignDefault(CConRowsView* @__this)
    {
        CConRowsView_OnCmdAlignColumns(@__this, tagAlignOption.Option.AlignDefault);
    }

    static unsafe internal void CConRowsView_OnColumnsAlignCenter(CConRowsView* @__this)
    {
        CConRowsView_OnCmdAlignColumns(@__this, tagAlignOption.Option.AlignCenter);
    }

    static unsafe internal void CConRowsView_OnAddRow(CConRowsView* @__this)
    {
        CConRowsView_OnCmdAddRow(@__this);
    }

    /// <summary>
    /// Goes to the grid's new-row placeholder and starts editing it, with the cell text selected.
    /// It only acts when the grid allows adding rows, a new-row index exists (0 or more), a visible
    /// column exists and the view allows adding rows. Editing starts only if moving the current
    /// cell succeeds.
    /// </summary>
    static unsafe internal void CConRowsView_OnGotoNewRow(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null && pGridView.AllowUserToAddRows)
        {
            int row = pGridView.NewRowIndex;
            if (row >= 0)
            {
                int column = pGridView.FirstVisibleColumn;
                if (column >= 0 && CConRowsView_CanAddRows(@__this) && pGridView.SetCurrentCellAndKeepSelection(column, row, true))
                {
                    pGridView.BeginEdit(true);
                }
            }
        }
    }

    static unsafe internal void CConRowsView_OnEditCopy(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            pGridView.OnEditCopy();
        }
    }

    static unsafe internal void CConRowsView_OnEditPaste(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        // Pasting also needs the view to be readable and m_bNotOnACell to be false, so a paste
        // does nothing when the cursor is not on a cell.
        if (pGridView != null && CConRowsView_CanRead(@__this) && !@__this->m_bNotOnACell)
        {
            pGridView.OnEditPaste();
        }
    }

    static unsafe internal void CConRowsView_OnEditCut(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            pGridView.OnEditCut();
        }
    }

    static unsafe internal void CConRowsView_OnEditClear(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            pGridView.OnEditClear();
        }
    }

    static unsafe internal void CConRowsView_OnEditEdit(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            pGridView.OnEditEdit();
        }
    }

    /// <summary>
    /// Paste is offered only for an editable view while the clipboard holds text. Cut and copy
    /// below need only editability, and clear is always offered.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConRowsView_CanPaste(CConRowsView* @__this)
    {
        if (!CConRowsView_IsEditable(@__this))
            return false;

        return Clipboard.ContainsText();
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConRowsView_CanCutCopy(CConRowsView* @__this)
    {
        return CConRowsView_IsEditable(@__this);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    static unsafe internal bool CConRowsView_CanClear(CConRowsView* @__this)
    {
        return true;
    }

    /// <summary>
    /// A first selected column index of -1 means there is none. With a column found and at least
    /// one row, it places the current cell in that column on the current row (row 0 if there is no
    /// current cell). Rows are selected only if that move succeeds.
    /// </summary>
    static unsafe internal void CConRowsView_OnEditSelectAll(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            int first = pGridView.FirstDisplaySelectedColumnIndex;
            if (first != -1 && pGridView.Rows.Count > 0)
            {
                int row = (pGridView.CurrentCell == null) ? 0 : pGridView.CurrentCell.RowIndex;
                if (pGridView.SetCurrentCellAndKeepSelection(first, row, true))
                {
                    CConRowsView_OnSelectRows(@__this);
                }
            }
        }
    }

    /// <summary>
    /// Same anchoring steps as the select-all handler, but it ends by selecting columns instead of
    /// rows.
    /// </summary>
    static unsafe internal void CConRowsView_OnSelectColumn(CConRowsView* @__this)
    {
        ConDataGridView pGridView = CConRowsView_DataGridView(@__this);

        if (pGridView != null)
        {
            int first = pGridView.FirstDisplaySelectedColumnIndex;
            if (first != -1 && pGridView.Rows.Count > 0)
            {
                int row = (pGridView.CurrentCell == null) ? 0 : pGridView.CurrentCell.RowIndex;
                if (pGridView.SetCurrentCellAndKeepSelection(first, row, true))
                {
                    CConRowsView_OnSelectColumns(@__this);
                }
            }
        }
    }

    /// <summary>
    /// Casts the parent frame straight to the rows frame, so these three commands require the view
    /// to sit directly inside a CConRowsFrame.
    /// </summary>
    static unsafe internal void CConRowsView_OnLink(CConRowsView* @__this)
    {
        CConRowsFrame_OnCBLink((CConRowsFrame*)CWnd_GetParentFrame((CWnd*)@__this));
    }

    static unsafe internal void CConRowsView_OnLinkAndLabel(CConRowsView* @__this)
    {
        CConRowsFrame_OnCBLinkAndLabel((CConRowsFrame*)CWnd_GetParentFrame((CWnd*)@__this));
    }

    static unsafe internal void CConRowsView_OnLabel(CConRowsView* @__this)
    {
        CConRowsFrame_OnCBLabel((CConRowsFrame*)CWnd_GetParentFrame((CWnd*)@__this));
    }
}
