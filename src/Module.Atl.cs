using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// The ATL members that Module calls: the module object, the class objects' creators and
// teardown, and AtlThrow.
internal partial class Module {
    /// <summary>
    /// The one module object of the process, made as the server is loaded.
    /// </summary>
    public static readonly unsafe ATL.CAtlModule* _Module = ModuleConstruct((ATL.CAtlModule*)@new(40u));

    /// <summary>
    /// What the icon extractor answers to QueryInterface; the aggregated object answers only the
    /// first, IUnknown.
    /// </summary>
    private static readonly Guid[] ExtractorInterfaces = {
        new Guid("00000000-0000-0000-C000-000000000046"),
        new Guid("0000010B-0000-0000-C000-000000000046"),
        new Guid("BB2E617C-0920-11D1-9A0B-00C04FC2D6C1"),
    };

    /// <summary>
    /// CAtlModule constructor: cbSize 40, no locks or term functions yet, and its critical
    /// section at 16. A section that cannot be made leaves cbSize 0, so Term has nothing to undo.
    /// </summary>
    [SpecialName]
    public static unsafe ATL.CAtlModule* ModuleConstruct(ATL.CAtlModule* module) {
        *(int*)module = 0;
        *(int*)((byte*)module + 4) = 40;
        *(int*)((byte*)module + 8) = 0;
        *(int*)((byte*)module + 12) = 0;
        if (CriticalSectionInit((ATL.CComCriticalSection*)((byte*)module + 16)) < 0) {
            *(int*)((byte*)module + 4) = 0;
        }
        return module;
    }

    /// <summary>
    /// Creates a CComObject&lt;CIconExtractor&gt; (ref count at 268) and locks the module. Every
    /// interface it answers is handed out as the object's own address. An interface it does not
    /// answer gives E_NOINTERFACE, and the object is freed again.
    /// </summary>
    public static unsafe int ObjectCreateInstance(void* pv, _GUID* riid, void** ppv) {
        *ppv = null;
        ATL.CComObject* obj = (ATL.CComObject*)NewObject(272u);
        if (obj == null) {
            return -2147024882;
        }
        if (!AnswersInterface(riid, ExtractorInterfaces.Length)) {
            ObjectDestroy(obj);
            delete(obj);
            return -2147467262;
        }
        ObjectAddRef(obj);
        *ppv = obj;
        return 0;
    }

    /// <summary>
    /// Creates a CComAggObject&lt;CIconExtractor&gt; (ref count at 4, the contained object from 8
    /// with the outer IUnknown at its offset 268) and locks the module. Only IUnknown may be
    /// asked; anything else gives E_NOINTERFACE and frees the object.
    /// </summary>
    public static unsafe int RefObjectCreateInstance(void* pv, _GUID* riid, void** ppv) {
        *ppv = null;
        ATL.CComAggObject* obj = (ATL.CComAggObject*)NewObject(280u);
        if (obj == null) {
            return -2147024882;
        }
        *(void**)((byte*)obj + 8 + 268) = pv;
        if (!AnswersInterface(riid, 1)) {
            RefObjectDestroy(obj);
            delete(obj);
            return -2147467262;
        }
        RefObjectAddRef(obj);
        *ppv = obj;
        return 0;
    }

    /// <summary>
    /// A zeroed block from new for a COM object, with the module locked for it; null when new
    /// refuses.
    /// </summary>
    private static unsafe void* NewObject(uint size) {
        byte* obj = (byte*)@new(size);
        if (obj != null) {
            for (uint i = 0u; i < size; i++) {
                obj[i] = 0;
            }
            ModuleLock(_Module);
        }
        return obj;
    }

    private static unsafe bool AnswersInterface(_GUID* riid, int count) {
        for (int i = 0; i < count; i++) {
            Guid iid = ExtractorInterfaces[i];
            if (InlineIsEqualGUID(riid, (_GUID*)&iid) != 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The extractor holds nothing outside its own block, so its teardown only unlocks the module.
    /// </summary>
    public static unsafe void ObjectDestroy(ATL.CComObject* obj) {
        ModuleUnlock(_Module);
    }

    public static unsafe void RefObjectDestroy(ATL.CComAggObject* obj) {
        ModuleUnlock(_Module);
    }

    public static unsafe void AtlModuleTerm(ATL.CAtlModuleT* module) {
        if (*(int*)((byte*)module + 4) != 0) {
            DeleteCriticalSection((_RTL_CRITICAL_SECTION*)((byte*)module + 16));
            *(int*)((byte*)module + 4) = 0;
        }
    }

    /// <summary>
    /// AtlThrow: the HRESULT as the exception that stands for it (E_OUTOFMEMORY as
    /// OutOfMemoryException).
    /// </summary>
    public static void AtlThrow(int hr) {
        throw Marshal.GetExceptionForHR(hr);
    }
}
