/*
 * Tests the frame's template combos, option toggles, auto view, links and labels, reactors, the
 * progress dialog and docking. Each test runs inside TestHost.Run and usually starts from
 * OpenWithTemplates, which registers link and label templates for PARTS, clears the host's links
 * and selects record 2. The tests reach frame and dialog windows through handles read from fixed
 * offsets in their objects and look them up in the stub window table. Host state such as
 * s_selection, s_zoomed, s_links and s_reactors is shared, so tests clear or add to it before
 * acting.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualC.MFC;
using Xunit;
using static TestHost;
using Select = CConDataView.eSelectType;

public unsafe class FrameTests
{
    private static CConDataView* OpenWithTemplates()
    {
        // Templates must be registered before Open, since the combos are filled when the frame
        // opens.
        Module1.s_linkTemplates["PARTS"] = new List<string> { "PartLink", "Supplier" };
        Module1.s_labelTemplates["PARTS"] = new List<string> { "PartLabel" };
        Module1.s_links.Clear();
        CConDataView* bar = Open();
        int n;
        Module1.CConDataView_SelectRecords(bar, Select.eSelectRange, S("2"), &n, 0, 0);
        return bar;
    }

    /// <summary>
    /// The link combo's handle sits at offset 460 of the frame and the label combo's at 544.
    /// </summary>
    private static Wnd Combo(bool link) => Module1.FindWnd(*(int*)((byte*)Frame + (link ? 460 : 544)));

    private static ATL.CStringT* Name(string text)
    {
        var s = (ATL.CStringT*)Module1.@new(4);
        s->m_pszData = Module1.NewStr(text);
        return s;
    }

    [Fact]
    public void TemplateCombosAddRemoveAndRename() => Run(() =>
    {
        OpenWithTemplates();
        // "<New>" always sits at index 0, ahead of the registered template names.
        Assert.Equal(new[] { "<New>", "PartLink", "Supplier" }, Combo(true).items);
        // The stub's exact search ignores case, so "partlink" counts as a duplicate of PartLink.
        Assert.False(Module1.AddTemplateName(Frame, true, Name("partlink"), true));
        Assert.True(Module1.AddTemplateName(Frame, true, Name("Owner"), true));
        // Owner is appended after "<New>", PartLink and Supplier, so it lands at index 3 and is
        // selected.
        Assert.Equal(3, Combo(true).curSel);
        Assert.True(Module1.RenameTemplateName(Frame, true, Name("PartLink"), Name("Part")));
        Assert.Equal("Part", Combo(true).items[1]);
        Assert.True(Module1.RemoveTemplateName(Frame, true, Name("Owner")));
        // Removing the selected name moves the selection back to "<New>".
        Assert.Equal(0, Combo(true).curSel);
        // 0x0363 is sent to the frame's handle at offset 32, and the idle update leaves auto view
        // disabled.
        Module1.SendMessageW(*(int*)((byte*)Frame + 32), 0x0363 /* WM_IDLEUPDATECMDUI */, 0u, 0);
        Assert.False(Frame->m_bAutoViewEnabled);
        Assert.True(Module1.CConDataView_SetLinkComponentName(Module1.CConDataViewManager_m_pView, S("supp")));
        // "supp" is matched as a prefix, as CB_SELECTSTRING does, and picks Supplier.
        Assert.Equal("Supplier", Combo(true).text);
        Assert.True(Frame->m_bAutoViewEnabled);
        Module1.EnableTemplateCombos(Frame, false);
        Assert.False(Frame->m_bAutoViewEnabled || Combo(false).enabled);
        Assert.Equal(Module1.ID_LINK, Module1.ConRowsFrameGetToolBarItemId(Frame));
    });

    [Fact]
    public void OptionTogglesExcludeEachOther() => Run(() =>
    {
        OpenWithTemplates();
        // The link option is turned on first, so the label toggle must turn it off.
        Cmd(Module1.ID_TOGGLE_LINK_OPTION, Frame);
        Cmd(Module1.ID_TOGGLE_LABEL_OPTION, Frame);
        Assert.Equal(new[] { false, true }, new[] { Frame->m_bLinkOption, Frame->m_bLabelOption });
        Module1.ToggleLinkOption(Frame);
        Assert.Equal(new[] { true, false }, new[] { Frame->m_bLinkOption, Frame->m_bLabelOption });
    });

    [Fact]
    public void HidingNeedsAutoViewAndAutoViewShowsLinkedObjects() => Run(() =>
    {
        CConDataView* bar = OpenWithTemplates();
        Module1.s_drawing.Add(7);
        Module1.s_selection.Clear();
        Module1.s_selection.Add(7);
        Cmd(Module1.ID_LINK, Frame);
        // Before auto view is on, HideAll fails.
        Assert.False(Module1.CConDataViewManager_HideAll(null, null));
        Cmd(Module1.ID_AUTO_VIEW, Frame);
        bool on = false;
        Assert.True(Module1.CConDataView_GetAutoViewState(bar, &on) && on);
        Module1.s_zoomed.Clear();
        Cmd(Module1.ID_PREV_ROW);
        Cmd(Module1.ID_NEXT_ROW);
        // Moving to the previous row and back zooms to the linked object 7.
        Assert.Equal(new[] { 7 }, Module1.s_zoomed);
        Assert.True(Module1.CConDataViewManager_HideAll(null, null));
        // The bar's handle is at offset 32, where CreateWnd writes it.
        Assert.False(Module1.FindWnd(*(int*)((byte*)bar + 32)).visible);
    });

    [Fact]
    public void LinksAndLabelsFollowTheSelectionAndOptions() => Run(() =>
    {
        CConDataView* bar = OpenWithTemplates();
        Module1.s_selection.Clear();
        Assert.True(Module1.CConDataView_Link(bar, CConDataView.eLinkMode.eLink));
        // With nothing selected, Link succeeds but creates nothing.
        Assert.Empty(Module1.s_links);
        Module1.s_selection.AddRange(new[] { Module1.HostAddObject(), Module1.HostAddObject() });
        Module1.CConDataView_Link(bar, CConDataView.eLinkMode.eLinkAndLabel);
        // Each selected object gets a link followed by a label.
        Assert.Equal(new[] { "link", "label", "link", "label" }, Module1.s_links.Select(l => l.kind));
        // The label text is the record's fields, each followed by a space.
        Assert.Equal("P2 Nut 5 ", Module1.s_links[1].text);
        Cmd(Module1.ID_TOGGLE_LABEL_OPTION, Frame);
        Module1.CConDataView_Link(bar, CConDataView.eLinkMode.eLinkAndLabel);
        // With the label option toggled, linking again brings the label count to four.
        Assert.Equal(4, Module1.s_links.Count(l => l.kind == "label"));
        Assert.True(Module1.CConDataView_ViewLinkedObjects(bar));
        Assert.Equal(6, Module1.s_zoomed.Count);
        // This link points at P4 on the first selected object.
        Module1.s_links.Add(new HostLink { kind = "link", objectId = Module1.s_selection[0], table = "PARTS", key = "P4" });
        Assert.True(Module1.CConDataView_DeleteLinks(bar));
        Assert.Equal(5, Module1.s_links.Count);
    });

    [Fact]
    public void ReactorsMarkRecordsAndSynchronizeReportsLostRecords() => Run(() =>
    {
        CConDataView* bar = OpenWithTemplates();
        Module1.s_selection.Clear();
        Module1.s_selection.Add(Module1.HostAddObject());
        Module1.CConDataView_Link(bar, CConDataView.eLinkMode.eLabel);
        Module1.s_links.Add(new HostLink { kind = "link", objectId = 99, table = "PARTS", key = "P9" });
        // Each registered reactor's modified callback is called with P2's link, which marks row 1
        // with "*".
        Module1.s_reactors.ForEach(r => ((delegate*<void*, AcDbDatabase*, CAseObj*, void>)r.modified)((void*)r.reactor, null, LinkOf("P2")));
        Assert.Equal("*", Grid.Rows[1].HeaderCell.Value);
        Assert.True(Module1.CConDataView_ClearMarks(bar));
        Assert.Null(Grid.Rows[1].HeaderCell.Value);
        Module1.CDataViewLinkTReactor_objectOverruled((CDataViewLinkTReactor*)Module1.s_reactors[0].reactor, null, LinkOf("P1"), LinkOf("P4"));
        // objectOverruled marks both the old and the new record, P1 and P4, in rows 0 and 3.
        Assert.Equal(new object[] { "*", null, null, "*" }, Enumerable.Range(0, 4).Select(i => Grid.Rows[i].HeaderCell.Value));
        Module1.CConRowsView_OnSortColumn(RowsView, 1, 2);
        // The marks follow their records when the rows are sorted.
        Assert.Equal(new object[] { null, "*", null, "*" }, Enumerable.Range(0, 4).Select(i => Grid.Rows[i].HeaderCell.Value));
        System.IO.File.WriteAllText(System.IO.Path.Combine(Module1.s_dataDir, "PARTS.csv"), Parts.Replace("Nut", "Screw"));
        // Reload rereads PARTS.csv, so the label for P2 picks up the changed field.
        Assert.True(Module1.CConDataView_Reload(bar));
        Assert.Equal("P2 Screw 5 ", Module1.s_links[0].text);
        var output = new System.IO.StringWriter();
        System.Console.SetOut(output);
        Assert.True(Module1.CConDataView_Synchronize(bar));
        System.Console.SetOut(new System.IO.StreamWriter(System.Console.OpenStandardOutput()) { AutoFlush = true });
        // The link to object 99 has key P9, which has no record, so Synchronize reports it.
        Assert.Contains("1 of 2 links have no record; link object 99 key P9", output.ToString());
    });

    private static CAseObj* LinkOf(string key)
    {
        var obj = (CAseObj*)Module1.@new((uint)sizeof(CAseObj));
        obj->m_strTable = Module1.NewStr("PARTS");
        obj->m_strKey = Module1.NewStr(key);
        return obj;
    }

    [Fact]
    public void ProgressCancelReachesTheDialogThroughThePump() => Run(() =>
    {
        Open();
        CProgressDlg* dlg = Module1.ProgressDlgCreate();
        Module1.SetPercentDone(dlg, 40);
        // The progress control's handle is at offset 236 of the dialog.
        Assert.Equal(40, Module1.FindWnd(*(int*)((byte*)dlg + 236)).pos);
        // 273 is WM_COMMAND and wParam 2 is IDCANCEL, posted to the dialog's own window at offset
        // 32. It is only queued until messages are pumped.
        Module1.PostMessageW(*(int*)((byte*)dlg + 32), 273u, 2u, 0);
        int abort = 0;
        Module1.CheckForCancel(dlg, &abort);
        // The cancel reaches the dialog only when CheckForCancel gets the queued message
        // delivered.
        Assert.Equal(1, abort);
    });

    [Fact]
    public void TheBarDocksFloatsAndOffersItsOptionsOnF1() => Run(() =>
    {
        CConDataView* bar = OpenWithTemplates();
        Module1.SetBarFloating((CControlBar*)bar, true);
        // The float and dock changes take effect only once the posted messages are pumped.
        Pump();
        Assert.True(bar->m_bWasFloating && !bar->m_bDocked);
        int title = Module1.NewStr("Parts view");
        Module1.CConDataView_SetWindowTitle(bar, (ATL.CStringW*)&title);
        // The title goes to the bar's grandparent window, the floating frame.
        Assert.Equal("Parts view", Module1.FindWnd((int)Module1.GetParent(Module1.GetParent(((CWnd*)bar)->m_hWnd))).text);
        Module1.SetBarFloating((CControlBar*)bar, false);
        Pump();
        Assert.True(bar->m_bDocked && !bar->m_bWasFloating);
        // 0xF000 is CBRS_ALIGN_ANY in MFC.
        Assert.Equal(0xF000u, ((CControlBar*)bar)->m_dwStyle & 0xF000u);
        // 112 is VK_F1, so GetKeyState reports F1 down while WM_HELP (83) is handled.
        Module1.s_keysDown.Add(112);
        // The next TrackPopupMenu returns this command, so the F1 menu toggles the label option.
        Module1.s_chosenCommand = Module1.ID_TOGGLE_LABEL_OPTION;
        var help = new tagHELPINFO();
        Assert.Equal(1, Module1.SendMessageW(((CWnd*)bar)->m_hWnd, 83u, 0u, (int)&help));
        Module1.s_keysDown.Clear();
        Assert.True(Frame->m_bLabelOption);
    });
}
