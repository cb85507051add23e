/*
 * Names each native type of an x86 build and gives it only a byte size, so its pointers can be
 * declared, cast, passed and stackalloc'd. The fields have no names here: their layout lives in
 * the offsets Module and Example use. A size has to cover every offset used on it. Where one type
 * holds others, the parts' offsets plus their sizes add up to the whole, as the comments below
 * trace.
 */
using System.Runtime.InteropServices;

// The native types that Module works on, as empty structs of their x86 sizes: Module reads and
// writes them at raw offsets.

[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _GUID { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _FILETIME { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct IUnknown { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct ITypeLib { }
[StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _RTL_CRITICAL_SECTION { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _SYSTEMTIME { }
[StructLayout(LayoutKind.Sequential, Size = 36)] internal struct tm { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct tagSIZE { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct _SECURITY_ATTRIBUTES { }
[StructLayout(LayoutKind.Sequential, Size = 148)] internal struct _OSVERSIONINFOA { }
[StructLayout(LayoutKind.Sequential, Size = 36)] internal struct _stat { }
[StructLayout(LayoutKind.Sequential, Size = 44)] internal struct tagBITMAPINFO { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _s__ThrowInfo { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct exception { }
[StructLayout(LayoutKind.Sequential, Size = 12)] internal struct bad_cast { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _Ctypevec { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _Cvtvec { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HKEY__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HDC__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HINSTANCE__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HWND__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HRSRC__ { }
[StructLayout(LayoutKind.Sequential, Size = 4)] internal struct HBITMAP__ { }
[StructLayout(LayoutKind.Sequential, Size = 32)] internal struct _iobuf { }
/// <summary>
/// Same 272 bytes as CComObject: ObjectCreateInstance allocates that much and keeps the ref count
/// in the last four bytes, at 268. In CComAggObject these bytes start at 8, which gives 280.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 272)] internal struct CIconExtractor { }

namespace std {
    /// <summary>
    /// The data pointer sits at 4, or the characters are stored inline there while the capacity is
    /// below 16. The size sits at 20 and the capacity at 24. StringGrow sets the capacity to the
    /// new size OR 15: a size of 20 gives 31 and a 32-byte block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 28)] internal struct basic_string { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct _String_iterator { }
    [StructLayout(LayoutKind.Sequential, Size = 1)] internal struct _String_base { }
    [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct logic_error { }
    [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct runtime_error { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct codecvt_base { }
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct locale {
        [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct facet { }
        [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _Locimp { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct ctype { }
    [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct codecvt { }
    [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct ios_base { }
    /// <summary>
    /// The stream buffer pointer sits at 40 and the tie at 44. IosDestroy clears both and frees
    /// neither.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 52)] internal struct basic_ios { }
    [StructLayout(LayoutKind.Sequential, Size = 60)] internal struct basic_streambuf { }
    [StructLayout(LayoutKind.Sequential, Size = 96)] internal struct basic_filebuf { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct basic_istream { }
    /// <summary>
    /// The istream part is 8 bytes at 0, the filebuf 96 at 8, and basic_ios 52 at 104. 8 + 96 + 52
    /// = 156, the block Example stackallocs. From basic_ios, FileStreamDestroy steps back 96 to
    /// reach the filebuf: 104 − 96 = 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 156)] internal struct basic_ifstream { }
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct fpos { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct _Tree { }
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct _Tree_nod {
        [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct _Node { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct _Mutex { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct _Lockit { }
    [StructLayout(LayoutKind.Sequential, Size = 64)] internal struct _Locinfo { }
}

namespace ATL {
    [StructLayout(LayoutKind.Sequential, Size = 36)]
    internal struct CImage {
        [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CDCCache { }
    }
    /// <summary>
    /// cbSize sits at 4 and the 24-byte critical section at 16, so 16 + 24 = 40. When cbSize is 0,
    /// AtlModuleTerm has no section to delete.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct CAtlModule { }
    [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct CComModule { }
    [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct CAtlModuleT { }
    [StructLayout(LayoutKind.Sequential, Size = 36)] internal struct CComClassFactory { }
    [StructLayout(LayoutKind.Sequential, Size = 28)] internal struct CComObjectRootEx { }
    [StructLayout(LayoutKind.Sequential, Size = 272)] internal struct CComObject { }
    /// <summary>
    /// The ref count sits at 4, and the contained 272-byte object follows from 8. So the outer
    /// IUnknown is at 8 + 268 = 276.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 280)] internal struct CComAggObject { }
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CComCriticalSection { }
    [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CComAutoCriticalSection { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CRegKey { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] internal struct CComBSTR { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CComCritSecLock { }
    /// <summary>
    /// The key pointer sits at 0 and the value pointer at 4. A zero key ends the walk in
    /// UpdateRegistryFromResource.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _ATL_REGMAP_ENTRY { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct _ATL_CATMAP_ENTRY { }
    /// <summary>
    /// The replacement map sits at 4: 4 + 12 = 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CRegObject { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct CExpansionVector { }
    /// <summary>
    /// The key array sits at 0, the value array at 4 and the count at 8. RegistryExpand and
    /// ExpansionVectorClear both walk up to that count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct CSimpleMap { }
    [StructLayout(LayoutKind.Sequential, Size = 1028)] internal struct CTempBuffer { }
    [StructLayout(LayoutKind.Sequential, Size = 260)] internal struct CTempCharBuffer { }
    [StructLayout(LayoutKind.Sequential, Size = 260)] internal struct CTempByteBuffer { }
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CRegParser {
        /// <summary>
        /// The length sits at 0, the capacity at 4 and the CoTaskMem block at 8. ParseBufferAdd
        /// grows the block to twice what is needed: length 10 plus 5 characters needs 16 bytes, so
        /// the capacity becomes 32.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 12)] internal struct CParseBuffer { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CTime { }
}
