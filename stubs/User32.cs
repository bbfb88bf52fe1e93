// Stand-in for user32: the window table, sent and posted messages, combo box, progress, text and font messages,
// menus and the keyboard state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.VisualC.MFC;

/// <summary>One window: the object that owns it (arena address, 0 for a plain control), its place and state.</summary>
internal class Wnd
{
    internal int hwnd, owner, parent, id, font, data;
    internal string kind, text = "";
    internal bool enabled = true, visible = true, check;
    internal uint style, exStyle;
    internal int x, y, cx, cy;
    internal List<string> items = new List<string>();
    internal int curSel = -1, lo, hi = 100, pos, step = 10;
    internal Control control;
}

/// <summary>A menu: its items, each a command or a popup.</summary>
internal class Menu
{
    internal class Item { internal string text; internal uint id; internal int popup; internal bool isChecked, grayed, isDefault; }
    internal List<Item> items = new List<Item>();
}

internal unsafe partial class Module1
{
    internal static readonly Dictionary<int, Wnd> s_windows = new Dictionary<int, Wnd>();
    internal static readonly Dictionary<int, Menu> s_menus = new Dictionary<int, Menu>();
    private static readonly Queue<tagMSG> s_posted = new Queue<tagMSG>();
    internal static readonly HashSet<int> s_keysDown = new HashSet<int>();
    private static int s_nextHandle = 0x100;
    /// <summary>The command that the host's last `choose` picks from the next tracked popup menu.</summary>
    internal static uint s_chosenCommand;

    /// <summary>Creates a window in the table; an owner object gets the handle at +32.</summary>
    internal static int CreateWnd(void* owner, int parent, int id, string kind, string text, uint style)
    {
        var w = new Wnd { hwnd = s_nextHandle++, owner = (int)owner, parent = parent, id = id, kind = kind, text = text ?? "", style = style };
        s_windows[w.hwnd] = w;
        if (owner != null)
            *(int*)((byte*)owner + 32) = w.hwnd;
        return w.hwnd;
    }

    internal static Wnd FindWnd(int hwnd)
    {
        Wnd w;
        return s_windows.TryGetValue(hwnd, out w) ? w : null;
    }

    internal static IEnumerable<Wnd> Children(int hwnd)
    {
        return s_windows.Values.Where(w => w.parent == hwnd).ToList();
    }

    internal static int SendMessageW(HWND__* hWnd, uint msg, uint wParam, int lParam)
    {
        return SendMessageW((int)hWnd, msg, wParam, lParam);
    }

    internal static int SendMessageW(int hWnd, uint msg, uint wParam, int lParam)
    {
        Wnd w = FindWnd(hWnd);
        if (w == null)
            return 0;
        if (w.owner != 0)
            return WindowProc(w, msg, wParam, lParam);
        return DefWindowProc(w, msg, wParam, lParam);
    }

    internal static int PostMessageW(HWND__* hWnd, uint msg, uint wParam, int lParam)
    {
        return PostMessageW((int)hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// The message is queued and 1 returned for any handle, even one not in the table. User32
    /// returns 0 for an invalid window handle.
    /// </summary>
    internal static int PostMessageW(int hWnd, uint msg, uint wParam, int lParam)
    {
        s_posted.Enqueue(new tagMSG { hwnd = hWnd, message = msg, wParam = wParam, lParam = lParam });
        return 1;
    }

    /// <summary>Delivers the posted messages, those posted meanwhile included, unless the window's PreTranslateMessage
    /// takes them.</summary>
    internal static void PumpPostedMessages()
    {
        while (s_posted.Count > 0)
        {
            tagMSG m = s_posted.Dequeue();
            Wnd w = FindWnd(m.hwnd);
            nint pfn = w == null ? 0 : Slot((void*)w.owner, VT.PreTranslateMessage);
            if (pfn == 0 || ((delegate*<void*, tagMSG*, int>)pfn)((void*)w.owner, &m) == 0)
                SendMessageW(m.hwnd, m.message, m.wParam, m.lParam);
        }
    }

    /// <summary>What a window does with a message itself: controls, text, font, enabling.</summary>
    internal static int DefWindowProc(Wnd w, uint msg, uint wParam, int lParam)
    {
        switch (msg)
        {
            case 10: // WM_ENABLE
                w.enabled = wParam != 0;
                if (w.control != null)
                    w.control.Enabled = w.enabled;
                return 0;
            case 12: // WM_SETTEXT
                w.text = Str(lParam);
                return 1;
            case 13: // WM_GETTEXT
                {
                    int n = Math.Min(w.text.Length, (int)wParam - 1);
                    for (int i = 0; i < n; i++)
                        ((char*)lParam)[i] = w.text[i];
                    if (wParam > 0)
                        ((char*)lParam)[Math.Max(n, 0)] = '\0';
                    return Math.Max(n, 0);
                }
            case 14: // WM_GETTEXTLENGTH
                return w.text.Length;
            case 48: // WM_SETFONT
                w.font = (int)wParam;
                return 0;
            case 49: // WM_GETFONT
                return w.font;
            case 240: // BM_GETCHECK
                return w.check ? 1 : 0;
            case 241: // BM_SETCHECK
                w.check = wParam != 0;
                return 0;
        }
        if (w.kind == "combo")
            return ComboProc(w, msg, wParam, lParam);
        if (w.kind == "progress")
            return ProgressProc(w, msg, wParam, lParam);
        return 0;
    }

    private static int ComboProc(Wnd w, uint msg, uint wParam, int lParam)
    {
        switch (msg)
        {
            // The string is always appended, whatever the style. A real combo box with CBS_SORT
            // inserts it in sorted order.
            case 323: // CB_ADDSTRING
                w.items.Add(Str(lParam));
                return w.items.Count - 1;
            case 324: // CB_DELETESTRING
                if (wParam >= w.items.Count)
                    return -1;
                w.items.RemoveAt((int)wParam);
                if (w.curSel == (int)wParam)
                    ComboSelect(w, -1);
                else if (w.curSel > (int)wParam)
                    w.curSel--;
                return w.items.Count;
            case 326: // CB_GETCOUNT
                return w.items.Count;
            case 327: // CB_GETCURSEL
                return w.curSel;
            case 330: // CB_INSERTSTRING
                {
                    int index = (int)wParam == -1 ? w.items.Count : (int)wParam;
                    if (index > w.items.Count)
                        return -1;
                    w.items.Insert(index, Str(lParam));
                    if (w.curSel >= index)
                        w.curSel++;
                    return index;
                }
            case 333: // CB_SELECTSTRING: the first item from wParam + 1 that starts with the text
                {
                    int index = ComboFind(w, (int)wParam, Str(lParam), false);
                    if (index >= 0)
                        ComboSelect(w, index);
                    return index;
                }
            case 334: // CB_SETCURSEL
                ComboSelect(w, (int)wParam < w.items.Count ? (int)wParam : -1);
                return w.curSel;
            case 344: // CB_FINDSTRINGEXACT
                return ComboFind(w, (int)wParam, Str(lParam), true);
        }
        return 0;
    }

    private static int ComboFind(Wnd w, int after, string text, bool exact)
    {
        for (int k = 0; k < w.items.Count; k++)
        {
            int i = (after + 1 + k) % w.items.Count;
            if (exact ? string.Equals(w.items[i], text, StringComparison.OrdinalIgnoreCase)
                : w.items[i].StartsWith(text, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    private static void ComboSelect(Wnd w, int index)
    {
        w.curSel = index;
        w.text = index >= 0 ? w.items[index] : "";
    }

    private static int ProgressProc(Wnd w, uint msg, uint wParam, int lParam)
    {
        int old;
        switch (msg)
        {
            case 1025: // PBM_SETRANGE
                old = (w.hi << 16) | w.lo;
                w.lo = lParam & 0xFFFF;
                w.hi = (lParam >> 16) & 0xFFFF;
                return old;
            case 1026: // PBM_SETPOS
                old = w.pos;
                // The position is stored unclamped, unlike the progress common control, which
                // clamps it to the range.
                w.pos = (int)wParam;
                return old;
            case 1028: // PBM_SETSTEP
                old = w.step;
                w.step = (int)wParam;
                return old;
        }
        return 0;
    }

    internal static HWND__* GetParent(HWND__* hWnd)
    {
        Wnd w = FindWnd((int)hWnd);
        return w == null ? null : (HWND__*)w.parent;
    }

    internal static int IsWindow(HWND__* hWnd)
    {
        return FindWnd((int)hWnd) != null ? 1 : 0;
    }

    internal static HWND__* SetActiveWindow(int hWnd)
    {
        // Only the handle is recorded; user32 also sends activation messages to both windows,
        // which this stub never does.
        int old = s_activeWindow;
        s_activeWindow = hWnd;
        return (HWND__*)old;
    }

    private static int s_activeWindow;

    internal static short GetKeyState(int nVirtKey)
    {
        // Only the high bit is reported. User32 also sets the low-order bit for toggled keys,
        // which this stub never does.
        return (short)(s_keysDown.Contains(nVirtKey) ? -128 : 0);
    }

    internal static int GetClientRect(HWND__* hWnd, tagRECT* lpRect)
    {
        Wnd w = FindWnd((int)hWnd);
        *lpRect = new tagRECT { right = w == null ? 0 : w.cx, bottom = w == null ? 0 : w.cy };
        return w == null ? 0 : 1;
    }

    /// <summary>Stock GDI objects are small handles; DEFAULT_GUI_FONT (17) is the font the host's controls use.</summary>
    internal static int GetStockObject(int i)
    {
        return 0x8A00 + i;
    }

    internal static int InflateRect(tagRECT* lprc, int dx, int dy)
    {
        lprc->left -= dx;
        lprc->top -= dy;
        lprc->right += dx;
        lprc->bottom += dy;
        return 1;
    }

    internal static int ClientToScreen(HWND__* hWnd, tagPOINT* lpPoint)
    {
        for (Wnd w = FindWnd((int)hWnd); w != null; w = FindWnd(w.parent))
        {
            lpPoint->x += w.x;
            lpPoint->y += w.y;
        }
        return 1;
    }

    // ---- Menus

    internal static int NewMenu(Menu menu)
    {
        int h = s_nextHandle++;
        s_menus[h] = menu;
        return h;
    }

    private static Menu.Item MenuItem(int hMenu, uint item, bool byPosition)
    {
        Menu menu;
        if (!s_menus.TryGetValue(hMenu, out menu))
            return null;
        if (byPosition)
            return item < menu.items.Count ? menu.items[(int)item] : null;
        foreach (Menu.Item i in menu.items)
        {
            if (i.id == item && i.popup == 0)
                return i;
            Menu.Item inner = i.popup != 0 ? MenuItem(i.popup, item, false) : null;
            if (inner != null)
                return inner;
        }
        return null;
    }

    internal static uint CheckMenuItem(int hMenu, uint uIDCheckItem, uint uCheck)
    {
        // MF_BYPOSITION 0x400, MF_CHECKED 8.
        Menu.Item i = MenuItem(hMenu, uIDCheckItem, (uCheck & 0x400) != 0);
        if (i == null)
            return uint.MaxValue;
        uint old = i.isChecked ? 8u : 0u;
        i.isChecked = (uCheck & 8) != 0;
        return old;
    }

    internal static int EnableMenuItem(int hMenu, uint uIDEnableItem, uint uEnable)
    {
        // MF_GRAYED 1, MF_DISABLED 2.
        Menu.Item i = MenuItem(hMenu, uIDEnableItem, (uEnable & 0x400) != 0);
        if (i == null)
            return -1;
        // Grayed and disabled are kept as one flag, so the previous state comes back as 1 for
        // either. User32 returns the MF_GRAYED and MF_DISABLED bits separately.
        int old = i.grayed ? 1 : 0;
        i.grayed = (uEnable & 3) != 0;
        return old;
    }

    internal static int SetMenuDefaultItem(int hMenu, uint uItem, uint fByPos)
    {
        Menu menu;
        if (!s_menus.TryGetValue(hMenu, out menu))
            return 0;
        Menu.Item item = MenuItem(hMenu, uItem, fByPos != 0);
        foreach (Menu.Item i in menu.items)
            i.isDefault = i == item;
        return item != null ? 1 : 0;
    }

    internal static int GetSubMenu(int hMenu, int nPos)
    {
        Menu.Item i = MenuItem(hMenu, (uint)nPos, true);
        return i == null ? 0 : i.popup;
    }

    /// <summary>Loads a menu template of src/Resources.cs: each line "text|id", a popup's items indented by two spaces.</summary>
    internal static int LoadMenuW(void* hInstance, char* lpMenuName)
    {
        string[] template;
        if (!MenuTemplates.TryGetValue((uint)lpMenuName, out template))
            return 0;
        var stack = new List<Menu> { new Menu() };
        foreach (string line in template)
        {
            int depth = (line.Length - line.TrimStart().Length) / 2 + 1;
            stack.RemoveRange(depth, stack.Count - depth);
            string[] parts = line.Trim().Split('|');
            var item = new Menu.Item { text = parts[0], id = parts.Length > 1 ? uint.Parse(parts[1]) : 0u };
            stack[depth - 1].items.Add(item);
            if (item.id == 0u)
            {
                var popup = new Menu();
                item.popup = NewMenu(popup);
                stack.Add(popup);
            }
        }
        return NewMenu(stack[0]);
    }

    /// <summary>Prints the menu with its checked and grayed items and returns the command the host chose, else 0.</summary>
    internal static uint TrackPopupMenu(int hMenu, uint uFlags, int x, int y, int nReserved, HWND__* hWnd, void* prcRect)
    {
        // uFlags is ignored and no WM_COMMAND is sent, so the chosen command is always returned.
        // User32 returns it only with TPM_RETURNCMD and otherwise posts it to the window.
        Menu menu = s_menus[hMenu];
        Console.WriteLine("menu at " + x + "," + y + ": " + string.Join("; ", menu.items.Select(i =>
            i.text + " " + i.id + (i.isChecked ? " checked" : "") + (i.grayed ? " grayed" : "") + (i.isDefault ? " default" : ""))));
        uint chosen = s_chosenCommand;
        s_chosenCommand = 0;
        Menu.Item item = chosen != 0 ? MenuItem(hMenu, chosen, false) : null;
        return item != null && !item.grayed ? chosen : 0u;
    }
}
