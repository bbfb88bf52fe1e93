/*
 * Exercises the foundation helpers that Module1 supplies. Array Serialize methods are written to
 * an in-memory archive and read back into a fresh array. Other tests cover truncated archives, the
 * bounds of the row data cache, RemoveAt, CA2W buffer choice, CheckedMemcpy errors and the HRESULT
 * that ThrowLastError builds. The archives share nothing: each gets its own stream and CArchive.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.VisualC.MFC;
using Xunit;

public unsafe class FoundationTests
{
    private static CArchive* Archive(Stream stream, bool load)
    {
        var ar = (CArchive*)Module1.@new((uint)sizeof(CArchive));
        // The archive reaches its stream through a GCHandle stored as an int, and m_nMode 1 means
        // loading while 0 means storing.
        ar->m_stream = (int)GCHandle.ToIntPtr(GCHandle.Alloc(stream));
        ar->m_nMode = load ? 1 : 0;
        return ar;
    }

    /// <summary>Writes the array with its Serialize, reads it back into a new one with the same Serialize.</summary>
    private static T* RoundTrip<T>(T* array, delegate*<T*, CArchive*, void> serialize) where T : unmanaged
    {
        var stream = new MemoryStream();
        serialize(array, Archive(stream, false));
        stream.Position = 0;
        var copy = (T*)Module1.@new((uint)sizeof(T));
        serialize(copy, Archive(stream, true));
        // The read must consume exactly what the write produced, no more and no less.
        Assert.Equal(stream.Length, stream.Position);
        return copy;
    }

    [Fact]
    public void ArraysSurviveAnArchiveRoundTrip()
    {
        var sort = (CSortInfoArray*)Module1.@new(20);
        // 70000 elements is more than a 16-bit count can hold, so the element count must
        // round-trip above 0xFFFF.
        Module1.CSortInfoArray_SetSize(sort, 70000, -1);
        *Module1.CSortInfoArray_ElementAt(sort, 69999) = new CSortInfo { m_nColumn = 3, m_order = CSortInfo.SORTORDER.Descending };
        CSortInfoArray* sortCopy = RoundTrip(sort, &Module1.CSortInfoArray_Serialize);
        Assert.Equal(70000, sortCopy->m_nSize);
        Assert.Equal(CSortInfo.SORTORDER.Descending, Module1.CSortInfoArray_GetAt(sortCopy, 69999)->m_order);

        var ints = (CIntArray*)Module1.@new(20);
        Module1.CIntArray_SetSize(ints, 3, -1);
        *Module1.CIntArray_ElementAt(ints, 2) = -7;
        Assert.Equal(-7, *Module1.CIntArray_GetAt(RoundTrip(ints, &Module1.CIntArray_Serialize), 2));

        var columns = (CColumnInfoArray*)Module1.@new(20);
        var info = new tagCColumnInfo { m_strName = Module1.NewStr("Qty"), m_nIndex = 4, m_nWidth = 80, m_bVisible = true, m_nAlign = 2 };
        // SetAtGrow at index 1 grows the empty array to two elements, which is why the copy's size
        // is 2.
        Module1.CColumnInfoArray_SetAtGrow(columns, 1, &info);
        CColumnInfoArray* columnsCopy = RoundTrip(columns, &Module1.CColumnInfoArray_Serialize);
        Assert.Equal(2, columnsCopy->m_nSize);
        Assert.Equal(80, ((tagCColumnInfo*)columnsCopy->m_pData)[1].m_nWidth);
        // Clearing the original's name and allocating another string checks that the copy's name
        // does not follow the original's.
        Module1.SetStr(&((tagCColumnInfo*)columns->m_pData)[1].m_strName, "");
        Module1.NewStr("Nut");
        Assert.Equal("Qty", Module1.Str(((tagCColumnInfo*)columnsCopy->m_pData)[1].m_strName));

        var strings = (CStringFieldArray*)Module1.@new(20);
        Module1.CStringFieldArray_SetSize(strings, 2, -1);
        // Element 0 stays unset and must read back as "". The 300-character string is longer than
        // 255, so its length does not fit in one byte.
        Module1.SetStr((int*)strings->m_pData + 1, new string('w', 300));
        CStringFieldArray* stringsCopy = RoundTrip(strings, &Module1.CStringFieldArray_Serialize);
        Assert.Equal("", Module1.Str(((int*)stringsCopy->m_pData)[0]));
        Assert.Equal(new string('w', 300), Module1.Str(((int*)stringsCopy->m_pData)[1]));
    }

    [Fact]
    public void ATruncatedArchiveRaisesTheArchiveException()
    {
        var ints = (CIntArray*)Module1.@new(20);
        Module1.CIntArray_SetSize(ints, 4, -1);
        var stream = new MemoryStream();
        Module1.CIntArray_Serialize(ints, Archive(stream, false));
        // Dropping the last byte ends the stream partway through the final element.
        var truncated = new MemoryStream(stream.ToArray(), 0, (int)stream.Length - 1);
        var e = Assert.Throws<CArchiveException>(() => Module1.CIntArray_Serialize((CIntArray*)Module1.@new(20), Archive(truncated, true)));
        // 3 is CArchiveException::endOfFile in MFC.
        Assert.Equal(3, e.m_cause);
    }

    [Fact]
    public void RowDataCacheKeepsValuesOnlyInsideTheFieldCount()
    {
        var cache = (CRowDataCache*)Module1.@new((uint)sizeof(CRowDataCache));
        Module1.CRowDataCache_SetFieldCount(cache, 2);
        int value = Module1.NewStr("new"), read = Module1.NewStr("untouched");
        Module1.CRowDataCache_SetFieldValue(cache, 1, (ATL.CStringT*)&value);
        // With a field count of 2, index 2 is outside the range, so this value is not kept.
        Module1.CRowDataCache_SetCachedValue(cache, 2, (ATL.CStringT*)&value);
        Assert.True(Module1.CRowDataCache_GetFieldValue(cache, 1, (ATL.CStringT*)&read));
        Assert.Equal("new", Module1.Str(read));
        Assert.False(Module1.CRowDataCache_GetCachedValue(cache, 2, (ATL.CStringT*)&read));
        // A false result must leave the output string untouched, so read still holds "new".
        Assert.False(Module1.CRowDataCache_GetFieldValue(cache, -1, (ATL.CStringT*)&read));
        Assert.Equal("new", Module1.Str(read));
        Assert.True(Module1.CRowDataCache_GetCachedValue(cache, 0, (ATL.CStringT*)&read));
        // Index 0 is inside the field count but was never set, so it reads as empty and still
        // returns true.
        Assert.Equal("", Module1.Str(read));
    }

    [Fact]
    public void IntArrayRemoveAtShiftsTheTail()
    {
        var ints = (CIntArray*)Module1.@new(20);
        Module1.CIntArray_SetSize(ints, 5, -1);
        for (int i = 0; i < 5; i++)
            *Module1.CIntArray_ElementAt(ints, i) = i * 10;
        // 0,10,20,30,40 loses the two elements at index 1 and becomes 0,30,40; the next call
        // removes 40. Removing two from index 1 of two elements then overruns.
        Module1.CIntArray_RemoveAt(ints, 1, 2);
        Assert.Equal(new[] { 0, 30, 40 }, new[] { *Module1.CIntArray_GetAt(ints, 0), *Module1.CIntArray_GetAt(ints, 1), *Module1.CIntArray_GetAt(ints, 2) });
        Module1.CIntArray_RemoveAt(ints, 2, 1);
        Assert.Equal(2, Module1.CIntArray_GetSize(ints));
        Assert.Throws<CInvalidArgException>(() => Module1.CIntArray_RemoveAt(ints, 1, 2));
    }

    [Theory]
    [InlineData(5)]
    [InlineData(200)]
    public void CA2WConvertsIntoTheInlineBufferOrTheHeap(int length)
    {
        string text = new string('\u00e9', length);
        // Each é takes two UTF-8 bytes, and the trailing NUL gives the converter a terminated
        // string.
        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text + "\0");
        var conv = (ATL.CA2W*)Module1.@new((uint)sizeof(ATL.CA2W));
        fixed (byte* p = utf8)
            Module1.CA2W_Init(conv, (sbyte*)p, 65001);
        Assert.Equal(text, Module1.Str(conv->m_psz));
        // Text under 128 characters goes in the buffer inline at offset 4, and longer text goes to
        // the heap.
        Assert.Equal(length < 128, conv->m_psz == (int)conv + 4);
        Module1.CA2W_Free(conv);
    }

    [Fact]
    public void CheckedMemcpyMapsErrorsToExceptions()
    {
        byte* dest = (byte*)Module1.@new(4), src = (byte*)Module1.@new(8);
        src[3] = 9;
        Module1.CheckedMemcpy(dest, 4, src, 4);
        Assert.Equal(9, dest[3]);
        // Eight bytes do not fit in a four-byte destination.
        Assert.Throws<CInvalidArgException>(() => Module1.CheckedMemcpy(dest, 4, src, 8));
        Assert.Throws<CInvalidArgException>(() => Module1.CheckedMemcpy(null, 4, src, 4));
    }

    [Fact]
    public void ThrowLastErrorMakesAnHResult()
    {
        byte* big = stackalloc byte[2];
        big[0] = (byte)'a';
        // Two source characters cannot fit in a one-character buffer, so the call returns 0 and
        // sets the last error.
        Assert.Equal(0, Module1.MultiByteToWideChar(65001, 0, (sbyte*)big, 2, (char*)Module1.@new(2), 1));
        var e = Assert.Throws<ATL.CAtlException>(() => Module1.ThrowLastError());
        // 0x8007007A is HRESULT_FROM_WIN32 of ERROR_INSUFFICIENT_BUFFER (122).
        Assert.Equal(unchecked((int)0x8007007A), e.m_hr);
    }
}
