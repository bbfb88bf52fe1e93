// Stand-in for the C runtime and kernel32: one arena mapped below 2 GiB that every native allocation comes from,
// and the exceptions that AfxThrow* and AtlThrow raise.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualC.MFC;

namespace Microsoft.VisualC.MFC
{
    internal class CException : Exception { internal CException(string message) : base(message) { } }
    internal class CInvalidArgException : CException { internal CInvalidArgException() : base("invalid argument") { } }
    internal class CMemoryException : CException { internal CMemoryException() : base("out of memory") { } }
    internal class CArchiveException : CException
    {
        internal readonly int m_cause;
        internal CArchiveException(int cause) : base("archive exception, cause " + cause) { m_cause = cause; }
    }
    internal class COleException : CException
    {
        internal readonly int m_sc;
        internal COleException(int sc) : base("OLE exception 0x" + sc.ToString("X8")) { m_sc = sc; HResult = sc; }
    }
}

namespace ATL
{
    internal class CAtlException : Exception
    {
        internal readonly int m_hr;
        internal CAtlException(int hr) : base("ATL exception 0x" + hr.ToString("X8")) { m_hr = hr; HResult = hr; }
    }
}

internal unsafe partial class Module1
{
    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

    [DllImport("libc")]
    private static extern int munmap(IntPtr addr, UIntPtr length);

    private const long ArenaSize = 256L << 20;
    private static byte* s_arenaNext, s_arenaEnd;
    // Freed blocks by their rounded size; a block's size stands in the 8 bytes before it.
    private static readonly Dictionary<uint, Stack<IntPtr>> s_freeBlocks = new Dictionary<uint, Stack<IntPtr>>();
    private static uint s_lastError;

    /// <summary>Maps the arena below 2 GiB, so that an address read as an int is positive and converts back to the
    /// same pointer: PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS at a hint, a mapping elsewhere given back.</summary>
    private static void MapArena()
    {
        for (long hint = 0x10000000; hint + ArenaSize <= 0x80000000L; hint += 0x10000000)
        {
            long p = (long)mmap(new IntPtr(hint), new UIntPtr((ulong)ArenaSize), 3, 0x22, -1, IntPtr.Zero);
            if (p > 0 && p + ArenaSize <= 0x80000000L)
            {
                s_arenaNext = (byte*)p;
                s_arenaEnd = (byte*)p + ArenaSize;
                return;
            }
            if (p != -1)
                munmap(new IntPtr(p), new UIntPtr((ulong)ArenaSize));
        }
        throw new OutOfMemoryException("no arena below 2 GiB");
    }

    internal static void* @new(uint size)
    {
        uint rounded = (Math.Max(size, 1u) + 15u) & ~15u;
        Stack<IntPtr> stack;
        byte* p;
        if (s_freeBlocks.TryGetValue(rounded, out stack) && stack.Count > 0)
        {
            p = (byte*)stack.Pop();
        }
        else
        {
            if (s_arenaNext == null)
                MapArena();
            if (s_arenaNext + rounded + 16 > s_arenaEnd)
                AfxThrowMemoryException();
            p = s_arenaNext + 16;
            s_arenaNext += rounded + 16;
        }
        *(uint*)(p - 8) = rounded;
        // Every block is zero-filled here, reused ones too, while the C runtime's operator new
        // leaves new memory uninitialised, so code run on this stub can read zeros it would not
        // get from the real runtime.
        for (uint i = 0; i < rounded; i++)
            p[i] = 0;
        return p;
    }

    internal static void delete(void* p)
    {
        if (p == null)
            return;
        uint rounded = *(uint*)((byte*)p - 8);
        Stack<IntPtr> stack;
        if (!s_freeBlocks.TryGetValue(rounded, out stack))
            s_freeBlocks[rounded] = stack = new Stack<IntPtr>();
        stack.Push((IntPtr)p);
    }

    internal static void free(void* p)
    {
        delete(p);
    }

    internal static void* calloc(uint count, uint size)
    {
        // count * size wraps on overflow, and an exhausted arena throws CMemoryException; the C
        // runtime's calloc returns null in both cases.
        return @new(count * size);
    }

    internal static void* _recalloc(void* p, uint count, uint size)
    {
        void* q = @new(count * size);
        if (p != null)
        {
            Buffer.MemoryCopy(p, q, count * size, Math.Min(*(uint*)((byte*)p - 8), count * size));
            free(p);
        }
        return q;
    }

    internal static int memcpy_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0)
            return 0;
        if (dest == null)
            return 22; // EINVAL
        // The runtime's memcpy_s returns ERANGE rather than EINVAL when destSize is too small, and
        // calls the invalid-parameter handler; this stub returns 22 for both.
        if (src == null || destSize < count)
        {
            for (uint i = 0; i < destSize; i++)
                ((byte*)dest)[i] = 0;
            return 22;
        }
        Buffer.MemoryCopy(src, dest, destSize, count);
        return 0;
    }

    internal static int memmove_s(void* dest, uint destSize, void* src, uint count)
    {
        if (count == 0)
            return 0;
        if (dest == null || src == null || destSize < count)
            return 22;
        Buffer.MemoryCopy(src, dest, destSize, count);
        return 0;
    }

    internal static int lstrlenA(sbyte* s)
    {
        int n = 0;
        if (s != null)
            while (s[n] != 0)
                n++;
        return n;
    }

    internal static int MultiByteToWideChar(uint codePage, uint flags, sbyte* src, int cbSrc, char* dst, int cchDst)
    {
        if (cbSrc < 0)
            cbSrc = lstrlenA(src) + 1;
        Encoding encoding = (codePage == 0u || codePage == 1u || codePage == 3u) ? Encoding.Default : Encoding.GetEncoding((int)codePage);
        string text = encoding.GetString((byte*)src, cbSrc);
        // Flags are ignored and the size query keys on a null dst, while Windows returns the
        // needed length when cchDst is 0.
        if (dst == null)
            return text.Length;
        if (text.Length > cchDst)
        {
            s_lastError = 122u; // ERROR_INSUFFICIENT_BUFFER
            return 0;
        }
        for (int i = 0; i < text.Length; i++)
            dst[i] = text[i];
        return text.Length;
    }

    internal static uint GetLastError()
    {
        return s_lastError;
    }

    internal static uint GlobalFree(uint hMem)
    {
        free((void*)hMem);
        return 0u;
    }

    internal static void ___CxxCallUnwindDelDtor(delegate*<void*, void> pfn, void* p)
    {
        pfn(p);
    }

    internal static void AfxThrowInvalidArgException()
    {
        throw new CInvalidArgException();
    }

    internal static void AfxThrowMemoryException()
    {
        throw new CMemoryException();
    }

    internal static void AfxThrowArchiveException(int cause, char* lpszArchiveName)
    {
        throw new CArchiveException(cause);
    }

    internal static void AfxThrowOleException(int sc)
    {
        throw new COleException(sc);
    }

    internal static void AtlThrow(int hr)
    {
        throw new ATL.CAtlException(hr);
    }
}
