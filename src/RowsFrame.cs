/*
 * Builds the rows frame: a toolbar, a link and a label template combo, and the rows view below
 * them, with its vtable, runtime class and message map made on first use. RefreshFrame derives
 * every toolbar button's enabled and checked state from the frame's lock and option flags, the
 * combos' selections and whether the view holds a recordset; it runs on creation, after toggles
 * and after template changes. The link commands pair the current record's first-column key with
 * each id in the shared s_selection list and append entries to s_links. Synchronize checks those
 * entries against the table's keys, and reload refreshes label texts. The view's part gathers the
 * links of the selected records for zooming, selecting and deleting, and marks a record when a
 * link reactor reports its object modified, erased or overruled.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ConDataGrid;
using Microsoft.VisualC.MFC;

internal unsafe partial class Module1
{
    /////////////////////////////////////////////////////////////////////////////
    // CConRowsFrame: construction, runtime class, message map, creation

    private static int s_vtblRowsFrame;
    private static CRuntimeClass* s_classRowsFrame;
    private static AFX_MSGMAP* s_mapRowsFrame;

    /// <summary>
    /// Points a frame's vfptr at the shared table, which overrides the runtime class, message map
    /// and PreCreateWindow slots, and returns the same pointer so the call can follow allocation.
    /// </summary>
    internal static CConRowsFrame* ConRowsFrameConstruct(CConRowsFrame* frame)
    {
        // Zero means the table is not built yet; the first frame builds it and later frames reuse
        // it.
        if (s_vtblRowsFrame == 0)
        {
            s_vtblRowsFrame = MakeVtable((VT.GetRuntimeClass, (nint)(delegate*<CRuntimeClass*>)&ConRowsFrameGetThisClass),
                (VT.GetMessageMap, (nint)(delegate*<CConRowsFrame*, AFX_MSGMAP*>)&ConRowsFrameGetMessageMap),
                (VT.PreCreateWindow, (nint)(delegate*<CConRowsFrame*, tagCREATESTRUCTW*, int>)&ConRowsFramePreCreateWindow));
        }
        frame->vfptr = s_vtblRowsFrame;
        return frame;
    }

    internal static CRuntimeClass* ConRowsFrameGetThisClass()
    {
        return MakeClass(ref s_classRowsFrame, "CConRowsFrame", 616, &ConRowsFrameGetBaseClass, &ConRowsFrameCreateObject);
    }

    /// <summary>
    /// Casts a handler that takes only the frame to nint for OnCommand; handlers with other
    /// parameters, such as OnRefreshCommand or OnKickIdle, are cast inline with their own
    /// signatures.
    /// </summary>
    private static nint F(delegate*<CConRowsFrame*, void> pfn) => (nint)pfn;

    internal static AFX_MSGMAP* ConRowsFrameGetThisMessageMap()
    {
        // ID_LINK, ID_LABEL and ID_LINK_AND_LABEL are mapped here, and the view's map also maps
        // them to the view's own handlers. The combo range covers both combo ids, 26036 and 26037,
        // and goes to the same OnRefreshCommand as WM_IDLEUPDATECMDUI.
        return MakeMessageMap(ref s_mapRowsFrame, null,
            OnMessage(1 /* WM_CREATE */, (nint)(delegate*<CConRowsFrame*, tagCREATESTRUCTW*, int>)&ConRowsFrameOnCreate, Sig.ip),
            OnCommand(ID_TOGGLE_LINK_OPTION, F(&OnToggleLinkOption)),
            OnCommand(ID_TOGGLE_LABEL_OPTION, F(&OnToggleLabelOption)),
            OnCommandRange(IDC_LINK_COMBO, IDC_LABEL_COMBO, (nint)(delegate*<CConRowsFrame*, int, void>)&OnRefreshCommand),
            OnMessage(0x0363 /* WM_IDLEUPDATECMDUI */, (nint)(delegate*<CConRowsFrame*, int, void>)&OnRefreshCommand, Sig.vw),
            OnMessage(WM_KICKIDLE, (nint)(delegate*<CConRowsFrame*, uint, int, int>)&OnKickIdle),
            OnMessage(2 /* WM_DESTROY */, (nint)(delegate*<CConRowsFrame*, void>)&ConRowsFrameOnDestroy, Sig.vv),
            OnCommand(ID_EMPTY, F(&OnEmptyHandler)),
            OnCommand(ID_LINK, F(&CConRowsFrame_OnCBLink)),
            OnCommand(ID_LABEL, F(&CConRowsFrame_OnCBLabel)),
            OnCommand(ID_LINK_AND_LABEL, F(&CConRowsFrame_OnCBLinkAndLabel)),
            OnCommand(ID_SYNCHRONIZE, F(&CConRowsFrame_OnCBSynchronize)),
            OnCommand(ID_RELOAD, F(&CConRowsFrame_OnCBReload)),
            OnCommand(ID_AUTO_VIEW, F(&CConRowsFrame_OnAutoView)),
            OnCommand(ID_AUTO_SELECT, F(&CConRowsFrame_OnAutoSelect)));
    }

    /// <summary>Makes the toolbar and the link and label combos (index 0 the new-entry slot, then the host's
    /// template names of the table named by the create parameters), with the frame's font.</summary>
    internal static int ConRowsFrameOnCreate(CConRowsFrame* frame, tagCREATESTRUCTW* cs)
    {
        // The int at byte offset 32 is used as the frame's window handle: here as the children's
        // parent, and in RecalcLayout and EnableDocking as an HWND.
        int hwnd = *(int*)((byte*)frame + 32);
        CreateWnd(&frame->m_wndToolBar, hwnd, (int)IDC_TOOLBAR, "toolbar", "", 0);
        // Each entry is split on '|'. "Link|26012" makes a button with text "Link" and control id
        // 26012 (ID_LINK) under the toolbar's own handle, which is how SetToolBarButton later
        // finds it by command id.
        foreach (string button in ToolBarButtons)
            CreateWnd(null, *(int*)((byte*)&frame->m_wndToolBar + 32), int.Parse(button.Split('|')[1]), "button", button.Split('|')[0], 0);
        // The combos' control ids fall in the message map's IDC_LINK_COMBO to IDC_LABEL_COMBO
        // range, so their notifications reach OnRefreshCommand.
        CreateWnd(&frame->m_wndLinkCombo, hwnd, (int)IDC_LINK_COMBO, "combo", "", 0);
        CreateWnd(&frame->m_wndLabelCombo, hwnd, (int)IDC_LABEL_COMBO, "combo", "", 0);
        // The CFont is allocated raw and given the stock DEFAULT_GUI_FONT handle instead of a
        // newly created font.
        frame->m_pFont = (CFont*)@new((uint)sizeof(CFont));
        frame->m_pFont->m_hObject = GetStockObject(17 /* DEFAULT_GUI_FONT */);
        // The font is applied only when the handle is non-null; otherwise the combos keep their
        // default font.
        if (CFont_operator_HFONT(frame->m_pFont) != null)
        {
            CWnd_SetFont((CWnd*)&frame->m_wndLinkCombo, frame->m_pFont, 0);
            CWnd_SetFont((CWnd*)&frame->m_wndLabelCombo, frame->m_pFont, 0);
        }
        // The create parameters carry the table name, which keys both template dictionaries.
        string table = Str(cs->lpCreateParams);
        FillTemplateCombo(&frame->m_wndLinkCombo, s_linkTemplates, table);
        FillTemplateCombo(&frame->m_wndLabelCombo, s_labelTemplates, table);
        // Unlocked and refreshed so the toolbar's states match the filled combos; returning 0 lets
        // creation continue.
        UpdateTemplateState(frame, false, true);
        return 0;
    }

    private static void FillTemplateCombo(CComboBox* combo, Dictionary<string, List<string>> templates, string table)
    {
        List<string> names;
        // An unknown table leaves names null, which the next lines treat as an empty list.
        templates.TryGetValue(table, out names);
        // "<New>" is always item 0, so template names start at index 1; RefreshFrame and MakeLinks
        // treat a selection above 0 as a real template.
        foreach (string name in new[] { "<New>" }.Concat(names ?? new List<string>()))
        {
            // Each name is copied to a native string for the combo and freed right after it is
            // added.
            int szName = NewStr(name);
            ComboBoxAddString(combo, (char*)szName);
            free((void*)szName);
        }
        // Selects the first template when there is one, otherwise "<New>": for ["A", "B"] the
        // items are "<New>", "A", "B" and the selection is 1.
        ComboBoxSetCurSel(combo, names != null && names.Count > 0 ? 1 : 0);
    }

    /// <summary>Frees the frame's font that +232 holds.</summary>
    internal static void ReleaseHandle(uint h)
    {
        free((void*)h);
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsFrame: state, layout, toolbar

    private static CConRowsView* FrameView(CConRowsFrame* frame)
    {
        // The view is the frame's child with AFX_IDW_PANE_FIRST; this can be null, and each caller
        // here checks for it.
        return (CConRowsView*)WndGetDlgItem((CWnd*)frame, 0xE900 /* AFX_IDW_PANE_FIRST */);
    }

    internal static void UpdateTemplateState(CConRowsFrame* frame, bool locked, bool refresh)
    {
        // The lock takes effect only through RefreshFrame, which disables auto view and auto
        // select while it is set. With refresh false the flag is just recorded.
        frame->m_bViewLocked = locked;
        if (refresh)
            RefreshFrame(frame);
    }

    /// <summary>The toolbar buttons' enabled and checked states from the current state. Auto view and auto select
    /// are enabled only when the view is not locked and a link template is selected.</summary>
    internal static void RefreshFrame(CConRowsFrame* frame)
    {
        // Stored, not just applied to the buttons, because OnAutoView, OnAutoSelect and the view's
        // ApplyAutoStates read these flags.
        frame->m_bAutoViewEnabled = frame->m_bAutoSelectEnabled = !frame->m_bViewLocked && IsLinkTemplateSelected(frame, false);
        CConRowsView* view = FrameView(frame);
        // bReady means a view with an open recordset; it gates link, label, synchronize and
        // reload.
        bool bReady = view != null && GetRecordset(view) != null;
        bool bLink = bReady && IsLinkTemplateSelected(frame, false);
        SetToolBarButton(frame, ID_LINK, bLink, false);
        // The label button also needs a label template past "<New>" at index 0.
        SetToolBarButton(frame, ID_LABEL, bReady && CComboBox_GetCurSel(&frame->m_wndLabelCombo) > 0, false);
        SetToolBarButton(frame, ID_LINK_AND_LABEL, bLink, false);
        // The option toggles stay enabled and only show their flag as a check.
        SetToolBarButton(frame, ID_TOGGLE_LINK_OPTION, true, frame->m_bLinkOption);
        SetToolBarButton(frame, ID_TOGGLE_LABEL_OPTION, true, frame->m_bLabelOption);
        SetToolBarButton(frame, ID_AUTO_VIEW, frame->m_bAutoViewEnabled, frame->m_bAutoView);
        SetToolBarButton(frame, ID_AUTO_SELECT, frame->m_bAutoSelectEnabled, frame->m_bAutoSelect);
        SetToolBarButton(frame, ID_SYNCHRONIZE, bReady, false);
        SetToolBarButton(frame, ID_RELOAD, bReady, false);
    }

    private static void SetToolBarButton(CConRowsFrame* frame, uint nID, bool bEnable, bool bCheck)
    {
        // Buttons are found among the toolbar's children by the command id given at creation.
        CWnd* button = WndGetDlgItem((CWnd*)&frame->m_wndToolBar, (int)nID);
        WndEnableWindow(button, bEnable ? 1 : 0);
        // BM_SETCHECK with 1 or 0 checks or clears the button.
        SendMessageW(button->m_hWnd, 241 /* BM_SETCHECK */, bCheck ? 1u : 0u, 0);
    }

    /// <summary>The toolbar on top, the two combos side by side under it, the view in the rest.</summary>
    internal static void CConRowsFrame_RecalcLayout(CConRowsFrame* frame)
    {
        // Example: a client 401 pixels wide gives the toolbar 0 to 401 at height 26. The link
        // combo is 200 wide and the label combo 201 wide from x 200, both at y 26 and 22 high. The
        // view runs from y 48 (26 + 22) to the bottom.
        tagRECT r;
        GetClientRect(*(HWND__**)((byte*)frame + 32), &r);
        CWnd_SetWindowPos((CWnd*)&frame->m_wndToolBar, null, 0, 0, r.right, 26, 4u);
        CWnd_SetWindowPos((CWnd*)&frame->m_wndLinkCombo, null, 0, 26, r.right / 2, 22, 4u);
        CWnd_SetWindowPos((CWnd*)&frame->m_wndLabelCombo, null, r.right / 2, 26, r.right - r.right / 2, 22, 4u);
        CConRowsView* view = FrameView(frame);
        // The view height is clamped to 0 when the client is under 48 pixels high. Flag 4 is
        // SWP_NOZORDER, so only position and size change.
        if (view != null)
            CWnd_SetWindowPos((CWnd*)view, null, 0, 48, r.right, System.Math.Max(r.bottom - 48, 0), 4u);
    }

    internal static void CConRowsFrame_OnViewChanged(CConRowsFrame* frame)
    {
        if (frame != null)
            RefreshFrame(frame);
    }

    /// <summary>The bar cannot be docked during print preview; restore gives its docking back.</summary>
    internal static void CConRowsFrame_EnableDocking(CConRowsFrame* frame, [MarshalAs(UnmanagedType.U1)] bool bPreview,
        [MarshalAs(UnmanagedType.U1)] bool bRestore)
    {
        // The control bar is looked up from the frame's parent window; nothing happens when that
        // window has no CWnd.
        var bar = (CControlBar*)CWnd_FromHandle(GetParent(*(HWND__**)((byte*)frame + 32)));
        if (bar == null)
            return;
        // Preview clears the docking alignment bits and restore sets them; with both true, restore
        // runs last and wins.
        if (bPreview)
            bar->m_dwStyle &= ~0xF000u;
        if (bRestore)
            bar->m_dwStyle |= 0xF000u; // CBRS_ALIGN_ANY
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRowsFrame_SetLinkComponentName(CConRowsFrame* frame, char* szTemplateName)
    {
        // The link template decides link, auto view and auto select, so the lock state is kept and
        // the toolbar refreshed. The return value says whether the name was found.
        bool bFound = SelectLinkTemplate(frame, szTemplateName);
        UpdateTemplateState(frame, frame->m_bViewLocked, true);
        return bFound;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool CConRowsFrame_SetConnectionComponentName(CConRowsFrame* frame, char* szTemplateName)
    {
        // A label template change affects only the label button, so the lock is left alone.
        bool bFound = SelectLabelTemplate(frame, szTemplateName);
        RefreshFrame(frame);
        return bFound;
    }

    internal static void CConRowsFrame_OnAutoView(CConRowsFrame* frame)
    {
        // When disabled, the command leaves the flag as it is but still refreshes.
        if (frame->m_bAutoViewEnabled)
            frame->m_bAutoView = !frame->m_bAutoView;
        RefreshFrame(frame);
    }

    internal static void CConRowsFrame_OnAutoSelect(CConRowsFrame* frame)
    {
        if (frame->m_bAutoSelectEnabled)
            frame->m_bAutoSelect = !frame->m_bAutoSelect;
        RefreshFrame(frame);
    }

    /////////////////////////////////////////////////////////////////////////////
    // CConRowsFrame: links and labels

    private static string TableName(CConRowsView* view)
    {
        return CConRecordset_Table(GetRecordset(view)).TableName;
    }

    /// <summary>The record's text as a label shows it: its values separated by spaces.</summary>
    private static string LabelText(CConRowsView* view, string key)
    {
        // The record is found by comparing the first column (index 0) as text with the key. The
        // row ("7", "Pump", "On") gives "7 Pump On", and no match gives "?".
        DataRow row = CConRecordset_Table(GetRecordset(view)).Rows.Cast<DataRow>().FirstOrDefault(r => r[0].ToString() == key);
        return row == null ? "?" : string.Join(" ", row.ItemArray);
    }

    /// <summary>The key (column 1) of the current record; null, with a message, when there is none or nothing is picked.</summary>
    private static string CurrentKey(CConRowsFrame* frame, CConRowsView* view)
    {
        // The current grid row is mapped to its record index; the new-row line counts as no
        // record.
        int nRecord = RecordIndexFromRow(view, GetCurrentRow(view));
        bool bNew;
        if (!IsValidRecordIndex(view, nRecord, &bNew) || bNew)
        {
            HostMessageBox("No record is current.", 0);
            return null;
        }
        // s_selection is the shared list of selected drawing object ids that the links attach to.
        if (s_selection.Count == 0)
        {
            HostMessageBox("No drawing object is selected.", 0);
            return null;
        }
        // The key is the first column's text of that record.
        return CConRecordset_Table(GetRecordset(view)).Rows[nRecord][0].ToString();
    }

    /// <summary>Links (kind "link") or labels (kind "label") the current record to every selected object with the
    /// selected template; a label is a new drawing object showing the record.</summary>
    private static void MakeLinks(CConRowsFrame* frame, bool bLink, bool bLabel)
    {
        CConRowsView* view = FrameView(frame);
        // A pending edit is committed first, so the key read later matches the stored record; if
        // the commit fails nothing is linked.
        if (view == null || GetRecordset(view) == null || !SyncGrid(view, true))
            return;
        // These hold native strings filled by GetLinkTemplate and GetLabelTemplate, released with
        // SetStr(null) at the end.
        int strTemplate = 0, strLabel = 0;
        bool bNew;
        // Either requested kind without a usable template stops the whole command, so
        // link-and-label adds neither when one is missing.
        if (bLink && (!IsLinkTemplateSelected(frame, false) || !GetLinkTemplate(frame, (ATL.CStringT*)&strTemplate, &bNew))
            || bLabel && (CComboBox_GetCurSel(&frame->m_wndLabelCombo) <= 0 || !GetLabelTemplate(frame, (ATL.CStringT*)&strLabel, &bNew)))
        {
            HostMessageBox("No template is selected.", 0);
            return;
        }
        string key = CurrentKey(frame, view);
        // A null key, already reported by CurrentKey, makes the loop empty.
        foreach (int id in key == null ? new List<int>() : s_selection)
        {
            if (bLink)
                s_links.Add(new HostLink { kind = "link", objectId = id, table = TableName(view), key = key, template = Str(strTemplate) });
            if (bLabel)
            {
                AcDbObjectId label;
                // Each label is a new host object, and its id becomes the entry's objectId; a
                // label entry does not store the selected object's id.
                AcDbObjectId_AcDbObjectId(&label)->m_id = HostAddObject();
                s_links.Add(new HostLink { kind = "label", objectId = label.m_id, table = TableName(view), key = key, template = Str(strLabel), text = LabelText(view, key) });
            }
        }
        SetStr(&strTemplate, null);
        SetStr(&strLabel, null);
    }

    internal static void CConRowsFrame_OnCBLink(CConRowsFrame* frame)
    {
        MakeLinks(frame, true, false);
    }

    internal static void CConRowsFrame_OnCBLabel(CConRowsFrame* frame)
    {
        MakeLinks(frame, false, true);
    }

    /// <summary>The link option makes links only, the label option labels only, neither both.</summary>
    internal static void CConRowsFrame_OnCBLinkAndLabel(CConRowsFrame* frame)
    {
        // Link option alone gives (true, false), label option alone (false, true), and neither
        // gives (true, true). With both on, both are false: MakeLinks still checks the record and
        // selection but adds nothing.
        MakeLinks(frame, !frame->m_bLabelOption, !frame->m_bLinkOption);
    }

    /// <summary>Checks every link of the table against the records with a progress dialog and reports the links
    /// whose record is gone.</summary>
    internal static void CConRowsFrame_OnCBSynchronize(CConRowsFrame* frame)
    {
        CConRowsView* view = FrameView(frame);
        if (view == null || GetRecordset(view) == null)
            return;
        string table = TableName(view);
        // Only this table's links are checked, against the set of the table's first-column keys.
        List<HostLink> links = s_links.Where(l => l.table == table).ToList();
        var keys = new HashSet<string>(CConRecordset_Table(GetRecordset(view)).Rows.Cast<DataRow>().Select(r => r[0].ToString()));
        CProgressDlg* dlg = ProgressDlgCreate();
        var broken = new List<HostLink>();
        int bAbort = 0;
        for (int i = 0; i < links.Count && bAbort == 0; i++)
        {
            // The percent is set after each link: with 4 links it goes 25, 50, 75, 100. The
            // division runs only inside the loop, so zero links never divide by zero.
            SetPercentDone(dlg, (i + 1) * 100 / links.Count);
            if (!keys.Contains(links[i].key))
                broken.Add(links[i]);
            // CheckForCancel sets bAbort nonzero when the user cancels, which ends the loop before
            // the next link.
            CheckForCancel(dlg, &bAbort);
        }
        // The dialog's window is destroyed before the object is deleted.
        DestroyWindow(*(int*)((byte*)dlg + 32));
        OperatorDelete(dlg);
        // On cancel, broken counts only the links checked so far, while the total is all of the
        // table's links. An example message: "1 of 4 links have no record; link object 12 key 7".
        HostMessageBox((bAbort != 0 ? "Synchronize cancelled. " : "") + broken.Count + " of " + links.Count + " links have no record"
            + string.Concat(broken.Select(l => "; " + l.kind + " object " + l.objectId + " key " + l.key)), 0);
    }

    /// <summary>Re-reads the table and refreshes every label's text.</summary>
    internal static void CConRowsFrame_OnCBReload(CConRowsFrame* frame)
    {
        CConRowsView* view = FrameView(frame);
        if (view == null || GetRecordset(view) == null)
            return;
        // Requery commits a pending edit first. If it stops early, labels are still refreshed from
        // the table the recordset holds.
        CConRowsView_Requery(view, true);
        // Label texts are recomputed from the records; a label whose record is gone gets "?".
        foreach (HostLink label in s_links.Where(l => l.kind == "label" && l.table == TableName(view)))
            label.text = LabelText(view, label.key);
    }
}

internal unsafe partial class Module1
{
    /////////////////////////////////////////////////////////////////////////////
    // CConRowsView: linked objects and marks

    /// <summary>The drawing objects linked (links and labels) to the selected records, or to the current one.</summary>
    private static void GatherLinkedObjects(CConRowsView* view, tagCSelObjKeyValues* pValues)
    {
        ConDataGridView grid = CConRowsView_DataGridView(view);
        // Cleared first so the early return leaves an empty result.
        CSelObjKeyValues_RemoveAll(pValues);
        if (grid == null || GetRecordset(view) == null)
            return;
        DataTable table = CConRecordset_Table(GetRecordset(view));
        // Selected cells give their distinct rows; with none selected, the current row is used
        // when there is one.
        List<int> rows = grid.SelectedCells.Cast<DataGridViewCell>().Select(c => c.RowIndex).Distinct().ToList();
        if (rows.Count == 0 && GetCurrentRow(view) >= 0)
            rows.Add(GetCurrentRow(view));
        foreach (int row in rows)
        {
            bool bNew;
            int nRecord = RecordIndexFromRow(view, row);
            // The new-row line and indexes without a record are skipped.
            if (!IsValidRecordIndex(view, nRecord, &bNew) || bNew)
                continue;
            string key = table.Rows[nRecord][0].ToString();
            // Links and labels both count, matched on table name and key.
            foreach (HostLink link in s_links.Where(l => l.table == table.TableName && l.key == key))
            {
                // Both arrays grow together so index n pairs an object id with its key.
                int n = pValues->m_ids.m_nSize;
                CDWordArray_SetSize(&pValues->m_ids, n + 1, -1);
                CStringArray_SetSize(&pValues->m_keys, n + 1, -1);
                ((int*)pValues->m_ids.m_pData)[n] = link.objectId;
                SetStr((int*)pValues->m_keys.m_pData + n, key);
            }
        }
    }

    private static List<int> LinkedObjects(CConRowsView* view, List<string> keys = null)
    {
        // A zeroed stack struct receives the arrays; RemoveAll at the end releases them before it
        // goes out of scope.
        tagCSelObjKeyValues values = default(tagCSelObjKeyValues);
        GatherLinkedObjects(view, &values);
        var ids = new List<int>();
        for (int i = 0; i < CDWordArray_GetSize(&values.m_ids); i++)
        {
            ids.Add(((int*)values.m_ids.m_pData)[i]);
            // keys, when given, is filled in step with ids, so ids[i] and keys[i] form one pair.
            keys?.Add(Str(((int*)values.m_keys.m_pData)[i]));
        }
        CSelObjKeyValues_RemoveAll(&values);
        return ids;
    }

    /// <summary>The host zooms to the objects linked to the selected records.</summary>
    internal static void CConRowsView_OnViewLinkedObjects(CConRowsView* @__this)
    {
        HostZoomObjects(LinkedObjects(@__this));
    }

    /// <summary>The objects linked to the selected records become the drawing's selection set.</summary>
    internal static void SelectLinkedObjects(CConRowsView* view)
    {
        s_selection.Clear();
        s_selection.AddRange(LinkedObjects(view));
    }

    /// <summary>Removes the links of the selected records.</summary>
    internal static void CConRowsView_OnDeleteLinks(CConRowsView* @__this)
    {
        var keys = new List<string>();
        List<int> ids = LinkedObjects(@__this, keys);
        string table = TableName(@__this);
        // Only "link" entries go, and only when the entry's object id and key appear at the same
        // position in the gathered pairs. Label entries stay.
        s_links.RemoveAll(l => l.kind == "link" && l.table == table && ids.Where((id, i) => id == l.objectId && keys[i] == l.key).Any());
    }

    internal static void CConRowsView_OnClearMarks(CConRowsView* @__this)
    {
        // Clears the mark indices and the "*" flags that LoadGridRows puts in row headers.
        CIntArray_SetSize(&@__this->m_marks, 0, -1);
        ConDataGridView grid = CConRowsView_DataGridView(@__this);
        if (grid != null)
            foreach (DataGridViewRow row in grid.Rows)
                row.HeaderCell.Value = null;
    }

    /// <summary>Marks the record of a link in the open view of its table and refreshes the view.</summary>
    private static void MarkLinkRecord(CAseObj* pObj)
    {
        CConDataView* pView = CConDataViewManager_m_pView;
        // Acts only when the data view is ready and shows the object's table.
        if (!CConDataView_IsReady(pView) || TableName(pView->m_pRowsView) != Str(pObj->m_strTable))
            return;
        CConRowsView* view = pView->m_pRowsView;
        // Marks are turned into keys, the object's key is added, and they are turned back into
        // indices. A key not in the table adds no mark, and a key already marked stays marked
        // once.
        List<string> keys = MarkedKeys(view);
        keys.Add(Str(pObj->m_strKey));
        SetMarkedKeys(view, keys);
        // The grid is reloaded to show the new "*" flags.
        RefreshGridView(view);
    }

    internal static void CDataViewLinkTReactor_AseObjectModified(CDataViewLinkTReactor* @__this, AcDbDatabase* pDwg, CAseObj* pObj)
    {
        MarkLinkRecord(pObj);
    }

    /// <summary>The link is gone: its record is marked.</summary>
    internal static void CDataViewLinkTReactor_AseObjectErased(CDataViewLinkTReactor* @__this, AcDbDatabase* pDwg, CAseObj* pObj,
        EAsiBoolean pErasing)
    {
        MarkLinkRecord(pObj);
    }

    /// <summary>The new link replaces the old: both records are marked.</summary>
    internal static void CDataViewLinkTReactor_AseObjectOverruled(CDataViewLinkTReactor* @__this, AcDbDatabase* pDwg, CAseObj* pOld,
        CAseObj* pNew)
    {
        // Old is marked first, then new; each call re-reads the marks, so neither mark is lost.
        MarkLinkRecord(pOld);
        MarkLinkRecord(pNew);
    }
}
