// Stand-in for the CAD host: a plain stand-in that lets the plug-in run. A WinForms main frame, a drawing of
// numbered objects with a selection set, a link and label store, the tables of its SQL environment
// (DATADIR/TABLE.csv), the reactor registry, the UI base classes and the host command line (Main).
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.VisualC.MFC;

[StructLayout(LayoutKind.Explicit, Size = 8)] internal struct AcDbDatabase { [FieldOffset(0)] internal int m_id; }
[StructLayout(LayoutKind.Explicit, Size = 4)] internal struct AcDbObjectId { [FieldOffset(0)] internal int m_id; }
[StructLayout(LayoutKind.Explicit, Size = 12)] internal struct AcDbHostApplicationServices { [FieldOffset(8)] internal int m_pWorkingDatabase; }
[StructLayout(LayoutKind.Explicit, Size = 160)] internal struct CAdUiDockControlBar { [FieldOffset(0)] internal int vfptr; }
[StructLayout(LayoutKind.Explicit, Size = 204)] internal struct CAcUiDialog { [FieldOffset(0)] internal int vfptr; }
[StructLayout(LayoutKind.Explicit, Size = 92)] internal struct CAcUiComboBox { [FieldOffset(0)] internal int vfptr; }
/// <summary>A link or label: drawing object, table, key.</summary>
[StructLayout(LayoutKind.Explicit, Size = 12)] internal struct CAseObj { [FieldOffset(0)] internal int m_objectId; [FieldOffset(4)] internal int m_strTable; [FieldOffset(8)] internal int m_strKey; }
[StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CAsePath { [FieldOffset(0)] internal int m_strTable; }
internal enum EAsiBoolean { BFalse, BTrue }

/// <summary>A link of a drawing object to a record (kind "link"), or a label showing a record (kind "label").</summary>
internal class HostLink
{
    internal int objectId;
    internal string kind, table, key, template, text;
}

internal unsafe partial class Module1
{
    internal static Form s_hostForm;
    internal static string s_dataDir = ".";
    private static CFrameWnd* s_mainFrame;
    private static int s_dockBar;
    private static AcDbHostApplicationServices* s_services;
    internal static readonly SortedSet<int> s_drawing = new SortedSet<int>();
    internal static readonly List<int> s_selection = new List<int>();
    internal static readonly List<HostLink> s_links = new List<HostLink>();
    internal static readonly List<int> s_zoomed = new List<int>();
    private static int s_nextObjectId = 1;
    /// <summary>Registered reactors: the reactor and its objectModified, objectErased, objectOverruled.</summary>
    internal static readonly List<(int reactor, string kind, nint modified, nint erased, nint overruled)> s_reactors =
        new List<(int, string, nint, nint, nint)>();
    /// <summary>Link and label template names by table.</summary>
    internal static readonly Dictionary<string, List<string>> s_linkTemplates = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase),
        s_labelTemplates = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

    // ---- The main frame and the working database

    internal static CWnd* acedGetAcadFrame()
    {
        if (s_mainFrame == null)
        {
            s_mainFrame = (CFrameWnd*)@new(232u);
            s_mainFrame->vfptr = MakeVtable((VT.GetRuntimeClass, (nint)(delegate*<CRuntimeClass*>)&FrameWndGetThisClass));
            int hwnd = CreateWnd(s_mainFrame, 0, 0, "mainframe", "Host", 0);
            s_dockBar = CreateWnd(null, hwnd, 0xE81B /* AFX_IDW_DOCKBAR_TOP */, "dockbar", "", 0);
        }
        return (CWnd*)s_mainFrame;
    }

    internal static AcDbHostApplicationServices* acdbHostApplicationServices()
    {
        if (s_services == null)
        {
            s_services = (AcDbHostApplicationServices*)@new(12u);
            // The working database is a bare zero-filled 8-byte block with none of the host
            // database's content.
            s_services->m_pWorkingDatabase = (int)@new(8u);
        }
        return s_services;
    }

    /// <summary>Shows a control in the main frame's window.</summary>
    internal static void HostPlaceControl(Control control)
    {
        control.Dock = DockStyle.Fill;
        s_hostForm?.Controls.Add(control);
    }

    // ---- Tables of the SQL environment: DATADIR/TABLE.csv, line 1 the column names, column 1 the key.

    internal static DataTable HostReadTable(string name)
    {
        string path = Path.Combine(s_dataDir, name + ".csv");
        if (!File.Exists(path))
            return null;
        var table = new DataTable(name);
        string[] lines = File.ReadAllLines(path);
        foreach (string column in SplitCsv(lines[0]))
            table.Columns.Add(column);
        foreach (string line in lines.Skip(1).Where(l => l.Length > 0))
            table.Rows.Add(SplitCsv(line).Take(table.Columns.Count).ToArray());
        table.AcceptChanges();
        table.ExtendedProperties["readonly"] = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
        return table;
    }

    /// <summary>Writes the table back to its file; false when the file is read-only.</summary>
    internal static bool HostWriteTable(DataTable table)
    {
        string path = Path.Combine(s_dataDir, table.TableName + ".csv");
        if ((File.GetAttributes(path) & FileAttributes.ReadOnly) != 0)
            return false;
        var text = new StringBuilder(string.Join(",", table.Columns.Cast<DataColumn>().Select(c => Csv(c.ColumnName))) + "\n");
        foreach (DataRow row in table.Rows)
            if (row.RowState != DataRowState.Deleted)
                text.Append(string.Join(",", row.ItemArray.Select(v => Csv(v.ToString()))) + "\n");
        File.WriteAllText(path, text.ToString());
        table.AcceptChanges();
        return true;
    }

    private static string Csv(string value)
    {
        return value.IndexOfAny(new[] { ',', '"' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
    }

    private static string[] SplitCsv(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (quoted && c == '"' && i + 1 < line.Length && line[i + 1] == '"')
                field.Append(line[++i]);
            else if (c == '"')
                quoted = !quoted;
            else if (c == ',' && !quoted)
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else
                field.Append(c);
        }
        fields.Add(field.ToString());
        return fields.ToArray();
    }

    // ---- The UI base classes

    private static CRuntimeClass* s_classAcUiDialog, s_classDockControlBar;

    internal static CRuntimeClass* AcUiGetThisClass() => MakeClass(ref s_classAcUiDialog, "CAcUiDialog", 204, &CWnd_GetThisClass, null);
    internal static CRuntimeClass* CAdUiDockControlBar_GetThisClass() => MakeClass(ref s_classDockControlBar, "CAdUiDockControlBar", 160, &CControlBar_GetThisClass, null);

    /// <summary>Docks the bar in the main frame's dock bar.</summary>
    internal static void CAdUiDockControlBar_DockControlBar(CAdUiDockControlBar* bar)
    {
        acedGetAcadFrame();
        SetBarFloating((CControlBar*)bar, false);
    }

    /// <summary>
    /// MFC's CControlBar::EnableDocking keeps the allowed sides in m_dwDockStyle and makes a dock
    /// context; this stub makes no dock context and instead ORs the CBRS_ALIGN_ANY bits (0xF000) of
    /// dwDockStyle into m_dwStyle, so the bar's own style gains them.
    /// </summary>
    internal static void CAdUiDockControlBar_EnableDocking(CAdUiDockControlBar* bar, uint dwDockStyle)
    {
        ((CControlBar*)bar)->m_dwStyle |= dwDockStyle & 0xF000u;
    }

    /// <summary>Moves the bar between the main frame's dock bar and a mini dock frame; its style follows and the bar
    /// hears of it (OnBarStyleChange).</summary>
    internal static void SetBarFloating(CControlBar* bar, bool floating)
    {
        Wnd w = FindWnd(*(int*)((byte*)bar + 32));
        uint oldStyle = bar->m_dwStyle;
        if (floating)
        {
            var mini = (CFrameWnd*)@new(232u);
            mini->vfptr = MakeVtable((VT.GetRuntimeClass, (nint)(delegate*<CRuntimeClass*>)&CMiniDockFrameWnd_GetThisClass));
            int hMini = CreateWnd(mini, *(int*)((byte*)s_mainFrame + 32), 0, "minidockframe", "", 0);
            w.parent = CreateWnd(null, hMini, 0xE81F /* AFX_IDW_DOCKBAR_FLOAT */, "dockbar", "", 0);
            bar->m_dwStyle = (bar->m_dwStyle & ~0xF000u) | 1u; // CBRS_FLOATING
        }
        else
        {
            int oldParent = w.parent;
            w.parent = s_dockBar;
            Wnd mini = FindWnd(FindWnd(oldParent)?.parent ?? 0);
            if (mini != null && mini.kind == "minidockframe")
                DestroyWindow(mini.hwnd);
            bar->m_dwStyle = (bar->m_dwStyle & ~1u) | 0x1000u; // CBRS_ALIGN_TOP
        }
        nint pfn = Slot(bar, VT.OnBarStyleChange);
        if (pfn != 0)
            ((delegate*<void*, uint, uint, void>)pfn)(bar, oldStyle, bar->m_dwStyle);
        // The host lays the bar out in its new place.
        var rect = new CRect { rect = new tagRECT { right = floating ? 400 : 900, bottom = 310 } };
        pfn = Slot(bar, VT.OnGetDockingMetric);
        if (pfn != 0)
            ((delegate*<void*, CRect*, int, int, void>)pfn)(bar, &rect, floating ? 1 : 0, 0);
    }

    internal static void AcUiDialogDoDataExchange(CAcUiDialog* dlg, CDataExchange* pDX)
    {
    }

    /// <summary>Loads the dialog's controls through its data exchange.</summary>
    internal static int AcUiDialogOnInitDialog(CAcUiDialog* dlg)
    {
        DialogDataExchange(dlg, 0);
        return 1;
    }

    internal static void AcUiDialogRefresh(CAcUiDialog* dlg)
    {
    }

    internal static int AcUiDialogUpdateData(CAcUiDialog* dlg)
    {
        // MFC's UpdateData catches a failed validation and returns FALSE; here an exception from
        // the data exchange escapes, and any call that returns gives 1.
        DialogDataExchange(dlg, 1);
        return 1;
    }

    /// <summary>Runs the dialog's DoDataExchange slot, saving the controls into the dialog or loading them.</summary>
    private static void DialogDataExchange(CAcUiDialog* dlg, int bSaveAndValidate)
    {
        var dx = (CDataExchange*)@new((uint)sizeof(CDataExchange));
        dx->m_bSaveAndValidate = bSaveAndValidate;
        dx->m_pDlgWnd = (int)dlg;
        nint pfn = Slot(dlg, VT.DoDataExchange);
        if (pfn != 0)
            ((delegate*<void*, CDataExchange*, void>)pfn)(dlg, dx);
        free(dx);
    }

    /// <summary>The host's colour names.</summary>
    internal static readonly string[] HostColors = { "ByBlock", "ByLayer", "Red", "Yellow", "Green", "Cyan", "Blue", "Magenta", "White" };

    internal static void CColorListBox_PopulateList(CAcUiComboBox* combo)
    {
        foreach (string color in HostColors)
        {
            int text = NewStr(color);
            SendMessageW(*(int*)((byte*)combo + 32), 323u /* CB_ADDSTRING */, 0u, text);
            free((void*)text);
        }
    }

    /// <summary>Creates a dialog and its controls from its template, then runs its OnInitDialog.</summary>
    internal static void HostCreateDialog(CAcUiDialog* dlg, uint nIDTemplate)
    {
        // Controls come from DialogTemplates entries of the form kind|id|text, not from a dialog
        // resource as with MFC's CDialog::Create.
        CWnd_Create(dlg, "dialog", "", 0, *(int*)((byte*)acedGetAcadFrame() + 32), (int)nIDTemplate);
        foreach (string control in DialogTemplates[nIDTemplate])
        {
            string[] parts = control.Split('|');
            CreateWnd(null, *(int*)((byte*)dlg + 32), int.Parse(parts[1]), parts[0], parts[2], 0);
        }
        nint init = Slot(dlg, VT.OnInitDialog);
        if (init != 0)
            ((delegate*<void*, int>)init)(dlg);
        s_dialog = (int)dlg;
        // The pressed button arrives as WM_COMMAND with lParam 0, which Windows uses for menu
        // commands; a real button click carries the button's window handle in lParam.
        if (s_pressedButton != 0)
            PostMessageW(*(int*)((byte*)dlg + 32), 273u /* WM_COMMAND, BN_CLICKED */, s_pressedButton, 0);
        s_pressedButton = 0;
    }

    /// <summary>DoModal: reads host commands until ok (IDOK 1, after saving the controls) or cancel (IDCANCEL 2); the
    /// caller destroys the window when it has read the controls.</summary>
    internal static int HostDoModal(CAcUiDialog* dlg, uint nIDTemplate)
    {
        HostCreateDialog(dlg, nIDTemplate);
        PumpPostedMessages();
        // When input ends without ok or cancel, the result stays IDCANCEL (2) and the controls are
        // not saved; a real DoModal keeps waiting for the user.
        int result = 2;
        for (string line; (line = s_input.ReadLine()) != null;)
        {
            if (line.Trim() == "ok" || line.Trim() == "cancel")
            {
                result = line.Trim() == "ok" ? 1 : 2;
                if (result == 1)
                    AcUiDialogUpdateData(dlg);
                Console.WriteLine(line.Trim() + ": " + result);
                break;
            }
            RunCommand(line);
        }
        s_dialog = 0;
        return result;
    }

    /// <summary>Shows a message through the host: printed, answered with the first button (IDOK).</summary>
    internal static int HostMessageBox(string text, uint type)
    {
        Console.WriteLine("message: " + text);
        // Only MB_YESNO gets IDYES; any other button set, MB_YESNOCANCEL (3) among them, gets IDOK
        // (1), which a Yes/No/Cancel box shown by Windows could not return, and nothing waits for
        // a user.
        return (type & 0xF) == 4 /* MB_YESNO */ ? 6 /* IDYES */ : 1 /* IDOK */;
    }

    // ---- Reactors and drawing events

    /// <summary>Registers a reactor for the host's links or labels (kind "link" or "label").</summary>
    internal static void HostAddReactor(void* reactor, string kind, nint modified, nint erased, nint overruled)
    {
        s_reactors.Add(((int)reactor, kind, modified, erased, overruled));
    }

    internal static void HostRemoveReactor(void* reactor)
    {
        s_reactors.RemoveAll(r => r.reactor == (int)reactor);
    }

    /// <summary>Tells every reactor of an erased, modified or overruled object, once per link or label it holds;
    /// overruling (newKey) moves them to the record newKey.</summary>
    private static void HostObjectEvent(int objectId, bool erase, string newKey = null)
    {
        if (erase)
            s_drawing.Remove(objectId);
        foreach (HostLink link in s_links.Where(l => l.objectId == objectId).ToList())
        {
            var obj = (CAseObj*)@new((uint)sizeof(CAseObj));
            obj->m_objectId = objectId;
            obj->m_strTable = NewStr(link.table);
            obj->m_strKey = NewStr(link.key);
            if (erase)
                s_links.Remove(link);
            CAseObj* pNew = obj;
            if (newKey != null)
            {
                pNew = (CAseObj*)@new((uint)sizeof(CAseObj));
                *pNew = *obj;
                pNew->m_strKey = NewStr(link.key = newKey);
            }
            foreach (var r in s_reactors.Where(r => r.kind == link.kind).ToList())
            {
                if (newKey != null)
                    ((delegate*<void*, AcDbDatabase*, CAseObj*, CAseObj*, void>)r.overruled)((void*)r.reactor, null, obj, pNew);
                else if (erase)
                    ((delegate*<void*, AcDbDatabase*, CAseObj*, EAsiBoolean, void>)r.erased)((void*)r.reactor, null, obj, EAsiBoolean.BTrue);
                else
                    ((delegate*<void*, AcDbDatabase*, CAseObj*, void>)r.modified)((void*)r.reactor, null, obj);
            }
        }
    }

    internal static int HostAddObject()
    {
        s_drawing.Add(s_nextObjectId);
        // Object ids are consecutive numbers from 1, never reused after an erase, unlike the
        // host's object ids, which wrap pointers.
        return s_nextObjectId++;
    }

    /// <summary>Zooms the drawing's view to the objects.</summary>
    internal static void HostZoomObjects(List<int> ids)
    {
        s_zoomed.Clear();
        s_zoomed.AddRange(ids);
    }

    // ---- The host command line

    private static int s_dialog;
    /// <summary>The button the next dialog gets pressed as soon as it shows.</summary>
    private static uint s_pressedButton;
    /// <summary>Where the host's commands come from.</summary>
    internal static TextReader s_input = Console.In;
    private static readonly Type[] s_openTypes = { typeof(CConDataView*), typeof(CConDataViewManager*), typeof(CConRowsFrame*),
        typeof(CConRowsView*), typeof(CConRowsDoc*), typeof(CColumnSortDlg*) };

    [STAThread]
    internal static void Main(string[] args)
    {
        s_dataDir = args.Length > 0 ? args[0] : ".";
        // DATADIR/templates.csv: table,kind (link or label),name
        string templates = Path.Combine(s_dataDir, "templates.csv");
        foreach (string[] t in File.Exists(templates) ? File.ReadAllLines(templates).Skip(1).Select(SplitCsv) : new string[0][])
        {
            Dictionary<string, List<string>> names = t[1] == "link" ? s_linkTemplates : s_labelTemplates;
            if (!names.ContainsKey(t[0]))
                names[t[0]] = new List<string>();
            names[t[0]].Add(t[2]);
        }
        s_hostForm = new Form { Text = "Host", Width = 900, Height = 600 };
        s_hostForm.Show();
        acedGetAcadFrame();
        FindWnd(*(int*)((byte*)s_mainFrame + 32)).control = s_hostForm;
        // The entry point gets null where the host passes the application's handle, so plug-in
        // code that uses that argument sees null here.
        Console.WriteLine("load: " + acrxEntryPoint(1 /* kInitAppMsg */, null));
        for (string line; (line = s_input.ReadLine()) != null && line.Trim() != "quit";)
            RunCommand(line);
        Console.WriteLine("unload: " + acrxEntryPoint(2 /* kUnloadAppMsg */, null));
    }

    /// <summary>Runs one host command, then delivers the posted messages and lets WinForms run its events.</summary>
    internal static void RunCommand(string line)
    {
        string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0 || a[0].StartsWith("#"))
            return;
        try
        {
            switch (a[0])
            {
                case "open":
                    Console.WriteLine("open " + a[1] + ": " + CConDataViewManager_Open(s_pDataViewManager, (char*)NewStr(a[1])));
                    break;
                case "cmd":
                    ClickControl(a);
                    Console.WriteLine("cmd " + a[1] + ": " + SendMessageW(HostWindow(a.Length > 2 ? a[2] : "view"), 273u, ParseUInt(a[1]), 0));
                    break;
                case "msg":
                case "post":
                    int h = HostWindow(a.Length > 4 ? a[4] : "view");
                    uint msg = ParseUInt(a[1]), wParam = ParseUInt(a[2]);
                    int lParam = (int)ParseUInt(a[3]);
                    Console.WriteLine(a[0] + " " + a[1] + ": " + (a[0] == "msg" ? SendMessageW(h, msg, wParam, lParam) : PostMessageW(h, msg, wParam, lParam)));
                    break;
                case "call":
                    Console.WriteLine(HostCall(a[1], a.Skip(2).ToArray()));
                    break;
                case "add":
                    var ids = Enumerable.Range(0, int.Parse(a[1])).Select(i => HostAddObject()).ToList();
                    Console.WriteLine("added: " + string.Join(" ", ids));
                    break;
                case "pick":
                    s_selection.Clear();
                    s_selection.AddRange(a.Skip(1).Select(int.Parse).Where(s_drawing.Contains));
                    Console.WriteLine("picked: " + string.Join(" ", s_selection));
                    break;
                case "erase":
                case "modify":
                case "relink":
                    HostObjectEvent(int.Parse(a[1]), a[0] == "erase", a[0] == "relink" ? a[2] : null);
                    Console.WriteLine(a[0] + " " + a[1] + ": done");
                    break;
                case "key":
                    if (a[2] == "down")
                        s_keysDown.Add((int)ParseUInt(a[1]));
                    else
                        s_keysDown.Remove((int)ParseUInt(a[1]));
                    Console.WriteLine("key " + a[1] + " " + a[2]);
                    break;
                case "choose":
                    s_chosenCommand = ParseUInt(a[1]);
                    Console.WriteLine("choose " + a[1]);
                    break;
                case "press":
                    s_pressedButton = ParseUInt(a[1]);
                    Console.WriteLine("press " + a[1]);
                    break;
                case "dock":
                case "float":
                    SetBarFloating((CControlBar*)CConDataViewManager_m_pView, a[0] == "float");
                    Console.WriteLine(a[0] + ": style 0x" + ((CControlBar*)CConDataViewManager_m_pView)->m_dwStyle.ToString("X"));
                    break;
                case "dump":
                    HostDump();
                    break;
                default:
                    Console.WriteLine("unknown command: " + a[0]);
                    break;
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("error: " + (e is TargetInvocationException ? e.InnerException : e).GetType().Name + ": "
                + (e is TargetInvocationException ? e.InnerException : e).Message);
        }
        PumpPostedMessages();
        Application.DoEvents();
        PumpPostedMessages();
        // Idle time: the frame brings its toolbar up to date.
        if (CConDataViewManager_m_pView != null)
            SendMessageW(HostWindow("frame"), 0x0363 /* WM_IDLEUPDATECMDUI */, 0u, 0);
    }

    /// <summary>A click on a dialog's radio or check box flips its check before the dialog hears of it.</summary>
    private static void ClickControl(string[] a)
    {
        // Only controls of kind radio are flipped, and flipping unchecks an already checked one
        // and leaves the rest of its group as it is, while a Windows auto radio button stays
        // checked when clicked again and clears the rest of its group.
        if (a.Length > 2 && a[2] == "dlg")
            foreach (Wnd w in Children(HostWindow("dlg")))
                if (w.id == (int)ParseUInt(a[1]) && w.kind == "radio")
                    w.check = !w.check;
    }

    private static uint ParseUInt(string s)
    {
        return s.StartsWith("0x") ? Convert.ToUInt32(s.Substring(2), 16) : (uint)int.Parse(s);
    }

    private static int HostWindow(string name)
    {
        CConDataView* bar = CConDataViewManager_m_pView;
        switch (name)
        {
            case "bar": return *(int*)((byte*)bar + 32);
            case "frame": return *(int*)((byte*)bar->m_pRowsFrame + 32);
            case "dlg": return *(int*)((byte*)s_dialog + 32);
            case "view": return *(int*)((byte*)bar->m_pRowsView + 32);
            default: return int.Parse(name);
        }
    }

    /// <summary>Calls a Module1 function: the open objects fill its pointer parameters, the words the others;
    /// out-values (other pointers) and the result are printed.</summary>
    private static string HostCall(string name, string[] words)
    {
        MethodInfo method = typeof(Module1).GetMethods(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(m => m.Name == name).OrderByDescending(m => m.GetParameters().Length).First();
        CConDataView* bar = CConDataViewManager_m_pView;
        CConRowsView* view = bar == null ? null : bar->m_pRowsView;
        int[] open = { (int)bar, (int)s_pDataViewManager, bar == null ? 0 : (int)bar->m_pRowsFrame, (int)view,
            view == null ? 0 : view->m_pDocument, s_dialog };
        var args = new List<object>();
        var outs = new List<(string name, Type type, int p)>();
        int w = 0;
        foreach (ParameterInfo p in method.GetParameters())
        {
            Type t = p.ParameterType;
            int k = Array.IndexOf(s_openTypes, t);
            if (k >= 0)
                args.Add(new IntPtr(open[k]));
            else if (t == typeof(char*))
                args.Add(new IntPtr(NewStr(words[w++])));
            else if (t == typeof(ATL.CStringT*) || t == typeof(ATL.CStringW*))
            {
                int str = (int)@new(4u);
                *(int*)str = NewStr(words[w++]);
                args.Add(new IntPtr(str));
            }
            else if (t.IsPointer)
            {
                int slot = (int)@new(8u);
                outs.Add((p.Name, t.GetElementType(), slot));
                args.Add(new IntPtr(slot));
            }
            else if (t.IsEnum)
                args.Add(Enum.Parse(t, words[w++]));
            else
                args.Add(Convert.ChangeType(words[w++], t));
        }
        object result = method.Invoke(null, args.ToArray());
        var text = new StringBuilder(name + ": " + (result is Pointer ? "0x" + ((long)Pointer.Unbox(result)).ToString("X") : result ?? "done"));
        foreach (var o in outs)
            text.Append(" " + o.name + "=" + (o.type == typeof(bool) ? (*(byte*)o.p != 0).ToString() : (*(int*)o.p).ToString()));
        return text.ToString();
    }

    /// <summary>Prints the grid, combos, toolbar, links, labels and window states.</summary>
    private static void HostDump()
    {
        CConDataView* bar = CConDataViewManager_m_pView;
        ConDataGrid.ConDataGridView grid = bar == null ? null : CConRowsView_DataGridView(bar->m_pRowsView);
        if (grid != null)
        {
            foreach (DataGridViewColumn c in grid.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex))
                Console.WriteLine("column " + c.Index + " " + c.HeaderText + " at " + c.DisplayIndex + " width=" + c.Width + (c.Visible ? "" : " hidden")
                    + (c.Frozen ? " frozen" : "") + " align=" + c.DefaultCellStyle.Alignment + (c.Selected ? " selected" : "")
                    + (c.HeaderCell.SortGlyphDirection != SortOrder.None ? " sort=" + c.HeaderCell.SortGlyphDirection : ""));
            foreach (DataGridViewRow r in grid.Rows)
                Console.WriteLine("row " + r.Index + (r.IsNewRow ? " new" : "") + (r.Selected ? " selected" : "")
                    + (r.HeaderCell.Value != null ? " mark=" + r.HeaderCell.Value : "") + ": "
                    + string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value)));
            Console.WriteLine("current " + (grid.CurrentCell == null ? "none" : grid.CurrentCell.RowIndex + "," + grid.CurrentCell.ColumnIndex)
                + "; selected cells " + grid.SelectedCells.Count);
        }
        foreach (Wnd w in s_windows.Values.OrderBy(x => x.hwnd))
            Console.WriteLine("window " + w.hwnd + " " + w.kind + " id=" + w.id + " parent=" + w.parent + " \"" + w.text + "\""
                + (w.enabled ? "" : " disabled") + (w.visible ? "" : " hidden") + (w.check ? " checked" : "")
                + (w.kind == "combo" ? " items=[" + string.Join(", ", w.items) + "] sel=" + w.curSel : "")
                + (w.kind == "progress" ? " pos=" + w.pos : "") + " style=0x" + w.style.ToString("X") + " exstyle=0x" + w.exStyle.ToString("X"));
        foreach (HostLink l in s_links)
            Console.WriteLine(l.kind + " object " + l.objectId + " " + l.table + " key=" + l.key + " template=" + l.template
                + (l.kind == "label" ? " text=" + l.text : ""));
        Console.WriteLine("selection: " + string.Join(" ", s_selection) + "; zoomed: " + string.Join(" ", s_zoomed));
    }
}
