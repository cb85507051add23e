/*
 * Declares P/Invoke bindings to Win32, the C runtime, OLE and C++ standard-library exports, and
 * implements small ATL and C++ library routines in C# by reading and writing native objects at
 * fixed byte offsets. The string helpers share one basic_string layout. At offset 4 sits either a
 * 16-byte inline buffer or a heap pointer; the length is at 20 and the capacity at 24, and a
 * capacity of 16 or more means heap storage. Reference counts, critical sections, registry
 * handles, temporary buffers, file buffers and a device-context cache are handled the same way, so
 * every offset must match the native object it is applied to. Several stream, codecvt and
 * registrar routines are fixed-result stubs that only report their default answer.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using static System.Runtime.InteropServices.CallingConvention;
using static System.Runtime.InteropServices.CharSet;
using static System.Runtime.InteropServices.UnmanagedType;

[SuppressUnmanagedCodeSecurity]
internal partial class Module {
    /// <summary>
    /// The C runtime exports are declared with Cdecl, because callers of those functions pop their
    /// own arguments. The system DLL imports keep the platform default convention.
    /// </summary>
    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int memcmp(void* p0, void* p1, uint p2);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int InterlockedIncrement(int* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int InterlockedDecrement(int* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int InterlockedExchange(int* p0, int p1);

    [DllImport("KERNEL32.DLL")]
    public static extern uint GetACP();

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int GetLocaleInfoA(uint p0, uint p1, sbyte* p2, int p3);

    [DllImport("KERNEL32.DLL")]
    public static extern uint GetThreadLocale();

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int GetVersionExA(_OSVERSIONINFOA* p0);

    /// <summary>
    /// Converts ANSI or code-page text to UTF-16 for AtlA2WHelper, which passes -1 as the source
    /// length so that the terminator is converted too.
    /// </summary>
    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int MultiByteToWideChar(uint p0, uint p1, sbyte* p2, int p3, ushort* p4, int p5);

    /// <summary>
    /// Converts UTF-16 to multibyte text for AtlW2AHelper, which passes null for the default
    /// character and its used flag, so unmappable characters take the system default.
    /// </summary>
    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int WideCharToMultiByte(uint p0, uint p1, ushort* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int lstrlenW(ushort* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int lstrcmpiA(sbyte* p0, sbyte* p1);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int lstrlenA(sbyte* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void EnterCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void LeaveCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void InitializeCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void DeleteCriticalSection(_RTL_CRITICAL_SECTION* p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void* malloc(uint p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void free(void* p0);

    [DllImport("KERNEL32.DLL")]
    public static extern uint GetLastError();

    [DllImport("OLEAUT32.DLL")]
    public static unsafe extern void SysFreeString(ushort* p0);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegDeleteKeyA(HKEY__* p0, sbyte* p1);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegDeleteValueA(HKEY__* p0, sbyte* p1);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegCloseKey(HKEY__* p0);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegCreateKeyExA(HKEY__* p0, sbyte* p1, uint p2, sbyte* p3, uint p4, uint p5, _SECURITY_ATTRIBUTES* p6, HKEY__** p7, uint* p8);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegOpenKeyExA(HKEY__* p0, sbyte* p1, uint p2, uint p3, HKEY__** p4);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegSetValueExA(HKEY__* p0, sbyte* p1, uint p2, uint p3, byte* p4, uint p5);

    [DllImport("USER32.DLL")]
    public static unsafe extern sbyte* CharNextA(sbyte* p0);

    [DllImport("OLE32.DLL")]
    public static unsafe extern void* CoTaskMemAlloc(uint p0);

    [DllImport("OLE32.DLL")]
    public static unsafe extern void CoTaskMemFree(void* p0);

    [DllImport("OLE32.DLL")]
    public static unsafe extern void* CoTaskMemRealloc(void* p0, uint p1);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegQueryInfoKeyA(HKEY__* p0, sbyte* p1, uint* p2, uint* p3, uint* p4, uint* p5, uint* p6, uint* p7, uint* p8, uint* p9, uint* p10, _FILETIME* p11);

    [DllImport("OLEAUT32.DLL")]
    public static unsafe extern ushort* SysAllocString(ushort* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern sbyte* lstrcpyA(sbyte* p0, sbyte* p1);

    [DllImport("oleaut32.dll")]
    public static unsafe extern int LoadTypeLib(ushort* p0, ITypeLib** p1);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern sbyte* lstrcatA(sbyte* p0, sbyte* p1);

    [DllImport("SHLWAPI.DLL")]
    public static unsafe extern sbyte* PathFindExtensionA(sbyte* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern uint GetModuleFileNameA(HINSTANCE__* p0, sbyte* p1, uint p2);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void delete(void* p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void* memmove(void* p0, void* p1, uint p2);

    [DllImport("msvcp60.dll", EntryPoint = "?_Lockit@std@@QAE@XZ")]
    public static unsafe extern void LockitRelease(std._Lockit* p0);

    /// <summary>
    /// ThisCall imports bind C++ member functions: the first pointer argument is passed as the
    /// object the member runs on.
    /// </summary>
    [DllImport("msvcp60.dll", CallingConvention = ThisCall, EntryPoint = "??0_Lockit@std@@QAE@H@Z")]
    [SpecialName]
    public static unsafe extern std._Lockit* LockitConstruct(std._Lockit* p0, int p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void* @new(uint p0);

    [DllImport("ADVAPI32.DLL")]
    public static unsafe extern int RegEnumKeyExA(HKEY__* p0, uint p1, sbyte* p2, uint* p3, uint* p4, sbyte* p5, uint* p6, _FILETIME* p7);

    [DllImport("msvcp60.dll", EntryPoint = "?_Tidy@_Lockit@std@@QAEXXZ")]
    public static unsafe extern void LockitTidy(void* p0);

    [DllImport("GDI32.DLL")]
    public static unsafe extern int DeleteObject(void* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int DisableThreadLibraryCalls(HINSTANCE__* p0);

    [DllImport("OLE32.DLL")]
    public static unsafe extern int CoCreateInstance(_GUID* p0, IUnknown* p1, uint p2, _GUID* p3, void** p4);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern sbyte* lstrcpynA(sbyte* p0, sbyte* p1, int p2);

    [DllImport("oleaut32.dll")]
    public static unsafe extern int UnRegisterTypeLib(_GUID* p0, ushort p1, ushort p2, uint p3, int p4);

    [DllImport("oleaut32.dll")]
    public static unsafe extern int RegisterTypeLib(ITypeLib* p0, ushort* p1, ushort* p2);

    [DllImport("OLE32.DLL")]
    public static unsafe extern int StringFromGUID2(_GUID* p0, ushort* p1, int p2);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void* realloc(void* p0, uint p1);

    [DllImport("MSVCRT.DLL", CallingConvention = Cdecl)]
    public static unsafe extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("MSVCRT.DLL", CallingConvention = Cdecl)]
    public static unsafe extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("MSVCRT.DLL", CallingConvention = Cdecl)]
    public static extern int __CxxQueryExceptionSize();

    [DllImport("MSVCRT.DLL", CallingConvention = Cdecl)]
    public static unsafe extern int __CxxDetectRethrow(void* p0);

    [DllImport("MSVCRT.DLL", CallingConvention = Cdecl)]
    public static unsafe extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void* AllocateArray(uint p0);

    [DllImport("KERNEL32.DLL")]
    public static extern int IsDBCSLeadByte(byte p0);

    [DllImport("oleaut32.dll")]
    public static unsafe extern int VarUI4FromStr(ushort* p0, uint p1, uint p2, uint* p3);

    /// <summary>
    /// Bound by its mangled C++ name, since the export has no plain C name.
    /// </summary>
    [DllImport("msvcp60.dll", EntryPoint = "?swap@?$basic_string@DU?$char_traits@D@std@@V?$allocator@D@2@@std@@QAEXAAV12@@Z")]
    public static unsafe extern void StringSwap(std._String_base* p0);

    [DllImport("USER32.DLL")]
    public static unsafe extern int MessageBoxA(HWND__* p0, sbyte* p1, sbyte* p2, uint p3);

    [DllImport("msvcp60.dll", CallingConvention = ThisCall, EntryPoint = "??1exception@std@@UAE@XZ")]
    public static unsafe extern void ExceptionDestroy(exception* p0);

    [DllImport("msvcp60.dll", CallingConvention = ThisCall, EntryPoint = "?_Xran@_String_base@std@@QBEXXZ")]
    public static unsafe extern void StringOutOfRange(std._String_base* p0);

    [DllImport("kernel32.dll")]
    public static unsafe extern int FreeLibrary(HINSTANCE__* p0);

    [DllImport("kernel32.dll")]
    public static unsafe extern uint SizeofResource(HINSTANCE__* p0, HRSRC__* p1);

    [DllImport("kernel32.dll")]
    public static unsafe extern void* LoadResource(HINSTANCE__* p0, HRSRC__* p1);

    [DllImport("kernel32.dll")]
    public static unsafe extern HRSRC__* FindResourceA(HINSTANCE__* p0, sbyte* p1, sbyte* p2);

    [DllImport("kernel32.dll")]
    public static unsafe extern HINSTANCE__* LoadLibraryExA(sbyte* p0, void* p1, uint p2);

    [DllImport("msvcp60.dll", CallingConvention = ThisCall)]
    [SpecialName]
    public static unsafe extern exception* ExceptionConstruct(exception* p0, exception* p1);

    [DllImport("GDI32.DLL")]
    public static unsafe extern HDC__* CreateCompatibleDC(HDC__* p0);

    [DllImport("GDI32.DLL")]
    public static unsafe extern int DeleteDC(HDC__* p0);

    [DllImport("GDI32.DLL")]
    public static unsafe extern void* SelectObject(HDC__* p0, void* p1);

    [DllImport("GDI32.DLL")]
    public static unsafe extern uint SetPixel(HDC__* p0, int p1, int p2, uint p3);

    [DllImport("GDI32.DLL")]
    public static unsafe extern int StretchBlt(HDC__* p0, int p1, int p2, int p3, int p4, HDC__* p5, int p6, int p7, int p8, int p9, uint p10);

    [DllImport("GDI32.DLL")]
    public static unsafe extern int GetObjectA(void* p0, int p1, void* p2);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern uint strlen(sbyte* p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern void* memchr(void* p0, int p1, uint p2);

    [DllImport("MSVCP60.DLL", CallingConvention = Cdecl)]
    public static extern _Ctypevec _Getctype();

    [DllImport("MSVCP60.DLL", CallingConvention = Cdecl)]
    public static extern _Cvtvec _Getcvt();

    [DllImport("msvcp60.dll", EntryPoint = "?clear@ios_base@std@@QAEXH_N@Z")]
    public static unsafe extern void IosBaseReset(std.ios_base* p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern tm* _localtime64(long* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern int SystemTimeToFileTime(_SYSTEMTIME* p0, _FILETIME* p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int _stat(sbyte* p0, _stat* p1);

    [DllImport("msvcp60.dll", CallingConvention = ThisCall, EntryPoint = "?clear@ios_base@std@@QAEXH_N@Z")]
    public static unsafe extern void IosClear(std.ios_base* p0, int p1, [MarshalAs(U1)] bool p2);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void MutexLock(std._Mutex* p0);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void MutexUnlock(std._Mutex* p0);

    [DllImport("GDI32.DLL")]
    public static unsafe extern HBITMAP__* CreateDIBSection(HDC__* p0, tagBITMAPINFO* p1, uint p2, void** p3, void* p4, uint p5);

    [DllImport("USER32.DLL")]
    public static unsafe extern void* LoadImageA(HINSTANCE__* p0, sbyte* p1, uint p2, int p3, int p4, uint p5);

    [DllImport("msvcp60.dll", CallingConvention = Cdecl)]
    public static unsafe extern void LocinfoDestroy(std._Locinfo* p0);

    [DllImport("msvcp60.dll", EntryPoint = "??0_Locinfo@std@@QAE@PBD@Z")]
    [SpecialName]
    public static unsafe extern std._Locinfo* LocinfoConstruct(std._Locinfo* p0, sbyte* p1);

    [DllImport("msvcp60.dll", EntryPoint = "?_Tolower@std@@YADDPBU_Ctypevec@@@Z")]
    public static unsafe extern int _Tolower(int p0, _Ctypevec* p1);

    [DllImport("msvcp60.dll", EntryPoint = "?_Toupper@std@@YADDPBU_Ctypevec@@@Z")]
    public static unsafe extern int _Toupper(int p0, _Ctypevec* p1);

    [DllImport("KERNEL32.DLL")]
    public static unsafe extern void MutexDestroy(std._Mutex* p0);

    [DllImport("msvcp60.dll", EntryPoint = "?Init@Init@ios_base@std@@QAEXPAV23@@Z")]
    public static unsafe extern void IosBaseInitialize(std.ios_base* p0);

    [DllImport("msvcp60.dll", EntryPoint = "?_Incref@facet@locale@std@@UAEXXZ")]
    public static unsafe extern void FacetIncref(std.locale.facet* p0);

    [DllImport("msvcp60.dll", CallingConvention = ThisCall, EntryPoint = "??0bad_cast@std@@QAE@PBD@Z")]
    [SpecialName]
    public static unsafe extern bad_cast* BadCastConstruct(bad_cast* p0, sbyte* p1);

    [DllImport("msvcp60.dll", CallingConvention = Cdecl)]
    public static unsafe extern std.locale.facet* LocaleGetFacet(std.locale* p0, uint p1);

    [DllImport("msvcp60.dll", EntryPoint = "??1locale@std@@QAE@XZ")]
    [SpecialName]
    public static unsafe extern std.locale* LocaleConstruct(std.locale* p0);

    [DllImport("msvcp60.dll", EntryPoint = "??1_Mutex@std@@UAE@XZ")]
    [SpecialName]
    public static unsafe extern std._Mutex* MutexConstruct(std._Mutex* p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int setvbuf(_iobuf* p0, sbyte* p1, int p2, uint p3);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int fflush(_iobuf* p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int ungetc(int p0, _iobuf* p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int fgetc(_iobuf* p0);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern uint fwrite(void* p0, uint p1, uint p2, _iobuf* p3);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int fputc(int p0, _iobuf* p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int fgetpos(_iobuf* p0, long* p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int fseek(_iobuf* p0, int p1, int p2);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int fsetpos(_iobuf* p0, long* p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int fclose(_iobuf* p0);

    [DllImport("msvcp60.dll")]
    [SpecialName]
    public static unsafe extern exception* ExceptionConstruct(exception* p0);

    [DllImport("msvcp60.dll", EntryPoint = "?_Launch@_Locimp@locale@std@@KAXPAV123@@Z")]
    public static unsafe extern void LocimpAddFacet(std.locale._Locimp* p0, std.locale.facet* p1, uint p2);

    [DllImport("msvcp60.dll", EntryPoint = "??4_Locimp@locale@std@@QAEAAV012@ABV012@@Z")]
    [SpecialName]
    public static unsafe extern std.locale._Locimp* LocimpConstruct(std.locale._Locimp* p0, std.locale._Locimp* p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern _iobuf* FileOpen(sbyte* p0, int p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int strcmp(sbyte* p0, sbyte* p1);

    [DllImport("msvcrt.dll", CallingConvention = Cdecl)]
    public static unsafe extern int CallNativeHelper(void* p0, uint p1, void* p2);

    /// <summary>
    /// Releases the bitmap an image object owns and resets the object to its empty state. Only an
    /// image with a non-null bitmap handle at offset 4 is touched, so a second call does nothing.
    /// </summary>
    public static unsafe void CImageDestroy(ATL.CImage* image) {
        // The handle is copied into a local first, because the field is zeroed below before
        // DeleteObject is called.
        void* bitmap = *(void**)((byte*)image + 4);
        if (bitmap != null) {
            *(int*)((byte*)image + 4) = 0;
            *(int*)((byte*)image + 8) = 0;
            *(int*)((byte*)image + 12) = 0;
            *(int*)((byte*)image + 16) = 0;
            *(int*)((byte*)image + 24) = 0;
            *(int*)((byte*)image + 20) = 0;
            *(int*)((byte*)image + 32) = -1;
            *(sbyte*)((byte*)image + 29) = 0;
            *(sbyte*)((byte*)image + 28) = 0;
            // The GDI object is deleted only after every field is cleared. The saved local is the
            // only remaining reference to the handle.
            DeleteObject(bitmap);
        }
    }

    /// <summary>
    /// Returns the message text of a runtime error, whose string member begins 12 bytes into the
    /// object. The pointer refers into that string's storage and stays valid only while the error
    /// object lives.
    /// </summary>
    public static unsafe sbyte* RuntimeErrorWhat(std.runtime_error* error) {
        return StringCStr((std.basic_string*)((byte*)error + 12));
    }

    /// <summary>
    /// Terminates the module by treating the ATL module object as its CAtlModuleT base and
    /// delegating the whole shutdown.
    /// </summary>
    public static unsafe void ComModuleTerm(ATL.CComModule* module) {
        AtlModuleTerm((ATL.CAtlModuleT*)module);
    }

    /// <summary>
    /// Copy-style constructor. It first puts the string into its empty inline state (capacity 15,
    /// length 0, terminator at the inline buffer) so that StringAssign sees a valid object before
    /// copying.
    /// </summary>
    [SpecialName]
    public static unsafe std.basic_string* StringConstruct(std.basic_string* str, std.basic_string* _Right) {
        *(int*)((byte*)str + 24) = 15;
        *(int*)((byte*)str + 20) = 0;
        *(sbyte*)((byte*)str + 4) = 0;
        // An offset of 0 and a count of uint.MaxValue copy the whole of _Right. StringAssign
        // clamps the count to the characters that are actually available.
        StringAssign(str, _Right, 0u, uint.MaxValue);
        return str;
    }

    /// <summary>
    /// Default constructor: the string ends up empty with inline storage, and no heap memory is
    /// allocated.
    /// </summary>
    [SpecialName]
    public static unsafe std.basic_string* StringConstruct(std.basic_string* str) {
        *(int*)((byte*)str + 24) = 15;
        *(int*)((byte*)str + 20) = 0;
        *(sbyte*)((byte*)str + 4) = 0;
        return str;
    }

    [SpecialName]
    public static unsafe std.basic_string* StringConstruct(std.basic_string* str, sbyte* _Ptr) {
        *(int*)((byte*)str + 24) = 15;
        *(int*)((byte*)str + 20) = 0;
        *(sbyte*)((byte*)str + 4) = 0;
        // The length comes from strlen, so _Ptr must be NUL-terminated and non-null. Embedded NULs
        // end the copied text.
        uint length = strlen(_Ptr);
        StringAssign(str, _Ptr, length);
        return str;
    }

    [SpecialName]
    public static unsafe std.basic_string* StringConstruct(std.basic_string* str, uint _Count, sbyte _Ch) {
        *(int*)((byte*)str + 24) = 15;
        *(int*)((byte*)str + 20) = 0;
        *(sbyte*)((byte*)str + 4) = 0;
        // Fills the fresh empty string with _Count copies of _Ch. A count of 0 leaves it empty.
        StringAssign(str, _Count, _Ch);
        return str;
    }

    /// <summary>
    /// Frees heap storage if the string has any, then returns it to the empty inline state, so the
    /// object can be reused or destroyed again.
    /// </summary>
    public static unsafe void StringDestroy(std.basic_string* str) {
        // A capacity of 16 or more means offset 4 holds a heap pointer and not inline characters.
        // Only in that case is there memory to free.
        if (16u <= (uint)*(int*)((byte*)str + 24)) {
            delete(*(void**)((byte*)str + 4));
        }
        *(int*)((byte*)str + 24) = 15;
        *(int*)((byte*)str + 20) = 0;
        *(sbyte*)((byte*)str + 4) = 0;
    }

    /// <summary>
    /// Always returns a null pointer, never an empty string, so callers must handle null.
    /// </summary>
    public static unsafe sbyte* GetNullString() {
        return null;
    }

    /// <summary>
    /// Creates an object for the requested interface. A null pv takes the ObjectCreateInstance path
    /// with no outer object; a non-null pv is passed to RefObjectCreateInstance. The HRESULT of
    /// whichever call runs is returned unchanged.
    /// </summary>
    public static unsafe int CreateInstance(void* pv, _GUID* riid, void** ppv) {
        int hr;
        if (pv == null) {
            hr = ObjectCreateInstance(null, riid, ppv);
        } else {
            hr = RefObjectCreateInstance(pv, riid, ppv);
        }
        return hr;
    }

    /// <summary>
    /// Returns a pointer to the string's characters using the same inline-or-heap test as
    /// StringDestroy. For a 5-character string with capacity 15, this is the object address plus 4.
    /// </summary>
    public static unsafe sbyte* StringCStr(std.basic_string* str) {
        sbyte* data;
        if (16u <= (uint)*(int*)((byte*)str + 24)) {
            data = *(sbyte**)((byte*)str + 4);
        } else {
            data = (sbyte*)((byte*)str + 4);
        }
        return data;
    }

    /// <summary>
    /// Like StringDestroy, except that heap memory is freed only when _Built is true. With _Built
    /// false, the fields are reset even if they pointed to heap storage, leaving that memory to
    /// whoever else holds the pointer.
    /// </summary>
    public static unsafe void StringTidy(std.basic_string* str, [MarshalAs(U1)] bool _Built) {
        if (_Built && 16u <= (uint)*(int*)((byte*)str + 24)) {
            delete(*(void**)((byte*)str + 4));
        }
        *(int*)((byte*)str + 24) = 15;
        *(int*)((byte*)str + 20) = 0;
        *(sbyte*)((byte*)str + 4) = 0;
    }

    /// <summary>
    /// Deletes the critical section held by a class factory, which sits 8 bytes into the factory
    /// object (4 to the inner part, plus 4 more).
    /// </summary>
    public static unsafe void ClassFactoryDestroy(ATL.CComClassFactory* factory) {
        byte* inner;
        if (factory != null) {
            inner = (byte*)factory + 4;
        } else {
            inner = null;
        }
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)(inner + 4));
    }

    /// <summary>
    /// Deletes the critical section that sits 4 bytes into the object root. It must not be entered
    /// after this call.
    /// </summary>
    public static unsafe void ObjectLockDestroy(ATL.CComObjectRootEx* owner) {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)owner + 4));
    }

    /// <summary>
    /// Same result as StringCStr: it returns the inline buffer address or the heap pointer,
    /// depending on the capacity at offset 24.
    /// </summary>
    public static unsafe sbyte* StringData(std.basic_string* str) {
        sbyte* data;
        if (16u <= (uint)*(int*)((byte*)str + 24)) {
            data = *(sbyte**)((byte*)str + 4);
        } else {
            data = (sbyte*)((byte*)str + 4);
        }
        return data;
    }

    /// <summary>
    /// Increments the reference count stored 268 bytes into the object and returns the new value.
    /// </summary>
    public static unsafe uint ObjectAddRef(ATL.CComObject* obj) {
        *(int*)((byte*)obj + 268) = *(int*)((byte*)obj + 268) + 1;
        return (uint)*(int*)((byte*)obj + 268);
    }

    /// <summary>
    /// Decrements the count at offset 268. When it reaches zero, the object is destroyed and its
    /// memory freed, so the caller must not touch obj after a zero return.
    /// </summary>
    public static unsafe uint ObjectRelease(ATL.CComObject* obj) {
        *(int*)((byte*)obj + 268) = *(int*)((byte*)obj + 268) - 1;
        uint count = (uint)*(int*)((byte*)obj + 268);
        // The returned count is read before deletion, so the value stays usable after obj is
        // freed.
        if (count == 0u && obj != null) {
            ObjectDestroy(obj);
            delete(obj);
        }
        return count;
    }

    /// <summary>
    /// Adds a reference using the count at offset 4 of this object type, not offset 268, and
    /// returns the new count.
    /// </summary>
    public static unsafe uint RefObjectAddRef(ATL.CComAggObject* obj) {
        *(int*)((byte*)obj + 4) = *(int*)((byte*)obj + 4) + 1;
        return (uint)*(int*)((byte*)obj + 4);
    }

    /// <summary>
    /// Mirror of RefObjectAddRef. On reaching zero it runs RefObjectDestroy and then frees the
    /// memory. With a starting count of 1, it returns 0 and the object is gone.
    /// </summary>
    public static unsafe uint RefObjectRelease(ATL.CComAggObject* obj) {
        *(int*)((byte*)obj + 4) = *(int*)((byte*)obj + 4) - 1;
        uint count = (uint)*(int*)((byte*)obj + 4);
        if (count == 0u && obj != null) {
            RefObjectDestroy(obj);
            delete(obj);
        }
        return count;
    }

    /// <summary>
    /// Enters the critical section and turns a native exception raised inside EnterCriticalSection
    /// into an HRESULT instead of letting it propagate. It returns 0 when the lock is taken.
    /// </summary>
    public static unsafe int CriticalSectionLock(ATL.CComCriticalSection* section) {
        int result = 0;
        try {
            EnterCriticalSection((_RTL_CRITICAL_SECTION*)section);
        } catch {
            // One specific structured-exception code maps to -2147024882, the E_OUTOFMEMORY value
            // the temp-buffer allocators raise. Any other code maps to the generic failure
            // -2147467259.
            if (-1073741801 != Marshal.GetExceptionCode()) {
                result = -2147467259;
            } else {
                result = -2147024882;
            }
        }
        return result;
    }

    /// <summary>
    /// Deletes the critical section embedded at the start of the auto critical-section object.
    /// </summary>
    public static unsafe void AutoCriticalSectionTerm(ATL.CComAutoCriticalSection* section) {
        DeleteCriticalSection((_RTL_CRITICAL_SECTION*)section);
    }

    /// <summary>
    /// Initializes the critical section, using the same exception-to-HRESULT mapping as
    /// CriticalSectionLock. It returns 0 on success.
    /// </summary>
    public static unsafe int CriticalSectionInit(ATL.CComCriticalSection* section) {
        int result = 0;
        try {
            InitializeCriticalSection((_RTL_CRITICAL_SECTION*)section);
        } catch {
            if (-1073741801 != Marshal.GetExceptionCode()) {
                result = -2147467259;
            } else {
                result = -2147024882;
            }
        }
        return result;
    }

    /// <summary>
    /// Compares two 16-byte GUIDs as four 32-bit words and stops at the first difference. It
    /// returns 1 only when all 16 bytes match.
    /// </summary>
    public static unsafe int InlineIsEqualGUID(_GUID* rguid1, _GUID* rguid2) {
        int equal;
        if (*(int*)rguid1 == *(int*)rguid2
            && *(int*)((byte*)rguid1 + 4) == *(int*)((byte*)rguid2 + 4)
            && *(int*)((byte*)rguid1 + 8) == *(int*)((byte*)rguid2 + 8)
            && *(int*)((byte*)rguid1 + 12) == *(int*)((byte*)rguid2 + 12)) {
            equal = 1;
        } else {
            equal = 0;
        }
        return equal;
    }

    /// <summary>
    /// Closes the registry handle stored in the first field of the key object, if there is one, and
    /// zeroes the field so a repeat call does nothing.
    /// </summary>
    public static unsafe void RegKeyDestroy(ATL.CRegKey* regKey) {
        HKEY__* key = *(HKEY__**)regKey;
        if (key != null) {
            RegCloseKey(key);
            *(int*)regKey = 0;
        }
    }

    /// <summary>
    /// Same as RegKeyDestroy, but it returns the RegCloseKey status. It returns 0 when no key is
    /// open.
    /// </summary>
    public static unsafe int RegKeyClose(ATL.CRegKey* regKey) {
        int result = 0;
        HKEY__* key = *(HKEY__**)regKey;
        if (key != null) {
            // The field is zeroed even when RegCloseKey reports failure, so the object never keeps
            // a handle that a close was attempted on.
            result = RegCloseKey(key);
            *(int*)regKey = 0;
        }
        return result;
    }

    /// <summary>
    /// Frees the BSTR pointer held in the first field of the wrapper.
    /// </summary>
    public static unsafe void BstrFree(ATL.CComBSTR* bstr) {
        SysFreeString(*(ushort**)bstr);
    }

    /// <summary>
    /// Converts the thread's last Win32 error into an HRESULT using the same mapping as
    /// HResultFromWin32.
    /// </summary>
    public static int HResultFromLastError() {
        uint error = GetLastError();
        uint hr;
        // Zero and values whose high bit is set (already negative as an int) pass through
        // unchanged. Positive codes are wrapped in the next branch.
        if ((int)error <= 0) {
            hr = error;
        } else {
            // Keeps the low 16 bits and sets the failure and Win32-facility bits (0x80070000). For
            // example, error 5 becomes 0x80070005.
            hr = error & 65535u | 2147942400u;
        }
        return (int)hr;
    }

    /// <summary>
    /// Returns the character offset of the file-name part of a UTF-16 path, which is the position
    /// just after the last backslash, slash or colon. For "C:\dir\a.ico" the last separator is at
    /// index 6, so the result is 7. An empty path or a path with no separator gives 0.
    /// </summary>
    public static unsafe uint FindFileNameOffset(ushort* lpszPathName) {
        ushort* fileName = lpszPathName;
        ushort* current = lpszPathName;
        while (*current != 0) {
            ushort ch = *current;
            ushort* next = current + 1;
            // The colon counts as a separator so that a drive-relative path such as "C:a.ico"
            // yields offset 2.
            if (ch == '\\' || ch == '/' || ch == ':') {
                fileName = next;
            }
            current = next;
        }
        return (uint)(fileName - lpszPathName);
    }

    /// <summary>
    /// Leaves the critical section only if the lock object records that it holds it (flag byte at
    /// offset 4), then clears the flag, so unlocking twice is harmless.
    /// </summary>
    public static unsafe void CritSecLockUnlock(ATL.CComCritSecLock* lockObject) {
        // The flag guards against leaving a section that CritSecLockLock never entered because
        // locking failed.
        if (*((byte*)lockObject + 4) != 0) {
            LeaveCriticalSection(*(_RTL_CRITICAL_SECTION**)lockObject);
            *(sbyte*)((byte*)lockObject + 4) = 0;
        }
    }

    /// <summary>
    /// Locks the critical section whose pointer is the first field of the lock object. On success
    /// it sets the held flag at offset 4 and returns 0.
    /// </summary>
    public static unsafe int CritSecLockLock(ATL.CComCritSecLock* lockObject) {
        int hr = CriticalSectionLock(*(ATL.CComCriticalSection**)lockObject);
        // On failure the flag stays clear, so a later CritSecLockUnlock does not call
        // LeaveCriticalSection.
        if (hr < 0) {
            return hr;
        }
        *(sbyte*)((byte*)lockObject + 4) = 1;
        return 0;
    }

    /// <summary>
    /// Reads the module lock count at offset 8. This is the counter ModuleLock and ModuleUnlock
    /// change atomically.
    /// </summary>
    public static unsafe int GetLockCount(ATL.CAtlModule* module) {
        return *(int*)((byte*)module + 8);
    }

    /// <summary>
    /// Does nothing on start or stop.
    /// </summary>
    public static void ObjectMain([MarshalAs(U1)] bool starting) {
    }

    /// <summary>
    /// Returns null, meaning the object declares no component categories.
    /// </summary>
    public static unsafe ATL._ATL_CATMAP_ENTRY* GetCategoryMap() {
        return null;
    }

    /// <summary>
    /// Atomically increments the module lock count at offset 8 and returns the new value.
    /// </summary>
    public static unsafe int ModuleLock(ATL.CAtlModule* module) {
        return InterlockedIncrement((int*)((byte*)module + 8));
    }

    /// <summary>
    /// Atomically decrements the same counter. A result of 0 means no locks remain.
    /// </summary>
    public static unsafe int ModuleUnlock(ATL.CAtlModule* module) {
        return InterlockedDecrement((int*)((byte*)module + 8));
    }

    /// <summary>
    /// Always returns the failure HRESULT -2147467259 without touching the registry, whatever the
    /// resource ID or register flag.
    /// </summary>
    public static unsafe int UpdateRegistryFromResourceD(ATL.CComModule* module, uint nResID, int bRegister, ATL._ATL_REGMAP_ENTRY* pMapEntries) {
        return -2147467259;
    }

    /// <summary>
    /// Same fixed failure for the resource-name overload.
    /// </summary>
    public static unsafe int UpdateRegistryFromResourceD(ATL.CComModule* module, sbyte* lpszRes, int bRegister, ATL._ATL_REGMAP_ENTRY* pMapEntries) {
        return -2147467259;
    }

    /// <summary>
    /// Forwards to the module's UpdateRegistryFromResource with the resource name, reinterpreting
    /// the module as its CAtlModule base.
    /// </summary>
    public static unsafe int UpdateRegistryFromResourceS(ATL.CComModule* module, sbyte* lpszRes, int bRegister, ATL._ATL_REGMAP_ENTRY* pMapEntries) {
        return UpdateRegistryFromResource((ATL.CAtlModule*)module, lpszRes, bRegister, pMapEntries);
    }

    /// <summary>
    /// Same forwarding for a numeric resource ID.
    /// </summary>
    public static unsafe int UpdateRegistryFromResourceS(ATL.CComModule* module, uint nResID, int bRegister, ATL._ATL_REGMAP_ENTRY* pMapEntries) {
        return UpdateRegistryFromResource((ATL.CAtlModule*)module, nResID, bRegister, pMapEntries);
    }

    /// <summary>
    /// Always fails with -2147467263 and never writes ppv, so callers must not read *ppv after this
    /// call.
    /// </summary>
    public static unsafe int RegObjectQueryInterface(ATL.CRegObject* registrar, _GUID* riid, void** ppv) {
        return -2147467263;
    }

    /// <summary>
    /// Returns a fixed count of 1; no count is stored.
    /// </summary>
    public static unsafe uint RegObjectAddRef(ATL.CRegObject* registrar) {
        return 1u;
    }

    /// <summary>
    /// Returns 0 but frees nothing, because the registrar object is not reference-counted here.
    /// </summary>
    public static unsafe uint RegObjectRelease(ATL.CRegObject* registrar) {
        return 0u;
    }

    /// <summary>
    /// Clears the replacement map stored 4 bytes into the registrar and returns the clear routine's
    /// result.
    /// </summary>
    public static unsafe int RegObjectClearReplacements(ATL.CRegObject* registrar) {
        return ExpansionVectorClear((ATL.CExpansionVector*)((byte*)registrar + 4));
    }

    /// <summary>
    /// Frees the key array (offset 0) and the value array (offset 4) and sets the count (offset 8)
    /// to 0. The individual keys and values are not freed here.
    /// </summary>
    public static unsafe void MapRemoveAll(ATL.CSimpleMap* map) {
        void* keys = *(void**)map;
        if (keys != null) {
            free(keys);
            *(int*)map = 0;
        }
        void* values = *(void**)((byte*)map + 4);
        if (values != null) {
            free(values);
            *(int*)((byte*)map + 4) = 0;
        }
        *(int*)((byte*)map + 8) = 0;
    }

    /// <summary>
    /// Copies a NUL-terminated UTF-16 string and writes every apostrophe twice, so "it's" becomes
    /// "it''s". lpDest must have room for twice the source length plus the terminator.
    /// </summary>
    public static unsafe void CopyEscapingQuotes(ushort* lpDest, ushort* lp) {
        ushort ch = *lp;
        while (ch != 0) {
            *lpDest = ch;
            lpDest++;
            // The test reads the source character just copied, so the extra apostrophe goes
            // directly after the original one.
            if (*lp == '\'') {
                *lpDest = '\'';
                lpDest++;
            }
            lp++;
            ch = *lp;
        }
        *lpDest = 0;
    }

    /// <summary>
    /// Appends one key/value pair. Each array grows by one 4-byte slot through realloc, and the
    /// count at offset 8 is bumped only after both reallocations succeed. It returns 1 on success
    /// and 0 on failure.
    /// </summary>
    public static unsafe int MapAdd(ATL.CSimpleMap* map, sbyte** key, ushort** val) {
        // The new size is (count + 1) × 4 bytes. From 3 entries this asks for 16 bytes.
        sbyte** keys = (sbyte**)realloc(*(void**)map, (uint)(*(int*)((byte*)map + 8) * 4 + 4));
        if (keys == null) {
            return 0;
        }
        *(sbyte***)map = keys;
        // If this second realloc fails, the key array has already grown but the count is
        // unchanged, so the map still holds the same entries.
        ushort** values = (ushort**)realloc(*(void**)((byte*)map + 4), (uint)(*(int*)((byte*)map + 8) * 4 + 4));
        if (values == null) {
            return 0;
        }
        *(ushort***)((byte*)map + 4) = values;
        *(int*)((byte*)map + 8) = *(int*)((byte*)map + 8) + 1;
        int count = *(int*)((byte*)map + 8);
        // The new pair is stored in the last slot, index count − 1.
        MapSetAtIndex(map, count - 1, key, val);
        return 1;
    }

    /// <summary>
    /// Does nothing, so removing entries never frees the key.
    /// </summary>
    public static unsafe void ReleaseKey(void* item, sbyte** key) {
    }

    /// <summary>
    /// Does nothing, so removing entries never frees the value.
    /// </summary>
    public static unsafe void ReleaseValue(void* item, ushort** value) {
    }

    /// <summary>
    /// Frees the buffer only when its data pointer is not the inline storage that starts at offset
    /// 4. Inline memory is part of the object and needs no release.
    /// </summary>
    public static unsafe void TempBufferDestroy(ATL.CTempBuffer* buffer) {
        if (*(byte**)buffer != (byte*)buffer + 4) {
            TempBufferFreeHeap(buffer);
        }
    }

    /// <summary>
    /// Frees the heap block from TempBufferAllocateHeap. Callers must first check that the pointer
    /// is not the inline address, as TempBufferDestroy does.
    /// </summary>
    public static unsafe void TempBufferFreeHeap(ATL.CTempBuffer* buffer) {
        free(*(void**)buffer);
    }

    /// <summary>
    /// Requests of up to 1024 use the inline storage, and only larger requests go to the heap. A
    /// failed heap allocation raises E_OUTOFMEMORY through AtlThrow instead of returning null.
    /// </summary>
    public static unsafe sbyte* TempBufferAllocate(ATL.CTempBuffer* buffer, uint nElements) {
        if (nElements > 1024u) {
            TempBufferAllocateHeap(buffer, nElements);
        } else {
            *(byte**)buffer = (byte*)buffer + 4;
        }
        // The returned pointer is either the inline area or the heap block, and the destroy
        // routine tells them apart by address.
        return *(sbyte**)buffer;
    }

    /// <summary>
    /// Allocates nBytes on the heap and stores the pointer in the buffer's first field. A null
    /// result raises through AtlThrow, so the pointer is never set to null.
    /// </summary>
    public static unsafe void TempBufferAllocateHeap(ATL.CTempBuffer* buffer, uint nBytes) {
        sbyte* memory = (sbyte*)malloc(nBytes);
        if (memory == null) {
            AtlThrow(-2147024882);
        }
        *(sbyte**)buffer = memory;
    }

    /// <summary>
    /// Frees the parse buffer's text, held at offset 8, with CoTaskMemFree, so it must have been
    /// allocated by the COM task allocator.
    /// </summary>
    public static unsafe void ParseBufferDestroy(ATL.CRegParser.CParseBuffer* parseBuffer) {
        CoTaskMemFree(*(void**)((byte*)parseBuffer + 8));
    }

    /// <summary>
    /// Frees heap storage only when the pointer differs from the inline area at offset 4, as with
    /// the other temp buffers.
    /// </summary>
    public static unsafe void TempCharBufferDestroy(ATL.CTempCharBuffer* buffer) {
        if (*(byte**)buffer != (byte*)buffer + 4) {
            TempCharBufferFreeHeap(buffer);
        }
    }

    /// <summary>
    /// Releases the heap block owned by the character buffer.
    /// </summary>
    public static unsafe void TempCharBufferFreeHeap(ATL.CTempCharBuffer* buffer) {
        free(*(void**)buffer);
    }

    /// <summary>
    /// This buffer's inline area serves up to 256 elements. For example, 300 goes to the heap and
    /// 256 stays inline.
    /// </summary>
    public static unsafe sbyte* TempCharBufferAllocate(ATL.CTempCharBuffer* buffer, uint nElements) {
        if (nElements > 256u) {
            TempCharBufferAllocateHeap(buffer, nElements);
        } else {
            *(byte**)buffer = (byte*)buffer + 4;
        }
        return *(sbyte**)buffer;
    }

    /// <summary>
    /// Heap path for the character buffer. An allocation failure raises E_OUTOFMEMORY through
    /// AtlThrow.
    /// </summary>
    public static unsafe void TempCharBufferAllocateHeap(ATL.CTempCharBuffer* buffer, uint nBytes) {
        sbyte* memory = (sbyte*)malloc(nBytes);
        if (memory == null) {
            AtlThrow(-2147024882);
        }
        *(sbyte**)buffer = memory;
    }

    /// <summary>
    /// Writes a multi-string registry value. pszValue must be a run of NUL-terminated strings ended
    /// by an empty string. The byte count includes every terminator: for "a\0bc\0\0" the lengths
    /// are 2, 3 and 1, for a total of 6.
    /// </summary>
    public static unsafe int RegKeySetMultiStringValue(ATL.CRegKey* regKey, sbyte* pszValueName, sbyte* pszValue) {
        uint length;
        uint total = 0u;
        sbyte* current = pszValue;
        // The loop ends after counting the final empty string, whose length with its terminator is
        // exactly 1.
        do {
            length = (uint)(lstrlenA(current) + 1);
            current = current + length;
            total = length + total;
        } while (length != 1u);
        // Value type 7 is passed with the total length. The key handle is the first field of the
        // CRegKey object and must already be open.
        return RegSetValueExA(*(HKEY__**)regKey, pszValueName, 0u, 7u, (byte*)pszValue, total);
    }

    /// <summary>
    /// Frees only heap storage, judged by comparing the pointer with the inline area at offset 4.
    /// </summary>
    public static unsafe void TempByteBufferDestroy(ATL.CTempByteBuffer* buffer) {
        if (*(byte**)buffer != (byte*)buffer + 4) {
            TempByteBufferFreeHeap(buffer);
        }
    }

    /// <summary>
    /// Releases the heap block owned by the byte buffer.
    /// </summary>
    public static unsafe void TempByteBufferFreeHeap(ATL.CTempByteBuffer* buffer) {
        free(*(void**)buffer);
    }

    /// <summary>
    /// Requests of up to 256 bytes use the inline area; larger ones are allocated on the heap.
    /// </summary>
    public static unsafe byte* TempByteBufferAllocate(ATL.CTempByteBuffer* buffer, uint nElements) {
        if (nElements > 256u) {
            TempByteBufferAllocateHeap(buffer, nElements);
        } else {
            *(byte**)buffer = (byte*)buffer + 4;
        }
        return *(byte**)buffer;
    }

    /// <summary>
    /// Heap path for the byte buffer. A failed malloc raises through AtlThrow instead of returning
    /// null.
    /// </summary>
    public static unsafe void TempByteBufferAllocateHeap(ATL.CTempByteBuffer* buffer, uint nBytes) {
        byte* memory = (byte*)malloc(nBytes);
        if (memory == null) {
            AtlThrow(-2147024882);
        }
        *(byte**)buffer = memory;
    }

    /// <summary>
    /// Converts one hexadecimal digit, in either case, to its value 0 to 15. For example, 'b' gives
    /// 11.
    /// </summary>
    public static byte HexDigitValue(sbyte ch) {
        if (ch >= '0' && ch <= '9') {
            return (byte)(ch - '0');
        }
        if (ch >= 'A' && ch <= 'F') {
            return (byte)(ch - 'A' + 10);
        }
        if (ch >= 'a' && ch <= 'f') {
            return (byte)(ch - 'a' + 10);
        }
        // Any non-hex character also gives 0, so the caller cannot tell it apart from '0' by the
        // result alone.
        return 0;
    }

    /// <summary>
    /// Wraps a Win32 error code as an HRESULT. For example, 2 becomes 0x80070002, while 0 and
    /// values that are already negative are returned unchanged.
    /// </summary>
    public static int HResultFromWin32(uint nError) {
        uint hr;
        if ((int)nError <= 0) {
            hr = nError;
        } else {
            hr = nError & 65535u | 2147942400u;
        }
        return (int)hr;
    }

    /// <summary>
    /// Converts a NUL-terminated multibyte string in code page acp into lpw, which holds nChars
    /// wide characters. A null lpw returns null without converting.
    /// </summary>
    public static unsafe ushort* AtlA2WHelper(ushort* lpw, sbyte* lpa, int nChars, uint acp) {
        if (lpw == null) {
            return null;
        }
        *lpw = 0;
        // The terminator written above leaves lpw as an empty string if the conversion writes
        // nothing.
        MultiByteToWideChar(acp, 0u, lpa, -1, lpw, nChars);
        return lpw;
    }

    /// <summary>
    /// Reverse of AtlA2WHelper: it converts UTF-16 into lpa, which holds nChars bytes, and returns
    /// null for a null lpa.
    /// </summary>
    public static unsafe sbyte* AtlW2AHelper(sbyte* lpa, ushort* lpw, int nChars, uint acp) {
        if (lpa == null) {
            return null;
        }
        *lpa = 0;
        // The result count is ignored; the pre-written NUL keeps the output terminated if nothing
        // is converted.
        WideCharToMultiByte(acp, 0u, lpw, -1, lpa, nChars, null, null);
        return lpa;
    }

    /// <summary>
    /// Always returns 3.
    /// </summary>
    public static uint ConstantValue() {
        return 3u;
    }

    /// <summary>
    /// Placement delete form that does nothing, because placement-constructed memory belongs to the
    /// caller.
    /// </summary>
    public static unsafe void delete(void* memory, void* place) {
    }

    /// <summary>
    /// Returns a cached memory DC if one is available. Each of the four 4-byte slots is atomically
    /// swapped with 0, so a DC is handed to only one caller. When all slots are empty, a new DC
    /// compatible with the screen is created.
    /// </summary>
    public static unsafe HDC__* DCCacheGetDC(ATL.CImage.CDCCache* cache) {
        byte* slot = (byte*)cache;
        for (int i = 0; i < 4; i++) {
            // Swapping the slot with 0 both reads and empties it in one step, so two threads
            // cannot take the same DC.
            HDC__* dc = (HDC__*)InterlockedExchange((int*)slot, 0);
            if (dc != null) {
                return dc;
            }
            slot = slot + 4;
        }
        // Reached only when every slot held null.
        return CreateCompatibleDC(null);
    }

    /// <summary>
    /// Returns a DC to the cache. The DC is swapped into the first slot, and whatever it displaces
    /// moves to the next slot. If all four slots were occupied, the last displaced DC is deleted,
    /// so the cache never holds more than four.
    /// </summary>
    public static unsafe void DCCacheReleaseDC(ATL.CImage.CDCCache* cache, HDC__* dc) {
        HDC__* previous = null;
        byte* slot = (byte*)cache;
        for (int i = 0; i < 4; i++) {
            // A null result means the slot was free and the DC is now stored, so nothing is left
            // to place.
            previous = (HDC__*)InterlockedExchange((int*)slot, (int)dc);
            if (previous == null) {
                return;
            }
            // The displaced DC is carried on. For example, with slots A, B, C and D full,
            // releasing E stores E, B's slot gets A, and so on until D is pushed out and deleted.
            dc = previous;
            slot = slot + 4;
        }
        DeleteDC(previous);
    }

    /// <summary>
    /// Returns a logic error's message, held in a string 12 bytes into the object, using the
    /// inline-or-heap rule of StringCStr.
    /// </summary>
    public static unsafe sbyte* LogicErrorWhat(std.logic_error* error) {
        byte* message = (byte*)error + 12;
        sbyte* data;
        // Capacity is at offset 24 of the embedded string, which is 36 bytes from the start of the
        // error object.
        if (16u <= (uint)*(int*)(message + 24)) {
            data = *(sbyte**)(message + 4);
        } else {
            data = (sbyte*)(message + 4);
        }
        return data;
    }

    /// <summary>
    /// Reports that this converter never changes bytes, consistent with CodecvtIn and CodecvtOut
    /// returning the no-conversion result.
    /// </summary>
    [return: MarshalAs(U1)]
    public static unsafe bool CodecvtAlwaysNoconv(std.codecvt_base* codecvt) {
        return true;
    }

    /// <summary>
    /// Each external character maps to at most one internal character.
    /// </summary>
    public static unsafe int CodecvtMaxLength(std.codecvt_base* codecvt) {
        return 1;
    }

    /// <summary>
    /// Returns 1, a fixed number of bytes per character.
    /// </summary>
    public static unsafe int CodecvtEncoding(std.codecvt_base* codecvt) {
        return 1;
    }

    /// <summary>
    /// Creates the ctype facet on demand. It fills *_Ppf only when the slot exists and is still
    /// empty, and it always returns category 2.
    /// </summary>
    public static unsafe uint CtypeGetCategory(std.locale.facet** _Ppf) {
        if (_Ppf != null && *_Ppf == null) {
            // 24 bytes is the size of the ctype object being constructed in place.
            void* memory = @new(24u);
            bool constructed = false;
            std.ctype* facet;
            try {
                if (memory != null) {
                    facet = CtypeConstruct((std.ctype*)memory, 0, false, 0u);
                } else {
                    facet = null;
                }
                // The flag is set only after construction returns, so an exception from
                // CtypeConstruct makes the finally block free the raw memory instead of leaking
                // it.
                constructed = true;
            } finally {
                // A null allocation skips construction, sets the flag, and stores a null facet.
                if (!constructed) {
                    delete(memory);
                }
            }
            *_Ppf = (std.locale.facet*)facet;
        }
        // The category is returned whether or not a facet was created.
        return 2u;
    }

    /// <summary>
    /// Lowercases one character through the character table stored 8 bytes into the ctype object.
    /// The byte cast keeps values from 128 to 255 non-negative.
    /// </summary>
    public static unsafe sbyte CtypeToLower(std.ctype* ctype, sbyte _Ch) {
        return (sbyte)_Tolower((byte)_Ch, (_Ctypevec*)((byte*)ctype + 8));
    }

    /// <summary>
    /// Lowercases the range [_First, _Last) in place and returns _Last. An empty range changes
    /// nothing.
    /// </summary>
    public static unsafe sbyte* CtypeToLower(std.ctype* ctype, sbyte* _First, sbyte* _Last) {
        _Ctypevec* table = (_Ctypevec*)((byte*)ctype + 8);
        while (_First != _Last) {
            *_First = (sbyte)_Tolower((byte)*_First, table);
            _First++;
        }
        // After the loop _First equals _Last, so this is the end of the range.
        return _First;
    }

    /// <summary>
    /// Uppercases one character through the same table at offset 8.
    /// </summary>
    public static unsafe sbyte CtypeToUpper(std.ctype* ctype, sbyte _Ch) {
        return (sbyte)_Toupper((byte)_Ch, (_Ctypevec*)((byte*)ctype + 8));
    }

    /// <summary>
    /// Uppercases [_First, _Last) in place and returns _Last.
    /// </summary>
    public static unsafe sbyte* CtypeToUpper(std.ctype* ctype, sbyte* _First, sbyte* _Last) {
        _Ctypevec* table = (_Ctypevec*)((byte*)ctype + 8);
        while (_First != _Last) {
            *_First = (sbyte)_Toupper((byte)*_First, table);
            _First++;
        }
        return _First;
    }

    /// <summary>
    /// Widening from char to char is the identity.
    /// </summary>
    public static unsafe sbyte CtypeWiden(std.ctype* ctype, sbyte _Byte) {
        return _Byte;
    }

    /// <summary>
    /// Narrowing is the identity, so defaultChar is never used.
    /// </summary>
    public static unsafe sbyte CtypeNarrow(std.ctype* ctype, sbyte _Ch, sbyte defaultChar) {
        return _Ch;
    }

    /// <summary>
    /// Reads four bytes from the stream and assembles them least significant first. The bytes 01 02
    /// 03 04 give 0x04030201.
    /// </summary>
    public static unsafe uint ReadUInt32(CIconExtractor* extractor, std.basic_ifstream* ifs) {
        uint byte0 = (uint)IstreamGet((std.basic_istream*)ifs);
        uint byte1 = (uint)IstreamGet((std.basic_istream*)ifs);
        uint byte2 = (uint)IstreamGet((std.basic_istream*)ifs);
        // The fourth byte is read last and becomes the most significant part of the result.
        return (((uint)(IstreamGet((std.basic_istream*)ifs) * 256) + byte2) * 256u + byte1) * 256u + byte0;
    }

    /// <summary>
    /// Converts a 64-bit time value to local calendar fields in a SYSTEMTIME. It returns false when
    /// _localtime64 cannot convert the value, and in that case st is left unwritten.
    /// </summary>
    [return: MarshalAs(U1)]
    public static unsafe bool TimeGetAsSystemTime(ATL.CTime* time, _SYSTEMTIME* st) {
        // The CTime object's first field is the 64-bit time value passed here.
        tm* local = _localtime64((long*)time);
        // _localtime64 returns null for times outside its range, such as negative values.
        if (local == null) {
            return false;
        }
        *(short*)st = (short)(*(int*)((byte*)local + 20) + 1900);
        *(short*)((byte*)st + 2) = (short)(*(int*)((byte*)local + 16) + 1);
        *(short*)((byte*)st + 4) = (short)*(int*)((byte*)local + 24);
        *(short*)((byte*)st + 6) = (short)*(int*)((byte*)local + 12);
        *(short*)((byte*)st + 8) = (short)*(int*)((byte*)local + 8);
        *(short*)((byte*)st + 10) = (short)*(int*)((byte*)local + 4);
        *(short*)((byte*)st + 12) = (short)*(int*)local;
        *(short*)((byte*)st + 14) = 0;
        return true;
    }

    /// <summary>
    /// Returns S_OK when bit 1 of *pdwFlags is clear and -2147483638 when it is set. The path
    /// buffer, priority and size outputs are never written.
    /// </summary>
    public static unsafe int GetLocation(CIconExtractor* extractor, ushort* pszPathBuffer, uint cchMax, uint* pdwPriority, tagSIZE* prgSize, uint dwRecClrDepth, uint* pdwFlags) {
        int hr;
        if ((*pdwFlags & 1u) == 0u) {
            hr = 0;
        } else {
            hr = -2147483638;
        }
        return hr;
    }

    /// <summary>
    /// Destroys the stream part that begins 104 bytes into the object, then its basic_ios base at
    /// the same address, in that order.
    /// </summary>
    public static unsafe void FileStreamDestroyBase(std.basic_ifstream* stream) {
        std.basic_ifstream* stateBase = (std.basic_ifstream*)((byte*)stream + 104);
        FileStreamDestroy(stateBase);
        IosDestroy((std.basic_ios*)stateBase);
    }

    /// <summary>
    /// Builds the substring into result, a caller-supplied string that is first set to the empty
    /// inline state. StringAssign handles the offset check and clamps the count.
    /// </summary>
    public static unsafe std.basic_string* StringSubstr(std.basic_string* str, std.basic_string* result, uint _Off, uint _Count) {
        *(int*)((byte*)result + 24) = 15;
        *(int*)((byte*)result + 20) = 0;
        *(sbyte*)((byte*)result + 4) = 0;
        // For example, "abcdef" with offset 2 and count 3 gives "cde". A count past the end takes
        // the rest of the string.
        StringAssign(result, str, _Off, _Count);
        return result;
    }

    /// <summary>
    /// Adds error bits to the stream state. A zero _State returns at once without calling IosClear.
    /// </summary>
    public static unsafe void IosSetState(std.basic_ios* ios, int _State, [MarshalAs(U1)] bool _Except) {
        // With nonzero bits, the new state is always the old state ORed with _State, so bits are
        // never cleared here.
        if (_State != 0) {
            int state = *(int*)((byte*)ios + 4) | _State;
            int newState;
            // When the int at offset 40 is zero, bit 4 is added as well. For example, adding 1 to
            // state 0 gives 5.
            if (*(int*)((byte*)ios + 40) == 0) {
                newState = state | 4;
            } else {
                newState = state;
            }
            // IosClear applies the combined state, and _Except is passed through to it unchanged.
            IosClear((std.ios_base*)ios, newState, _Except);
        }
    }

    /// <summary>
    /// Returns the current character and advances past it, or -1 at end of input without advancing.
    /// </summary>
    public static unsafe int StreambufUflow(std.basic_streambuf* streambuf) {
        int ch;
        // Peeking first lets the end-of-input case avoid moving the get position.
        if (-1 == StreambufSgetc(streambuf)) {
            ch = -1;
        } else {
            ch = StreambufGninc(streambuf);
        }
        return ch;
    }

    /// <summary>
    /// Always fails, because this buffer cannot put a character back.
    /// </summary>
    public static unsafe int StreambufPbackfail(std.basic_streambuf* streambuf, int ch) {
        return -1;
    }

    /// <summary>
    /// Always fails, because there is no output.
    /// </summary>
    public static unsafe int StreambufOverflow(std.basic_streambuf* streambuf, int ch) {
        return -1;
    }

    /// <summary>
    /// Reports 0, meaning no characters are known to be available.
    /// </summary>
    public static unsafe int StreambufShowmanyc(std.basic_streambuf* streambuf) {
        return 0;
    }

    /// <summary>
    /// Always reports end of input.
    /// </summary>
    public static unsafe int StreambufUnderflow(std.basic_streambuf* streambuf) {
        return -1;
    }

    /// <summary>
    /// Seeking is not supported. The result is filled with the bad offset, and the offset,
    /// direction and mode are ignored.
    /// </summary>
    public static unsafe std.fpos* StreambufSeekoff(std.basic_streambuf* streambuf, std.fpos* result, int offset, int way, int mode) {
        *(int*)result = _BADOFF;
        *(long*)((byte*)result + 8) = _Fpz;
        *(int*)((byte*)result + 16) = _Stz;
        return result;
    }

    /// <summary>
    /// Same fixed result as StreambufSeekoff, whatever position is requested.
    /// </summary>
    public static unsafe std.fpos* StreambufSeekpos(std.basic_streambuf* streambuf, std.fpos* result, std.fpos position, int mode) {
        *(int*)result = _BADOFF;
        *(long*)((byte*)result + 8) = _Fpz;
        *(int*)((byte*)result + 16) = _Stz;
        return result;
    }

    /// <summary>
    /// Ignores the buffer and returns the stream buffer itself, so the call always appears to
    /// succeed.
    /// </summary>
    public static unsafe std.basic_streambuf* StreambufSetbuf(std.basic_streambuf* streambuf, sbyte* buffer, int count) {
        return streambuf;
    }

    /// <summary>
    /// Nothing is buffered, so syncing always succeeds.
    /// </summary>
    public static unsafe int StreambufSync(std.basic_streambuf* streambuf) {
        return 0;
    }

    /// <summary>
    /// Does nothing, so the stream buffer's locale is unchanged.
    /// </summary>
    public static unsafe void StreambufImbue(std.basic_streambuf* streambuf, std.locale* locale) {
    }

    /// <summary>
    /// Sets the C FILE's buffer and returns the file buffer. It returns null when no file is open
    /// or setvbuf fails.
    /// </summary>
    public static unsafe std.basic_streambuf* FilebufSetbuf(std.basic_filebuf* filebuf, sbyte* _Buffer, int _Count) {
        _iobuf* file = *(_iobuf**)((byte*)filebuf + 92);
        if (file != null) {
            int mode;
            // A null buffer with a count of 0 selects mode 4; any other pair selects mode 0 with
            // the given buffer and size.
            if (_Buffer == null && _Count == 0) {
                mode = 4;
            } else {
                mode = 0;
            }
            // setvbuf returns 0 on success, and only then is the stream buffer returned.
            if (setvbuf(file, _Buffer, mode, (uint)_Count) == 0) {
                return (std.basic_streambuf*)filebuf;
            }
        }
        // Reached when the FILE pointer at offset 92 is null or setvbuf failed.
        return null;
    }

    /// <summary>
    /// Rebuilds the conversion state from the codecvt facet of the new locale.
    /// </summary>
    public static unsafe void FilebufImbue(std.basic_filebuf* filebuf, std.locale* _Loc) {
        FilebufInitcvt(filebuf, UseCodecvtFacet(_Loc));
    }

    /// <summary>
    /// Assigns a NUL-terminated string, measuring it with strlen first. _Ptr must not be null.
    /// </summary>
    public static unsafe std.basic_string* StringAssign(std.basic_string* str, sbyte* _Ptr) {
        uint length = strlen(_Ptr);
        return StringAssign(str, _Ptr, length);
    }

    /// <summary>
    /// Stores the address of the first character in the iterator and returns the iterator. Inline
    /// and heap strings are handled as in StringCStr.
    /// </summary>
    public static unsafe std._String_iterator* StringBegin(std.basic_string* str, std._String_iterator* iterator) {
        sbyte* data;
        if (16u <= (uint)*(int*)((byte*)str + 24)) {
            data = *(sbyte**)((byte*)str + 4);
        } else {
            data = (sbyte*)((byte*)str + 4);
        }
        *(sbyte**)iterator = data;
        return iterator;
    }

    /// <summary>
    /// Closes the file and resets the buffer. Three steps must all succeed, and &amp;&amp; stops at
    /// the first failure: a FILE at offset 92 must be present, pending output must be flushed by
    /// FilebufEndwrite, and fclose must return 0. Any failure returns null without the reset below.
    /// </summary>
    public static unsafe std.basic_filebuf* FilebufClose(std.basic_filebuf* filebuf) {
        if (*(int*)((byte*)filebuf + 92) != 0 && FilebufEndwrite(filebuf) && fclose(*(_iobuf**)((byte*)filebuf + 92)) == 0) {
            *(sbyte*)((byte*)filebuf + 84) = 0;
            *(sbyte*)((byte*)filebuf + 76) = 0;
            // The stream pointers are reset so that no get or put area still refers to the closed
            // FILE.
            StreambufInit((std.basic_streambuf*)filebuf);
            *(int*)((byte*)filebuf + 92) = 0;
            *(int*)((byte*)filebuf + 80) = _Stinit;
            *(int*)((byte*)filebuf + 64) = _Stinit;
            *(int*)((byte*)filebuf + 60) = 0;
            // Returning the buffer itself signals success; null signals failure.
            return filebuf;
        }
        return null;
    }

    /// <summary>
    /// Copies nothing. Both mid pointers are set to the start of their ranges, and 3 is returned,
    /// the noconv result of std::codecvt_base, which tells callers to use the bytes as they are.
    /// </summary>
    public static unsafe int CodecvtIn(std.codecvt* codecvt, int* state, sbyte* _First1, sbyte* _Last1, sbyte** _Mid1, sbyte* _First2, sbyte* _Last2, sbyte** _Mid2) {
        *_Mid1 = _First1;
        *_Mid2 = _First2;
        return 3;
    }

    public static unsafe int CodecvtOut(std.codecvt* codecvt, int* state, sbyte* _First1, sbyte* _Last1, sbyte** _Mid1, sbyte* _First2, sbyte* _Last2, sbyte** _Mid2) {
        *_Mid1 = _First1;
        *_Mid2 = _First2;
        return 3;
    }

    /// <summary>
    /// Nothing needs to be flushed, so it returns the noconv result and leaves mid unset.
    /// </summary>
    public static unsafe int CodecvtUnshift(std.codecvt* codecvt, int* state, sbyte* first, sbyte* last, sbyte** mid) {
        return 3;
    }

    /// <summary>
    /// Binds a C FILE to the file buffer. The byte at offset 84 becomes true only when _Which is 1,
    /// and the pointer slots are aimed at the FILE's fields. The conversion state is reset to its
    /// initial value.
    /// </summary>
    public static unsafe void FilebufInit(std.basic_filebuf* filebuf, _iobuf* _File, int _Which) {
        *(bool*)((byte*)filebuf + 84) = _Which == 1;
        *(sbyte*)((byte*)filebuf + 76) = 0;
        // Clears all stream pointers first, so a null _File leaves a buffer with no get or put
        // area.
        StreambufInit((std.basic_streambuf*)filebuf);
        if (_File != null) {
            // Slots 16 and 20 get the address of the FILE field at offset 8, and slots 32 and 36
            // get the FILE's own address. The stream's pointer slots thus refer to the FILE's
            // fields and not to separate storage.
            sbyte** bufferBase = (sbyte**)((byte*)_File + 8);
            *(sbyte***)((byte*)filebuf + 16) = bufferBase;
            *(sbyte***)((byte*)filebuf + 20) = bufferBase;
            *(_iobuf**)((byte*)filebuf + 32) = _File;
            *(_iobuf**)((byte*)filebuf + 36) = _File;
            // Slots 48 and 52 refer to the FILE's int at offset 4 in the same way.
            int* count = (int*)((byte*)_File + 4);
            *(int**)((byte*)filebuf + 48) = count;
            *(int**)((byte*)filebuf + 52) = count;
        }
        *(_iobuf**)((byte*)filebuf + 92) = _File;
        *(int*)((byte*)filebuf + 80) = _Stinit;
        *(int*)((byte*)filebuf + 64) = _Stinit;
        *(int*)((byte*)filebuf + 60) = 0;
    }

    /// <summary>
    /// Frees a subtree without rebalancing. The child pointer at offset 8 is erased recursively,
    /// then the loop moves to the pointer at offset 0 and deletes the node it left. This keeps
    /// recursion to one side of the tree.
    /// </summary>
    public static unsafe void TreeErase(std._Tree* tree, std._Tree_nod._Node* _Rootnode) {
        std._Tree_nod._Node* node = _Rootnode;
        // The loop stops at a node whose byte at offset 21 is nonzero, and that node is never
        // deleted here.
        while (*(sbyte*)((byte*)node + 21) == 0) {
            TreeErase(tree, *(std._Tree_nod._Node**)((byte*)node + 8));
            node = *(std._Tree_nod._Node**)node;
            // _Rootnode is freed only after both of its links have been read.
            delete(_Rootnode);
            _Rootnode = node;
        }
    }

    /// <summary>
    /// Creates the codecvt facet on demand, as CtypeGetCategory does. It allocates 16 bytes, frees
    /// them if construction throws, and always returns category 2.
    /// </summary>
    public static unsafe uint CodecvtGetCategory(std.locale.facet** _Ppf) {
        if (_Ppf != null && *_Ppf == null) {
            // 16 bytes is the size of the codecvt object constructed in place.
            void* memory = @new(16u);
            bool constructed = false;
            std.codecvt* facet;
            try {
                if (memory != null) {
                    facet = CodecvtConstruct((std.codecvt*)memory, 0u);
                } else {
                    facet = null;
                }
                constructed = true;
            } finally {
                if (!constructed) {
                    delete(memory);
                }
            }
            *_Ppf = (std.locale.facet*)facet;
        }
        return 2u;
    }

    /// <summary>
    /// Compares up to _N0 characters of the string from _Off with _Count bytes at _Ptr, in the
    /// manner of memcmp. If one is a prefix of the other, the shorter sorts first.
    /// </summary>
    public static unsafe int StringCompare(std.basic_string* str, uint _Off, uint _N0, sbyte* _Ptr, uint _Count) {
        // An offset past the length raises the standard out-of-range error. An offset equal to the
        // length is allowed and compares an empty part.
        if ((uint)*(int*)((byte*)str + 20) < _Off) {
            StringOutOfRange((std._String_base*)str);
        }
        // Clamps _N0 to the characters that remain. For example, length 5 with offset 2 leaves 3.
        uint available = (uint)*(int*)((byte*)str + 20) - _Off;
        if (available < _N0) {
            _N0 = available;
        }
        if (_N0 != 0u) {
            uint compareCount;
            // Only the shorter of the two lengths is compared byte by byte.
            if (_N0 < _Count) {
                compareCount = _N0;
            } else {
                compareCount = _Count;
            }
            byte* data;
            // The inline-or-heap rule of StringCStr chooses where the characters are read from.
            if (16u <= (uint)*(int*)((byte*)str + 24)) {
                data = *(byte**)((byte*)str + 4);
            } else {
                data = (byte*)str + 4;
            }
            // A byte difference decides the result at once.
            int result = memcmp(data + _Off, _Ptr, compareCount);
            if (result != 0) {
                return result;
            }
        }
        // With equal common bytes, the string part is shorter than _Ptr, so it sorts first.
        if (_N0 < _Count) {
            return -1;
        }
        // Here _N0 is longer than _Count, so the string part sorts after. Equal lengths fall
        // through to 0.
        if (_N0 != _Count) {
            return 1;
        }
        return 0;
    }
}
