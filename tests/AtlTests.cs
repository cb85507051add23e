/*
 * Drives the module's ATL-level exports through raw pointers, laying out each native object by
 * hand in stack or unmanaged memory and then checking the bytes the calls leave behind. Several
 * tests read the shared module's lock count before and after, so every object they create must be
 * released fully for the count to return to its starting value. The locking test passes one
 * critical section between this thread and a second thread, so the order of its lock and leave
 * calls matters.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// The Windows/ATL side: locks, the DC cache and images, COM objects, conversions.
public unsafe class AtlTests {
    /// <summary>
    /// These interface IDs go to CreateInstance: the plain object answers IExtractImage, and with
    /// an outer object IUnknown is accepted while IPersistFile is refused.
    /// </summary>
    private static readonly Guid IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
    private static readonly Guid IPersistFile = new Guid("0000010B-0000-0000-C000-000000000046");
    private static readonly Guid IExtractImage = new Guid("BB2E617C-0920-11D1-9A0B-00C04FC2D6C1");

    /// <summary>
    /// Every object test compares this process-wide module's lock count before and after, so an
    /// object left unreleased would shift the counts seen by later tests.
    /// </summary>
    private static ATL.CAtlModule* TheModule => Module._Module;

    [Fact]
    public void ALockedSectionKeepsOtherThreadsOutUntilLeft() {
        // The critical section lives in 24 unmanaged bytes and is entered once here, so this
        // thread owns it before the lock object is built.
        IntPtr section = Marshal.AllocHGlobal(24);
        Assert.Equal(0, Module.CriticalSectionInit((ATL.CComCriticalSection*)section));
        Assert.Equal(0, Module.CriticalSectionLock((ATL.CComCriticalSection*)section));
        // The lock object is a section pointer at offset 0 and a locked flag byte at offset 4,
        // cleared so that the first lock call really enters.
        byte* lockObject = stackalloc byte[8];
        *(IntPtr*)lockObject = section;
        lockObject[4] = 0;
        // The lock enters the section a second time, which its owning thread may do, and sets the
        // flag to 1.
        Assert.Equal(0, Module.CritSecLockLock((ATL.CComCritSecLock*)lockObject));
        Assert.Equal(1, lockObject[4]);
        // Held twice; the second unlock must not leave the section again.
        Module.CritSecLockUnlock((ATL.CComCritSecLock*)lockObject);
        // This second unlock sees the flag already 0 and does nothing, so the section is still
        // held once.
        Module.CritSecLockUnlock((ATL.CComCritSecLock*)lockObject);
        Assert.Equal(0, lockObject[4]);

        var entered = new ManualResetEventSlim();
        // The other thread blocks in CriticalSectionLock while the section is held; no event
        // within 200 ms shows it was kept out, and the leave below lets it through.
        var other = new Thread(() => {
            Module.CriticalSectionLock((ATL.CComCriticalSection*)section);
            entered.Set();
            Module.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)section);
        });
        other.Start();
        Assert.False(entered.Wait(200));
        Module.LeaveCriticalSection((_RTL_CRITICAL_SECTION*)section);
        Assert.True(entered.Wait(5000));
        other.Join();
        // Terminating is safe only here, after the other thread has left the section and been
        // joined.
        Module.AutoCriticalSectionTerm((ATL.CComAutoCriticalSection*)section);

        // ModuleLock and ModuleUnlock return the new count, so a count of 3 gives 4 and then 3
        // again.
        int count = Module.GetLockCount(TheModule);
        Assert.Equal(count + 1, Module.ModuleLock(TheModule));
        Assert.Equal(count, Module.ModuleUnlock(TheModule));
    }

    [Fact]
    public void TheDCCacheKeepsFourAndDeletesTheFifth() {
        byte* cache = stackalloc byte[16];
        var dcs = new IntPtr[5];
        for (int i = 0; i < 5; i++) {
            // The cache slots start empty, so all five calls create new DCs and the five handles
            // differ.
            dcs[i] = (IntPtr)Module.DCCacheGetDC((ATL.CImage.CDCCache*)cache);
        }
        Assert.Equal(5, new System.Collections.Generic.HashSet<IntPtr>(dcs).Count);
        foreach (IntPtr dc in dcs) {
            Module.DCCacheReleaseDC((ATL.CImage.CDCCache*)cache, (HDC__*)dc);
        }
        // Five releases into four slots delete one DC, dcs[0], so DeleteDC on it now fails with 0.
        Assert.Equal(0, Module.DeleteDC((HDC__*)dcs[0]));
        for (int i = 4; i >= 1; i--) {
            // GetDC hands the cached DCs back newest first, from 4 down to 1, and each then
            // deletes with 1, showing the cache had kept it alive.
            Assert.Equal(dcs[i], (IntPtr)Module.DCCacheGetDC((ATL.CImage.CDCCache*)cache));
            Assert.Equal(1, Module.DeleteDC((HDC__*)dcs[i]));
        }
    }

    [Fact]
    public void DestroyingAnImageDeletesItsBitmapAndEmptiesIt() {
        // The ints form a BITMAPINFOHEADER: size 40, 16 by 16 pixels, and 1 plane with 32 bits per
        // pixel packed into the fourth int as two shorts.
        int* info = stackalloc int[11];
        info[0] = 40;
        info[1] = 16;
        info[2] = 16;
        info[3] = 1 | 32 << 16;
        void* bits;
        HBITMAP__* bitmap = Module.CreateDIBSection(null, (tagBITMAPINFO*)info, 0u, &bits, null, 0u);
        Assert.True(bitmap != null && bits != null);
        int* image = stackalloc int[9];
        // Bitmap handle, bits, width, height, a 64-byte pitch (16 pixels times 4 bytes) and 32 bpp
        // are filled in, and fields 7 and 8 are made nonzero so that their reset can be seen.
        image[1] = (int)bitmap;
        image[2] = (int)bits;
        image[3] = image[4] = 16;
        image[5] = 64;
        image[6] = 32;
        image[7] = 0x0101;
        image[8] = 0x00FFFFFF;
        Module.CImageDestroy((ATL.CImage*)image);
        // Destroy zeroes the first eight fields and sets the last one to -1.
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 0, 0, 0, -1 }, new[] { image[0], image[1], image[2], image[3], image[4], image[5], image[6], image[7], image[8] });
        // DeleteObject fails with 0 because Destroy already deleted the bitmap.
        Assert.Equal(0, Module.DeleteObject(bitmap));
        Assert.True(Module.CreateDIBSection(null, (tagBITMAPINFO*)info, 0u, &bits, null, 0u) != null);
    }

    [Fact]
    public void ObjectsCountReferencesAndUnlockTheModuleWhenFreed() {
        int before = Module.GetLockCount(TheModule);
        Guid iid = IExtractImage;
        void* obj;
        // Creating the plain object takes one module lock, which its final release gives back.
        Assert.Equal(0, Module.CreateInstance(null, (_GUID*)&iid, &obj));
        Assert.Equal(before + 1, Module.GetLockCount(TheModule));
        Assert.Equal(2u, Module.ObjectAddRef((ATL.CComObject*)obj));
        Assert.Equal(1u, Module.ObjectRelease((ATL.CComObject*)obj));
        uint flags = 0u;
        // GetLocation's result depends on the incoming flags: 0 gives success, 1 gives 0x8000000A.
        Assert.Equal(0, Module.GetLocation((CIconExtractor*)obj, null, 0u, null, null, 32u, &flags));
        flags = 1u;
        Assert.Equal(unchecked((int)0x8000000A), Module.GetLocation((CIconExtractor*)obj, null, 0u, null, null, 32u, &flags));
        Assert.Equal(0u, Module.ObjectRelease((ATL.CComObject*)obj));
        Assert.Equal(before, Module.GetLockCount(TheModule));

        // Aggregated: only IUnknown, with the outer object kept by the contained one.
        int outer;
        iid = IUnknown;
        Assert.Equal(0, Module.CreateInstance(&outer, (_GUID*)&iid, &obj));
        // The aggregated object keeps the outer pointer at byte 276, found there as the address of
        // the local outer.
        Assert.Equal((IntPtr)(&outer), *(IntPtr*)((byte*)obj + 276));
        // Its count runs through the RefObject calls, going from 1 to 2, back to 1, and to 0,
        // which frees it.
        Assert.Equal(2u, Module.RefObjectAddRef((ATL.CComAggObject*)obj));
        Assert.Equal(1u, Module.RefObjectRelease((ATL.CComAggObject*)obj));
        Assert.Equal(0u, Module.RefObjectRelease((ATL.CComAggObject*)obj));
        Assert.Equal(before, Module.GetLockCount(TheModule));
    }

    [Fact]
    public void UnansweredInterfacesGiveENoInterface() {
        int before = Module.GetLockCount(TheModule);
        Guid iid = Guid.NewGuid();
        void* obj;
        // A random GUID names no interface, so creation fails with 0x80004002 and nulls the out
        // pointer.
        Assert.Equal(unchecked((int)0x80004002), Module.CreateInstance(null, (_GUID*)&iid, &obj));
        Assert.True(obj == null);
        iid = IPersistFile;
        int outer;
        Assert.Equal(unchecked((int)0x80004002), Module.CreateInstance(&outer, (_GUID*)&iid, &obj));
        // Failed creations take no module lock.
        Assert.Equal(before, Module.GetLockCount(TheModule));
    }

    [Fact]
    public void TermDeletesTheModulesSectionOnce() {
        ATL.CAtlModule* module = Module.ModuleConstruct((ATL.CAtlModule*)Marshal.AllocHGlobal(40));
        // ModuleConstruct leaves 40 in the int at offset 4, and Term sets it to 0, so the second
        // Term call finds 0 and must not delete the section again.
        Assert.Equal(40, *(int*)((byte*)module + 4));
        Module.ComModuleTerm((ATL.CComModule*)module);
        Assert.Equal(0, *(int*)((byte*)module + 4));
        Module.ComModuleTerm((ATL.CComModule*)module);
    }

    [Fact]
    public void ConversionsHResultsGuidsFileNamesAndBstrs() {
        ushort* wide = stackalloc ushort[8];
        sbyte* narrow = stackalloc sbyte[8];
        fixed (char* text = "caf\u00e9") {
            // Code page 0 is the ANSI code page; the four characters and their terminator fit in
            // 8, and the test expects é to survive the round trip.
            Assert.True(Module.AtlW2AHelper(narrow, (ushort*)text, 8, 0u) == narrow);
        }
        Assert.True(Module.AtlA2WHelper(wide, narrow, 8, 0u) == wide);
        Assert.Equal("caf\u00e9", new string((char*)wide));
        // A null destination gives back null.
        Assert.True(Module.AtlA2WHelper(null, narrow, 8, 0u) == null);
        // Too small a buffer: an empty string, and the last error as an HRESULT.
        Module.AtlA2WHelper(wide, narrow, 3, 0u);
        Assert.Equal(0, wide[0]);
        Assert.Equal(unchecked((int)0x8007007A), Module.HResultFromLastError());
        // A plain Win32 code gains the 0x80070000 form, so 5 becomes 0x80070005, while 0 stays
        // success and a value that is already an HRESULT passes unchanged.
        Assert.Equal(unchecked((int)0x80070005), Module.HResultFromWin32(5u));
        Assert.Equal(0, Module.HResultFromWin32(0u));
        Assert.Equal(unchecked((int)0x80004005), Module.HResultFromWin32(0x80004005u));

        Guid a = IExtractImage, b = IExtractImage;
        Assert.Equal(1, Module.InlineIsEqualGUID((_GUID*)&a, (_GUID*)&b));
        ((byte*)&b)[15] ^= 1;
        // A one-bit change in the last byte is enough to make the GUIDs unequal.
        Assert.Equal(0, Module.InlineIsEqualGUID((_GUID*)&a, (_GUID*)&b));

        fixed (char* path = "C:\\icons/a:b.ico", name = "b.ico") {
            // The name starts after the last backslash, slash or colon: in C:\icons/a:b.ico that
            // is after the colon at index 10, so 11; a bare name starts at 0.
            Assert.Equal(11u, Module.FindFileNameOffset((ushort*)path));
            Assert.Equal(0u, Module.FindFileNameOffset((ushort*)name));
            ushort* bstr = Module.SysAllocString((ushort*)name);
            // A BSTR stores its byte length just before its characters, so five characters give
            // 10.
            Assert.Equal(10, ((int*)bstr)[-1]);
            // BstrFree takes the address of the pointer variable, which stands in the place of a
            // CComBSTR holding only that pointer.
            Module.BstrFree((ATL.CComBSTR*)&bstr);
        }
    }
}
