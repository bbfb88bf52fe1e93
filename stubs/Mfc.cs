// Stand-in for MFC, ATL and msclr: the classes and functions of these libraries that the plug-in calls,
// kept in the arena (stubs/Crt.cs) with the layouts the plug-in reads. The printer: print preview draws each page
// into a Bitmap; the CDC holds an arena copy of the first 512 bytes of the HDC that Graphics.GetHdc() gives for it,
// and libgdiplus draws through that copy into the bitmap.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualC.MFC;

namespace Microsoft.VisualC.MFC
{
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CObject { [FieldOffset(0)] internal int vfptr; }
    /// <summary>Name, object size, base class getter and factory.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal unsafe struct CRuntimeClass
    {
        [FieldOffset(0)] internal int m_lpszClassName;
        [FieldOffset(4)] internal int m_nObjectSize;
        [FieldOffset(8)] internal nint m_pfnGetBaseClass;
        [FieldOffset(16)] internal nint m_pfnCreateObject;
    }
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    internal unsafe struct AFX_MSGMAP { [FieldOffset(0)] internal nint pfnGetBaseMap; [FieldOffset(8)] internal AFX_MSGMAP_ENTRY* lpEntries; }
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    internal struct AFX_MSGMAP_ENTRY
    {
        [FieldOffset(0)] internal uint nMessage;
        [FieldOffset(4)] internal uint nCode;
        [FieldOffset(8)] internal uint nID;
        [FieldOffset(12)] internal uint nLastID;
        [FieldOffset(16)] internal int nSig;
        [FieldOffset(24)] internal nint pfn;
    }
    [StructLayout(LayoutKind.Explicit, Size = 84)] internal unsafe struct CWnd { [FieldOffset(0)] internal int vfptr; [FieldOffset(32)] internal HWND__* m_hWnd; }
    [StructLayout(LayoutKind.Explicit, Size = 232)] internal struct CFrameWnd { [FieldOffset(0)] internal int vfptr; }
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CMiniDockFrameWnd { [FieldOffset(0)] internal int vfptr; }
    [StructLayout(LayoutKind.Explicit, Size = 128)] internal struct CControlBar { [FieldOffset(0)] internal int vfptr; [FieldOffset(96)] internal uint m_dwStyle; }
    [StructLayout(LayoutKind.Explicit, Size = 188)] internal struct CToolBar { [FieldOffset(0)] internal int vfptr; }
    [StructLayout(LayoutKind.Explicit, Size = 84)] internal struct CComboBox { [FieldOffset(0)] internal int vfptr; }
    [StructLayout(LayoutKind.Explicit, Size = 88)] internal struct CView { [FieldOffset(0)] internal int vfptr; [FieldOffset(84)] internal int m_pDocument; }
    [StructLayout(LayoutKind.Explicit, Size = 176)] internal struct CWinFormsView { [FieldOffset(0)] internal int vfptr; }
    [StructLayout(LayoutKind.Explicit, Size = 84)] internal struct CWinFormsControlHost { [FieldOffset(0)] internal int vfptr; }
    /// <summary>The site of a hosted WinForms control: a GCHandle of its CWinFormsEventsHelper.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CWinFormsControlSite { [FieldOffset(0)] internal int m_winformsEvtHelperHandle; [FieldOffset(4)] internal int m_hWnd; }
    internal class CWinFormsEventsHelper { internal Control m_pControl; }
    [StructLayout(LayoutKind.Explicit, Size = 84)] internal struct CDocument { [FieldOffset(0)] internal int vfptr; [FieldOffset(72)] internal int m_bModified; }
    [StructLayout(LayoutKind.Explicit, Size = 28)] internal struct CArchive { [FieldOffset(0)] internal int m_stream; [FieldOffset(24)] internal int m_nMode; }
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CDC { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_hDC; }
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CGdiObject { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_hObject; }
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CFont { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_hObject; }
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CMenu { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_hMenu; }
    [StructLayout(LayoutKind.Explicit, Size = 16)] internal struct CDataExchange { [FieldOffset(0)] internal int m_bSaveAndValidate; [FieldOffset(4)] internal int m_pDlgWnd; }
    [StructLayout(LayoutKind.Explicit, Size = 52)]
    internal struct CPrintInfo
    {
        [FieldOffset(8)] internal int m_bPreview;
        [FieldOffset(16)] internal int m_bContinuePrinting;
        [FieldOffset(20)] internal int m_nCurPage;
        [FieldOffset(36)] internal tagRECT m_rectDraw;
    }
    [StructLayout(LayoutKind.Explicit, Size = 24)] internal struct CPrintPreviewState { [FieldOffset(0)] internal int nIDMainPane; }
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct CWinApp { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_nWaitCursorCount; }
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CWaitCursor { [FieldOffset(0)] internal int m_dummy; }
    [StructLayout(LayoutKind.Explicit, Size = 16)] internal struct CRect { [FieldOffset(0)] internal tagRECT rect; }
    [StructLayout(LayoutKind.Explicit, Size = 20)] internal struct CStringArray { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_pData; [FieldOffset(8)] internal int m_nSize; }
    [StructLayout(LayoutKind.Explicit, Size = 20)] internal struct CDWordArray { [FieldOffset(0)] internal int vfptr; [FieldOffset(4)] internal int m_pData; [FieldOffset(8)] internal int m_nSize; }
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct GcRootHandle { [FieldOffset(0)] internal int m_handle; }
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct AutoGcRootHandle { [FieldOffset(0)] internal int m_handle; }
    [StructLayout(LayoutKind.Sequential)] internal struct tagRECT { internal int left, top, right, bottom; }
    [StructLayout(LayoutKind.Sequential)] internal struct tagPOINT { internal int x, y; }
    [StructLayout(LayoutKind.Sequential)] internal struct tagMSG { internal int hwnd; internal uint message; internal uint wParam; internal int lParam; internal uint time; internal tagPOINT pt; }
    [StructLayout(LayoutKind.Sequential)] internal struct tagHELPINFO { internal uint cbSize; internal int iContextType, iCtrlId, hItemHandle; internal uint dwContextId; internal tagPOINT MousePos; }
    [StructLayout(LayoutKind.Explicit, Size = 48)]
    internal struct tagCREATESTRUCTW
    {
        [FieldOffset(0)] internal int lpCreateParams;
        [FieldOffset(8)] internal int hMenu;
        [FieldOffset(12)] internal int hwndParent;
        [FieldOffset(16)] internal int cy;
        [FieldOffset(20)] internal int cx;
        [FieldOffset(24)] internal int y;
        [FieldOffset(28)] internal int x;
        [FieldOffset(32)] internal int style;
        [FieldOffset(36)] internal int lpszName;
        [FieldOffset(44)] internal int dwExStyle;
    }
    internal struct HWND__ { }
    internal struct HFONT__ { }
}

namespace ATL
{
    /// <summary>A CString is one int: the arena address of a NUL-terminated UTF-16 buffer (0 = empty).</summary>
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CStringT { [FieldOffset(0)] internal int m_pszData; }
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CStringW { [FieldOffset(0)] internal int m_pszData; }
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CSimpleStringT { [FieldOffset(0)] internal int m_pszData; }
    [StructLayout(LayoutKind.Explicit, Size = 4)] internal struct CSimpleStringW { [FieldOffset(0)] internal int m_pszData; }
    /// <summary>The converted string's address, then an inline buffer of 128 characters.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 260)] internal struct CA2W { [FieldOffset(0)] internal int m_psz; }
}

namespace msclr.delegate_map.@internal
{
    /// <summary>+4: GCHandle of the view's delegate proxy.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)] internal struct delegate_proxy_factory { [FieldOffset(4)] internal int m_proxy; }
}

internal unsafe partial class Module1
{
    // ---- ATL strings: an int holding the arena address of a NUL-terminated UTF-16 buffer.

    private static char* s_emptyString;

    /// <summary>The managed text of a CString (or any int holding a string address).</summary>
    internal static string Str(int psz)
    {
        return psz == 0 ? "" : new string((char*)psz);
    }

    /// <summary>A new arena buffer holding text, 0 for an empty one.</summary>
    internal static int NewStr(string text)
    {
        if (string.IsNullOrEmpty(text))
            return 0;
        char* p = (char*)@new((uint)(text.Length + 1) * 2u);
        for (int i = 0; i < text.Length; i++)
            p[i] = text[i];
        return (int)p;
    }

    /// <summary>Replaces the text of the CString at pStr.</summary>
    internal static void SetStr(void* pStr, string text)
    {
        int old = *(int*)pStr;
        *(int*)pStr = NewStr(text);
        free((void*)old);
    }

    internal static void CStringT_Assign(ATL.CStringT* pDest, ATL.CStringT* pSrc)
    {
        if (pDest != pSrc)
            SetStr(pDest, Str(pSrc->m_pszData));
    }

    internal static char* CStringGetString(ATL.CSimpleStringT* pStr)
    {
        return CSimpleStringW_GetString((ATL.CSimpleStringW*)pStr);
    }

    internal static char* CSimpleStringW_GetString(ATL.CSimpleStringW* pStr)
    {
        if (pStr->m_pszData != 0)
            return (char*)pStr->m_pszData;
        if (s_emptyString == null)
            s_emptyString = (char*)@new(2u);
        return s_emptyString;
    }

    // ---- MFC arrays: {vfptr 0, m_pData 4, m_nSize 8, m_nMaxSize 12, m_nGrowBy 16}.

    /// <summary>CArray::SetSize for elements of elementSize bytes whose first nStrings ints are CStrings.</summary>
    private static void ArraySetSize(void* pArray, int nNewSize, int nGrowBy, int elementSize, int nStrings)
    {
        int* a = (int*)pArray;
        if (nNewSize < 0)
            AfxThrowInvalidArgException();
        if (nGrowBy >= 0)
            a[4] = nGrowBy;
        byte* data = (byte*)a[1];
        for (int i = nNewSize; i < a[2]; i++)
            for (int s = 0; s < nStrings; s++)
                SetStr(data + i * elementSize + s * 4, null);
        if (nNewSize == 0)
        {
            free(data);
            a[1] = a[2] = a[3] = 0;
            return;
        }
        if (nNewSize > a[3])
        {
            int grow = a[4];
            if (grow == 0)
                grow = Math.Min(1024, Math.Max(4, a[2] / 8));
            int nNewMax = data == null ? Math.Max(nNewSize, grow) : Math.Max(nNewSize, a[3] + grow);
            byte* newData = (byte*)@new((uint)(nNewMax * elementSize));
            if (data != null)
            {
                Buffer.MemoryCopy(data, newData, nNewMax * elementSize, a[2] * elementSize);
                free(data);
            }
            a[1] = (int)newData;
            a[3] = nNewMax;
            data = newData;
        }
        for (int i = a[2] * elementSize; i < nNewSize * elementSize; i++)
            data[i] = 0;
        a[2] = nNewSize;
    }

    internal static void CSortInfoArray_SetSize(CSortInfoArray* a, int nNewSize, int nGrowBy) => ArraySetSize(a, nNewSize, nGrowBy, 8, 0);
    internal static void CIntArray_SetSize(CIntArray* a, int nNewSize, int nGrowBy) => ArraySetSize(a, nNewSize, nGrowBy, 4, 0);
    internal static void CDWordArray_SetSize(CDWordArray* a, int nNewSize, int nGrowBy) => ArraySetSize(a, nNewSize, nGrowBy, 4, 0);
    internal static void CColumnInfoArray_SetSize(CColumnInfoArray* a, int nNewSize, int nGrowBy) => ArraySetSize(a, nNewSize, nGrowBy, 24, 2);
    internal static void CStringFieldArray_SetSize(CStringFieldArray* a, int nNewSize, int nGrowBy) => ArraySetSize(a, nNewSize, nGrowBy, 4, 1);
    internal static void CStringArray_SetSize(CStringArray* a, int nNewSize, int nGrowBy) => ArraySetSize(a, nNewSize, nGrowBy, 4, 1);

    // ---- CArchive over a .NET Stream: +0 GCHandle of the stream, +24 mode (bit 1 = load).

    private static System.IO.Stream ArchiveStream(CArchive* ar)
    {
        return (System.IO.Stream)GCHandle.FromIntPtr(new IntPtr(ar->m_stream)).Target;
    }

    internal static uint CArchive_Read(CArchive* ar, void* lpBuf, uint nMax)
    {
        System.IO.Stream stream = ArchiveStream(ar);
        byte[] bytes = new byte[nMax];
        int nRead = 0, n;
        while (nRead < nMax && (n = stream.Read(bytes, nRead, (int)nMax - nRead)) > 0)
            nRead += n;
        if (nRead > 0)
            Marshal.Copy(bytes, 0, (IntPtr)lpBuf, nRead);
        return (uint)nRead;
    }

    internal static void CArchive_Write(CArchive* ar, void* lpBuf, uint nMax)
    {
        byte[] bytes = new byte[nMax];
        if (nMax > 0)
            Marshal.Copy((IntPtr)lpBuf, bytes, 0, (int)nMax);
        ArchiveStream(ar).Write(bytes, 0, (int)nMax);
    }

    private static uint ArchiveReadExact(CArchive* ar, int size)
    {
        uint value = 0;
        if (CArchive_Read(ar, &value, (uint)size) != (uint)size)
            AfxThrowArchiveException(3 /* endOfFile */, null);
        return value;
    }

    /// <summary>A count as MFC writes it: a WORD, or 0xFFFF and then a DWORD.</summary>
    internal static void CArchive_WriteCount(CArchive* ar, uint dwCount)
    {
        ushort w = dwCount < 0xFFFFu ? (ushort)dwCount : (ushort)0xFFFF;
        CArchive_Write(ar, &w, 2u);
        if (w == 0xFFFF)
            CArchive_Write(ar, &dwCount, 4u);
    }

    internal static uint CArchive_ReadCount(CArchive* ar)
    {
        uint w = ArchiveReadExact(ar, 2);
        return w != 0xFFFFu ? w : ArchiveReadExact(ar, 4);
    }

    /// <summary>Each string as MFC writes a Unicode CString: 0xFF, 0xFFFE, then its length (byte, or 0xFF and a
    /// word, or 0xFFFF and a dword) and its UTF-16 characters.</summary>
    internal static void SerializeStringElements(CArchive* ar, ATL.CStringT* pElements, int nCount)
    {
        bool load = (ar->m_nMode & 1) != 0;
        for (int i = 0; i < nCount; i++)
        {
            if (!load)
            {
                string text = Str(pElements[i].m_pszData);
                uint len = (uint)text.Length;
                byte[] head = len < 0xFF ? new byte[] { 0xFF, 0xFE, 0xFF, (byte)len }
                    : len < 0xFFFE ? new byte[] { 0xFF, 0xFE, 0xFF, 0xFF, (byte)len, (byte)(len >> 8) }
                    : new byte[] { 0xFF, 0xFE, 0xFF, 0xFF, 0xFF, 0xFF, (byte)len, (byte)(len >> 8), (byte)(len >> 16), (byte)(len >> 24) };
                fixed (byte* h = head)
                    CArchive_Write(ar, h, (uint)head.Length);
                fixed (char* c = text)
                    CArchive_Write(ar, c, len * 2u);
            }
            else
            {
                // A string without the 0xFF, 0xFFFE Unicode marker throws badSchema here. MFC also
                // reads single-byte strings written without that marker.
                if (ArchiveReadExact(ar, 1) != 0xFF || ArchiveReadExact(ar, 2) != 0xFFFE)
                    AfxThrowArchiveException(5 /* badSchema */, null);
                uint len = ArchiveReadExact(ar, 1);
                if (len == 0xFF && (len = ArchiveReadExact(ar, 2)) == 0xFFFF)
                    len = ArchiveReadExact(ar, 4);
                char[] chars = new char[len];
                fixed (char* c = chars)
                    if (CArchive_Read(ar, c, len * 2u) != len * 2u)
                        AfxThrowArchiveException(3, null);
                SetStr(&pElements[i], new string(chars));
            }
        }
    }

    // ---- Module state: the application pointer at +4.

    private static int* s_moduleState;

    internal static void* AfxGetModuleState()
    {
        if (s_moduleState == null)
        {
            s_moduleState = (int*)@new(8u);
            s_moduleState[1] = (int)@new((uint)sizeof(CWinApp));
        }
        return s_moduleState;
    }
}

/// <summary>Vtable slots of the stand-in's classes.</summary>
internal enum VT
{
    GetRuntimeClass, GetMessageMap, Destructor, PreCreateWindow, PreTranslateMessage, OnInitialUpdate, OnUpdate, OnDraw,
    OnBeginPrinting, OnPrint, OnEndPrinting, OnEndPrintPreview, OnBarStyleChange, OnGetDockingMetric, DoDataExchange,
    OnInitDialog, DeleteContents, OnNewDocument, Count
}

/// <summary>Message-map entry signatures.</summary>
internal enum Sig { vv, vw, lwl, ip }

internal unsafe partial class Module1
{
    // ---- Vtables: arena arrays of function pointers in the slots of VT; 0 = the base behaviour.

    internal static int MakeVtable(params (VT slot, nint pfn)[] entries)
    {
        nint* vtbl = (nint*)@new((uint)VT.Count * 8u);
        foreach (var e in entries)
            vtbl[(int)e.slot] = e.pfn;
        return (int)vtbl;
    }

    internal static nint Slot(void* obj, VT slot)
    {
        int vfptr = obj == null ? 0 : *(int*)obj;
        return vfptr == 0 ? 0 : ((nint*)vfptr)[(int)slot];
    }

    // ---- Runtime classes

    internal static CRuntimeClass* MakeClass(ref CRuntimeClass* cache, string name, int size, delegate*<CRuntimeClass*> pfnBase,
        delegate*<CObject*> pfnCreate)
    {
        if (cache == null)
        {
            cache = (CRuntimeClass*)@new((uint)sizeof(CRuntimeClass));
            cache->m_lpszClassName = NewStr(name);
            cache->m_nObjectSize = size;
            cache->m_pfnGetBaseClass = (nint)pfnBase;
            cache->m_pfnCreateObject = (nint)pfnCreate;
        }
        return cache;
    }

    private static CRuntimeClass* s_classCObject, s_classCWnd, s_classCFrameWnd, s_classCMiniDockFrameWnd, s_classCView,
        s_classCPreviewView, s_classCDocument, s_classCControlBar;

    internal static CRuntimeClass* CObject_GetThisClass() => MakeClass(ref s_classCObject, "CObject", 4, null, null);
    internal static CRuntimeClass* CWnd_GetThisClass() => MakeClass(ref s_classCWnd, "CWnd", 84, &CObject_GetThisClass, null);
    internal static CRuntimeClass* FrameWndGetThisClass() => MakeClass(ref s_classCFrameWnd, "CFrameWnd", 232, &CWnd_GetThisClass, null);
    internal static CRuntimeClass* CMiniDockFrameWnd_GetThisClass() => MakeClass(ref s_classCMiniDockFrameWnd, "CMiniDockFrameWnd", 232, &FrameWndGetThisClass, null);
    internal static CRuntimeClass* CView_GetThisClass() => MakeClass(ref s_classCView, "CView", 88, &CWnd_GetThisClass, null);
    internal static CRuntimeClass* CPreviewView_GetThisClass() => MakeClass(ref s_classCPreviewView, "CPreviewView", 88, &CView_GetThisClass, null);
    internal static CRuntimeClass* CDocument_GetThisClass() => MakeClass(ref s_classCDocument, "CDocument", 84, &CObject_GetThisClass, null);
    internal static CRuntimeClass* CControlBar_GetThisClass() => MakeClass(ref s_classCControlBar, "CControlBar", 128, &CWnd_GetThisClass, null);

    internal static CRuntimeClass* GetObjectClass(void* obj)
    {
        nint pfn = Slot(obj, VT.GetRuntimeClass);
        return pfn == 0 ? CObject_GetThisClass() : ((delegate*<CRuntimeClass*>)pfn)();
    }

    internal static int CObject_IsKindOf(CObject* obj, CRuntimeClass* pClass)
    {
        for (CRuntimeClass* c = GetObjectClass(obj); c != null;
            c = c->m_pfnGetBaseClass == 0 ? null : ((delegate*<CRuntimeClass*>)c->m_pfnGetBaseClass)())
        {
            if (c == pClass)
                return 1;
        }
        return 0;
    }

    internal static void* CObject_operator_new(uint size) => @new(size);
    internal static void CObject_operator_delete(void* p) => delete(p);

    // ---- Message maps: {base map getter, entries}, entries ended by a zero entry.

    internal static AFX_MSGMAP* MakeMessageMap(ref AFX_MSGMAP* cache, delegate*<AFX_MSGMAP*> pfnBase, params AFX_MSGMAP_ENTRY[] entries)
    {
        if (cache == null)
        {
            cache = (AFX_MSGMAP*)@new((uint)sizeof(AFX_MSGMAP));
            cache->pfnGetBaseMap = (nint)pfnBase;
            cache->lpEntries = (AFX_MSGMAP_ENTRY*)@new((uint)((entries.Length + 1) * sizeof(AFX_MSGMAP_ENTRY)));
            for (int i = 0; i < entries.Length; i++)
                cache->lpEntries[i] = entries[i];
        }
        return cache;
    }

    internal static AFX_MSGMAP_ENTRY OnCommand(uint id, nint pfn) => OnCommandRange(id, id, pfn, Sig.vv);
    internal static AFX_MSGMAP_ENTRY OnCommandRange(uint id, uint lastId, nint pfn, Sig sig = Sig.vw) =>
        new AFX_MSGMAP_ENTRY { nMessage = 273, nID = id, nLastID = lastId, nSig = (int)sig, pfn = pfn };
    internal static AFX_MSGMAP_ENTRY OnBnClicked(uint id, nint pfn) => OnCommand(id, pfn);
    internal static AFX_MSGMAP_ENTRY OnMessage(uint msg, nint pfn, Sig sig = Sig.lwl) =>
        new AFX_MSGMAP_ENTRY { nMessage = msg, nSig = (int)sig, pfn = pfn };

    [ThreadStatic] private static tagMSG s_currentMsg;

    /// <summary>A window with an owner object: the message goes through its map, else the default processing.</summary>
    internal static int WindowProc(Wnd w, uint msg, uint wParam, int lParam)
    {
        tagMSG saved = s_currentMsg;
        s_currentMsg = new tagMSG { hwnd = w.hwnd, message = msg, wParam = wParam, lParam = lParam };
        try
        {
            if (w.kind == "winforms")
            {
                s_lastResult = 0;
                CWinFormsControlHost_OnMessage((CWinFormsControlHost*)w.owner);
                return s_lastResult;
            }
            return CWnd_OnWndMsg((CWnd*)w.owner);
        }
        finally
        {
            s_currentMsg = saved;
        }
    }

    private static int s_lastResult;

    /// <summary>Dispatches the message being handled through the window's map and its base maps.</summary>
    internal static int CWnd_OnWndMsg(CWnd* wnd)
    {
        tagMSG m = s_currentMsg;
        int result;
        if (!Dispatch(wnd, m.message, m.wParam, m.lParam, out result))
        {
            Wnd w = FindWnd(m.hwnd);
            result = w == null ? 0 : RouteDefault(w, m.message, m.wParam, m.lParam);
        }
        return s_lastResult = result;
    }

    private static bool Dispatch(void* obj, uint msg, uint wParam, int lParam, out int result)
    {
        result = 0;
        nint pfnMap = Slot(obj, VT.GetMessageMap);
        AFX_MSGMAP* map = pfnMap == 0 ? null : ((delegate*<void*, AFX_MSGMAP*>)pfnMap)(obj);
        for (; map != null; map = map->pfnGetBaseMap == 0 ? null : ((delegate*<AFX_MSGMAP*>)map->pfnGetBaseMap)())
        {
            for (AFX_MSGMAP_ENTRY* e = map->lpEntries; e->nMessage != 0 || e->pfn != 0; e++)
            {
                uint id = wParam & 0xFFFF;
                if (e->nMessage != msg || (msg == 273 && (e->nCode != wParam >> 16 || id < e->nID || id > e->nLastID)))
                    continue;
                switch ((Sig)e->nSig)
                {
                    case Sig.vv: ((delegate*<void*, void>)e->pfn)(obj); break;
                    case Sig.vw: ((delegate*<void*, uint, void>)e->pfn)(obj, id); break;
                    case Sig.lwl: result = ((delegate*<void*, uint, int, int>)e->pfn)(obj, wParam, lParam); break;
                    case Sig.ip: result = ((delegate*<void*, void*, int>)e->pfn)(obj, (void*)lParam); break;
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>Unhandled: a frame's command goes on to its view (the pane, AFX_IDW_PANE_FIRST), the rest is the
    /// window's own processing.</summary>
    private static int RouteDefault(Wnd w, uint msg, uint wParam, int lParam)
    {
        // Unhandled commands reach a frame's pane only after the frame's own map. In MFC,
        // CFrameWnd::OnCmdMsg offers a command to the active view before the frame.
        if (msg == 273 && CObject_IsKindOf((CObject*)w.owner, FrameWndGetThisClass()) != 0)
        {
            foreach (Wnd child in Children(w.hwnd))
                if (child.owner != 0 && child.id == 0xE900)
                    return SendMessageW(child.hwnd, msg, wParam, lParam);
        }
        return DefWindowProc(w, msg, wParam, lParam);
    }

    // ---- Windows

    /// <summary>Creates the object's window: PreCreateWindow, the handle, then WM_CREATE; 0 when OnCreate fails.</summary>
    internal static int CWnd_Create(void* wnd, string kind, string text, uint style, int hParent, int nID, int lpCreateParams = 0)
    {
        var cs = (tagCREATESTRUCTW*)@new((uint)sizeof(tagCREATESTRUCTW));
        cs->lpCreateParams = lpCreateParams;
        cs->hwndParent = hParent;
        cs->style = (int)style;
        cs->lpszName = NewStr(text);
        nint pre = Slot(wnd, VT.PreCreateWindow);
        if (pre != 0 && ((delegate*<void*, tagCREATESTRUCTW*, int>)pre)(wnd, cs) == 0)
            return 0;
        int hwnd = CreateWnd(wnd, hParent, nID, kind, text, (uint)cs->style);
        Wnd w = FindWnd(hwnd);
        w.exStyle = (uint)cs->dwExStyle;
        w.cx = cs->cx;
        w.cy = cs->cy;
        bool bCreated = SendMessageW(hwnd, 1 /* WM_CREATE */, 0, (int)cs) != -1;
        free((void*)cs->lpszName);
        free(cs);
        if (!bCreated)
            DestroyWindow(hwnd);
        return bCreated ? 1 : 0;
    }

    /// <summary>Sends WM_DESTROY to the window, then its children, and removes them.</summary>
    internal static int DestroyWindow(int hwnd)
    {
        Wnd w = FindWnd(hwnd);
        if (w == null)
            return 0;
        SendMessageW(hwnd, 2 /* WM_DESTROY */, 0, 0);
        foreach (Wnd child in Children(hwnd))
            DestroyWindow(child.hwnd);
        s_windows.Remove(hwnd);
        if (w.control != null)
            w.control.Parent = null;
        if (w.kind == "preview")
        {
            // Closing the preview ends it: the view's OnEndPrintPreview.
            void* view = (void*)FindWnd(w.parent).owner;
            nint pfn = Slot(view, VT.OnEndPrintPreview);
            if (pfn != 0)
                ((delegate*<void*, CDC*, CPrintInfo*, void>)pfn)(view, null, (CPrintInfo*)w.data);
            else
                CView_OnEndPrintPreview((CView*)view, null, (CPrintInfo*)w.data);
        }
        if (w.owner != 0)
            *(int*)((byte*)w.owner + 32) = 0;
        return 1;
    }

    private static readonly Dictionary<int, int> s_tempWnds = new Dictionary<int, int>();

    /// <summary>The window's object, or a temporary CWnd for a window without one.</summary>
    internal static CWnd* CWnd_FromHandle(HWND__* hWnd)
    {
        // Temporary CWnd objects made here are kept in s_tempWnds for good and carry no vtable.
        // MFC frees its temporary handle maps during idle processing.
        Wnd w = FindWnd((int)hWnd);
        if (w == null)
            return null;
        if (w.owner != 0)
            return (CWnd*)w.owner;
        int temp;
        if (!s_tempWnds.TryGetValue(w.hwnd, out temp))
        {
            s_tempWnds[w.hwnd] = temp = (int)@new(84u);
            ((CWnd*)temp)->m_hWnd = (HWND__*)w.hwnd;
        }
        return (CWnd*)temp;
    }

    internal static CFrameWnd* CWnd_GetParentFrame(CWnd* wnd)
    {
        for (Wnd w = FindWnd((int)wnd->m_hWnd); w != null && (w = FindWnd(w.parent)) != null;)
            if (w.owner != 0 && CObject_IsKindOf((CObject*)w.owner, FrameWndGetThisClass()) != 0)
                return (CFrameWnd*)w.owner;
        return null;
    }

    /// <summary>
    /// Only the stored position and size change here. pWndInsertAfter and every flag but SWP_NOMOVE
    /// and SWP_NOSIZE are ignored. No WM_WINDOWPOSCHANGED or WM_SIZE is sent, whereas the Win32
    /// call sends them to the window.
    /// </summary>
    internal static int CWnd_SetWindowPos(CWnd* wnd, CWnd* pWndInsertAfter, int x, int y, int cx, int cy, uint nFlags)
    {
        Wnd w = FindWnd((int)wnd->m_hWnd);
        if (w == null)
            return 0;
        if ((nFlags & 2) == 0) // SWP_NOMOVE
        {
            w.x = x;
            w.y = y;
        }
        if ((nFlags & 1) == 0) // SWP_NOSIZE
        {
            w.cx = cx;
            w.cy = cy;
        }
        return 1;
    }

    internal static void CWnd_SetWindowTextW(CWnd* wnd, char* lpszString)
    {
        SendMessageW(wnd->m_hWnd, 12 /* WM_SETTEXT */, 0, (int)lpszString);
    }

    internal static void WndGetWindowText(CWnd* wnd, ATL.CStringT* rString)
    {
        Wnd w = FindWnd((int)wnd->m_hWnd);
        SetStr(rString, w == null ? "" : w.text);
    }

    internal static int WndEnableWindow(CWnd* wnd, int bEnable)
    {
        Wnd w = wnd == null ? null : FindWnd((int)wnd->m_hWnd);
        if (w == null)
            return 0;
        bool wasDisabled = !w.enabled;
        SendMessageW(w.hwnd, 10 /* WM_ENABLE */, bEnable != 0 ? 1u : 0u, 0);
        return wasDisabled ? 1 : 0;
    }

    internal static CWnd* WndGetDlgItem(CWnd* wnd, int nID)
    {
        foreach (Wnd child in Children((int)wnd->m_hWnd))
            if (child.id == nID)
                return CWnd_FromHandle((HWND__*)child.hwnd);
        return null;
    }

    internal static uint GetDlgCtrlID(void* wnd)
    {
        Wnd w = wnd == null ? null : FindWnd(*(int*)((byte*)wnd + 32));
        return w == null ? 0u : (uint)w.id;
    }

    internal static int CWnd_SetDlgCtrlID(CWnd* wnd, int nID)
    {
        Wnd w = wnd == null ? null : FindWnd((int)wnd->m_hWnd);
        if (w == null)
            return 0;
        int old = w.id;
        w.id = nID;
        return old;
    }

    /// <summary>
    /// nFlags is ignored here. MFC's ModifyStyleEx, given nonzero flags, also calls SetWindowPos
    /// with them so that the frame is redrawn.
    /// </summary>
    internal static int WndModifyStyleEx(CWnd* wnd, uint dwRemove, uint dwAdd, uint nFlags)
    {
        Wnd w = FindWnd((int)wnd->m_hWnd);
        if (w == null)
            return 0;
        uint old = w.exStyle;
        w.exStyle = (w.exStyle & ~dwRemove) | dwAdd;
        return old != w.exStyle ? 1 : 0;
    }

    /// <summary>CWnd::OnCreate: the default processing of WM_CREATE.</summary>
    internal static int WndOnCreate(CWnd* wnd)
    {
        return 0;
    }

    internal static int FrameWndPreCreateWindow(CFrameWnd* frame, tagCREATESTRUCTW* cs)
    {
        cs->dwExStyle |= 0x200; // WS_EX_CLIENTEDGE
        return 1;
    }

    /// <summary>
    /// This does nothing here, unlike MFC's CFrameWnd::OnDestroy, which tears down the frame's dock
    /// bars and then does the default window processing.
    /// </summary>
    internal static void FrameWndOnDestroy(CFrameWnd* frame)
    {
    }

    /// <summary>
    /// This is empty in this stub, unlike MFC's CControlBar::OnDestroy, which removes the bar from
    /// its docking frame's list of control bars before the default processing.
    /// </summary>
    internal static void CControlBar_OnDestroy(CControlBar* bar)
    {
    }

    /// <summary>
    /// This always returns 0, so a control bar never takes a message here. MFC's
    /// CControlBar::PreTranslateMessage handles tool tips and the status bar's fly-by help text.
    /// </summary>
    internal static int CControlBar_PreTranslateMessage(CControlBar* bar, tagMSG* pMsg)
    {
        return 0;
    }

    /// <summary>
    /// Only the window's visible flag changes here, and bDelay is ignored. MFC's ShowControlBar
    /// shows or hides the bar window and recalculates the frame layout unless the change is
    /// delayed.
    /// </summary>
    internal static void CFrameWnd_ShowControlBar(CFrameWnd* frame, CControlBar* bar, int bShow, int bDelay)
    {
        Wnd w = FindWnd(*(int*)((byte*)bar + 32));
        if (w != null)
            w.visible = bShow != 0;
    }

    /// <summary>Finds the child window with that id and hands its handle to the control object.</summary>
    internal static void DDX_Control(CDataExchange* pDX, int nIDC, CWnd* rControl)
    {
        // Only the handle is copied into the control object here. MFC's DDX_Control subclasses the
        // window so that its messages reach the control object's map. In this stub the window's
        // owner stays unchanged, so messages still go through the owner's map.
        if (rControl->m_hWnd != null)
            return;
        CWnd* item = WndGetDlgItem((CWnd*)pDX->m_pDlgWnd, nIDC);
        if (item != null)
            rControl->m_hWnd = item->m_hWnd;
    }

    internal static uint ToolBarGetItemID(CToolBar* toolBar, int nIndex)
    {
        Wnd button = Children(*(int*)((byte*)toolBar + 32)).ElementAtOrDefault(nIndex);
        return button == null ? 0u : (uint)button.id;
    }

    // ---- Menus

    internal static int CMenu_Attach(CMenu* menu, int hMenu)
    {
        if (hMenu == 0)
            return 0;
        menu->m_hMenu = hMenu;
        return 1;
    }

    private static readonly Dictionary<int, int> s_tempMenus = new Dictionary<int, int>();

    internal static CMenu* CMenu_FromHandle(int hMenu)
    {
        int temp;
        if (!s_tempMenus.TryGetValue(hMenu, out temp))
        {
            s_tempMenus[hMenu] = temp = (int)@new(8u);
            ((CMenu*)temp)->m_hMenu = hMenu;
        }
        return (CMenu*)temp;
    }

    /// <summary>
    /// Both arguments are ignored here, and the result is the module-state block rather than a
    /// module handle. MFC searches the application and extension DLLs for the resource.
    /// </summary>
    internal static void* AfxFindResourceHandle(char* lpszName, char* lpszType)
    {
        return AfxGetModuleState();
    }

    internal static void CWinApp_BeginWaitCursor(CWinApp* app)
    {
        app->m_nWaitCursorCount++;
        Cursor.Current = Cursors.WaitCursor;
    }

    // ---- Documents and views: a document's views are kept here.

    private static readonly Dictionary<int, List<int>> s_docViews = new Dictionary<int, List<int>>();

    internal static void CDocument_AddView(CDocument* doc, CView* view)
    {
        List<int> views;
        if (!s_docViews.TryGetValue((int)doc, out views))
            s_docViews[(int)doc] = views = new List<int>();
        views.Add((int)view);
        view->m_pDocument = (int)doc;
    }

    /// <summary>
    /// A view with no OnUpdate slot gets nothing here. MFC's base CView::OnUpdate invalidates the
    /// view's whole client area.
    /// </summary>
    internal static void CDocument_UpdateAllViews(CDocument* doc, CView* pSender, int lHint, CObject* pHint)
    {
        List<int> views;
        if (!s_docViews.TryGetValue((int)doc, out views))
            return;
        foreach (int view in views.ToArray())
        {
            nint pfn = Slot((void*)view, VT.OnUpdate);
            if (view != (int)pSender && pfn != 0)
                ((delegate*<void*, CView*, int, CObject*, void>)pfn)((void*)view, pSender, lHint, pHint);
        }
    }

    internal static void CView_UpdateAllViews(CView* view)
    {
        CDocument_UpdateAllViews((CDocument*)view->m_pDocument, null, 0, null);
    }

    internal static void CDocument_DeleteContents(CDocument* doc)
    {
    }

    internal static int CDocument_OnNewDocument(CDocument* doc)
    {
        nint pfn = Slot(doc, VT.DeleteContents);
        if (pfn != 0)
            ((delegate*<void*, void>)pfn)(doc);
        CDocument_SetModifiedFlag(doc, 0);
        return 1;
    }

    // ---- Print preview: each page is drawn into a bitmap and saved as a PNG.

    /// <summary>The folder the preview pages are saved in, as preview-N.png.</summary>
    internal static string s_previewFolder = ".";

    internal static CPrintPreviewState* CPrintPreviewState_ctor(CPrintPreviewState* state)
    {
        state->nIDMainPane = 0xE900; // AFX_IDW_PANE_FIRST
        return state;
    }

    /// <summary>Opens the preview window (id nIDResource, a child of the view), runs OnBeginPrinting, then OnPrint
    /// for each page while the view asks to continue.</summary>
    internal static int CView_DoPrintPreview(void* view, uint nIDResource, CView* pPrintView, CRuntimeClass* pPreviewViewClass,
        CPrintPreviewState* pState)
    {
        // pPreviewViewClass and pState are unused, and no CPreviewView object is created.
        // OnPreparePrinting and OnPrepareDC are never called, since VT has no slots for them. The
        // draw rectangle is fixed at 20..800 by 20..1100 inside an 820 by 1120 bitmap. Pages
        // continue until OnPrint sets m_bContinuePrinting to 0.
        var info = (CPrintInfo*)@new((uint)sizeof(CPrintInfo));
        info->m_bPreview = 1;
        info->m_rectDraw = new tagRECT { left = 20, top = 20, right = 800, bottom = 1100 };
        int hwnd = CreateWnd(null, *(int*)((byte*)pPrintView + 32), (int)nIDResource, "preview", "Print Preview", 0);
        FindWnd(hwnd).data = (int)info;
        using (var page = new System.Drawing.Bitmap(820, 1120))
        using (var g = System.Drawing.Graphics.FromImage(page))
        {
            var dc = (CDC*)@new((uint)sizeof(CDC));
            IntPtr hdc = g.GetHdc();
            dc->m_hDC = (int)@new(512u);
            Buffer.MemoryCopy((void*)hdc, (void*)dc->m_hDC, 512, 512);
            g.ReleaseHdc(hdc);
            nint begin = Slot(pPrintView, VT.OnBeginPrinting);
            if (begin != 0)
                ((delegate*<void*, CDC*, CPrintInfo*, void>)begin)(pPrintView, dc, info);
            nint print = Slot(pPrintView, VT.OnPrint);
            for (int n = 1; print != 0; n++)
            {
                g.Clear(System.Drawing.Color.White);
                info->m_nCurPage = n;
                info->m_bContinuePrinting = 1;
                ((delegate*<void*, CDC*, CPrintInfo*, void>)print)(pPrintView, dc, info);
                if (info->m_bContinuePrinting == 0)
                    break;
                string file = System.IO.Path.Combine(s_previewFolder, "preview-" + n + ".png");
                page.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                Console.WriteLine("preview page " + n + ": " + file);
            }
            free((void*)dc->m_hDC);
            free(dc);
        }
        return 1;
    }

    /// <summary>
    /// MFC's OnEndPrintPreview also restores the frame's normal state before calling OnEndPrinting
    /// with the print info.
    /// </summary>
    internal static void CView_OnEndPrintPreview(CView* view, CDC* pDC, CPrintInfo* pInfo)
    {
        nint end = Slot(view, VT.OnEndPrinting);
        if (end != 0)
            ((delegate*<void*, CDC*, void>)end)(view, pDC);
        free(pInfo);
    }

    // ---- WinForms control site

    /// <summary>Hosts the control in the view: a control host window (its messages go through
    /// CWinFormsControlHost_OnMessage) and the site holding a GCHandle of its events helper, stored at +172.</summary>
    internal static void CWinFormsView_CreateControl(CWinFormsView* view, Control control)
    {
        var host = (CWinFormsControlHost*)@new(84u);
        int hwnd = CreateWnd(host, *(int*)((byte*)view + 32), 0xE900, "winforms", "", 0);
        FindWnd(hwnd).control = control;
        var site = (CWinFormsControlSite*)@new((uint)sizeof(CWinFormsControlSite));
        site->m_winformsEvtHelperHandle = (int)GCHandle.ToIntPtr(GCHandle.Alloc(new CWinFormsEventsHelper { m_pControl = control }));
        site->m_hWnd = hwnd;
        *(int*)((byte*)view + 172) = (int)site;
        HostPlaceControl(control);
    }
}
