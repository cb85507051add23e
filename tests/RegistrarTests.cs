/*
 * Runs the registry script resource through the module's registration exports and checks the keys
 * it leaves, then covers the parts registration uses: the replacements map, temporary buffers and
 * registry keys. Scripts take their class ID from the map that ClassIdMap builds, and Query opens
 * a key under the classes root to count its values and measure the longest one.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

// Registration from the registry script, into the stand-in host's registry.
public unsafe class RegistrarTests {
    private const string ClassId = "{5E1B0C2A-8F3D-4C47-9B2E-7A61D0F4C3B8}";
    /// <summary>
    /// This is the predefined HKEY_CLASSES_ROOT handle value.
    /// </summary>
    private static readonly HKEY__* ClassesRoot = (HKEY__*)0x80000000u;

    private static sbyte* Ansi(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    private static ATL._ATL_REGMAP_ENTRY* ClassIdMap() {
        // Four pointers form one entry, "CLSID" mapped to the class ID as wide strings, followed
        // by a null pair that ends the map.
        IntPtr* map = (IntPtr*)Marshal.AllocHGlobal(4 * IntPtr.Size);
        map[0] = Marshal.StringToHGlobalUni("CLSID");
        map[1] = Marshal.StringToHGlobalUni(ClassId);
        map[2] = map[3] = IntPtr.Zero;
        return (ATL._ATL_REGMAP_ENTRY*)map;
    }

    /// <summary>Opens the key (0 when it is there) and reads how many values it holds and the
    /// longest value's size.</summary>
    private static int Query(string path, out uint values, out uint longest) {
        HKEY__* key;
        // The counts start at 0, so a key that fails to open reports no values.
        uint count = 0u, size = 0u;
        int error = Module.RegOpenKeyExA(ClassesRoot, Ansi(path), 0u, 0xF003Fu, &key);
        if (error == 0) {
            Module.RegQueryInfoKeyA(key, null, null, null, null, null, null, &count, null, &size, null, null);
            Module.RegCloseKey(key);
        }
        values = count;
        longest = size;
        return error;
    }

    [Fact]
    public void RegisterThenUnregisterTheScript() {
        ATL.CComModule* module = (ATL.CComModule*)Module._Module;
        // Registering resource 101 gives InprocServer32 two values, the longest being the assembly
        // path plus its terminator.
        Assert.Equal(0, Module.UpdateRegistryFromResourceS(module, 101u, 1, ClassIdMap()));
        string server = "CLSID\\" + ClassId + "\\InprocServer32";
        Assert.Equal(0, Query(server, out uint values, out uint longest));
        Assert.Equal(2u, values);
        Assert.Equal((uint)typeof(Module).Assembly.Location.Length + 1u, longest);
        Assert.Equal(0, Query(".ico\\ShellEx\\{BB2E617C-0920-11D1-9A0B-00C04FC2D6C1}", out values, out longest));
        // The handler key's value is the class ID plus its terminator.
        Assert.Equal((uint)ClassId.Length + 1u, longest);

        // Unregistering through the name "#101" reaches the same resource: the class and handler
        // keys then fail to open with 2, while the shared parents CLSID and .ico\ShellEx remain.
        Assert.Equal(0, Module.UpdateRegistryFromResourceS(module, Ansi("#101"), 0, ClassIdMap()));
        Assert.Equal(2, Query("CLSID\\" + ClassId, out values, out longest));
        Assert.Equal(2, Query(".ico\\ShellEx\\{BB2E617C-0920-11D1-9A0B-00C04FC2D6C1}", out values, out longest));
        Assert.Equal(0, Query("CLSID", out values, out longest));
        Assert.Equal(0, Query(".ico\\ShellEx", out values, out longest));
    }

    [Fact]
    public void ScriptsThatCannotBeFoundOrExpandedFail() {
        ATL.CComModule* module = (ATL.CComModule*)Module._Module;
        // A missing resource, whether by name or by ID, fails with 0x80070716.
        Assert.Equal(unchecked((int)0x80070716), Module.UpdateRegistryFromResourceS(module, Ansi("NOSUCH"), 1, null));
        Assert.Equal(unchecked((int)0x80070716), Module.UpdateRegistryFromResourceS(module, 7u, 1, null));
        // Without the map entry the script names a replacement it does not have.
        Assert.Equal(unchecked((int)0x80020009), Module.UpdateRegistryFromResourceS(module, 101u, 1, null));
        Assert.Equal(unchecked((int)0x80004005), Module.UpdateRegistryFromResourceD(module, 101u, 1, null));
    }

    [Fact]
    public void TheReplacementsMapAddsInOrderAndClears() {
        // The registrar's map starts at offset 4, with the key array at 4, the value array at 8
        // and the count at 12.
        byte* registrar = stackalloc byte[16];
        ATL.CSimpleMap* map = (ATL.CSimpleMap*)(registrar + 4);
        for (int i = 0; i < 3; i++) {
            sbyte* key = (sbyte*)Module.malloc(2u);
            key[0] = (sbyte)('A' + i);
            key[1] = 0;
            ushort* value = (ushort*)Module.malloc(2u);
            // Each add returns 1 and appends, so after three adds the third key is 'C'.
            Assert.Equal(1, Module.MapAdd(map, &key, &value));
        }
        Assert.Equal(3, *(int*)(registrar + 12));
        Assert.Equal((sbyte)'C', (*(sbyte***)map)[2][0]);
        Assert.Equal(0, Module.RegObjectClearReplacements((ATL.CRegObject*)registrar));
        // Clearing zeroes both array pointers and the count.
        Assert.Equal(new[] { 0, 0, 0 }, new[] { *(int*)(registrar + 4), *(int*)(registrar + 8), *(int*)(registrar + 12) });
    }

    [Fact]
    public void TempBuffersStayInlineUpToTheirLimit() {
        byte* buffer = stackalloc byte[1028];
        // A 4-byte header is followed by 1024 inline bytes: up to 1024 is served inline, and one
        // more byte is allocated elsewhere and must be released with Destroy.
        Assert.True(Module.TempBufferAllocate((ATL.CTempBuffer*)buffer, 1024u) == buffer + 4);
        Assert.True(Module.TempBufferAllocate((ATL.CTempBuffer*)buffer, 1025u) != buffer + 4);
        Module.TempBufferDestroy((ATL.CTempBuffer*)buffer);
        // The char and byte variants keep 256 inline, so 257 goes elsewhere.
        Assert.True(Module.TempCharBufferAllocate((ATL.CTempCharBuffer*)buffer, 256u) == buffer + 4);
        Assert.True(Module.TempByteBufferAllocate((ATL.CTempByteBuffer*)buffer, 257u) != buffer + 4);
        Module.TempByteBufferDestroy((ATL.CTempByteBuffer*)buffer);
        IntPtr address = (IntPtr)buffer;
        // A size of uint.MaxValue throws OutOfMemoryException.
        Assert.Throws<OutOfMemoryException>(() => Module.TempCharBufferAllocate((ATL.CTempCharBuffer*)address, uint.MaxValue));
    }

    [Fact]
    public void RegistryKeysTakeMultiStringsAndCloseOnce() {
        byte* regKey = stackalloc byte[8];
        uint disposition;
        // RegCreateKeyExA writes the handle straight into offset 0 of the CRegKey.
        Assert.Equal(0, Module.RegCreateKeyExA(ClassesRoot, Ansi("Tests\\Multi"), 0u, null, 0u, 0xF003Fu, null, (HKEY__**)regKey, &disposition));
        fixed (byte* list = new byte[] { (byte)'a', 0, (byte)'b', (byte)'c', 0, 0 }) {
            // "a" and "bc" with their terminators and the final zero make 6 bytes, the longest
            // value the key reports.
            Assert.Equal(0, Module.RegKeySetMultiStringValue((ATL.CRegKey*)regKey, Ansi("List"), (sbyte*)list));
        }
        Assert.Equal(0, Query("Tests\\Multi", out uint values, out uint longest));
        Assert.Equal(6u, longest);
        // Close zeroes the handle, so a second close returns 0, while the handle 77, which names
        // no key, gives 6.
        Assert.Equal(0, Module.RegKeyClose((ATL.CRegKey*)regKey));
        Assert.Equal(0, *(int*)regKey);
        Assert.Equal(0, Module.RegKeyClose((ATL.CRegKey*)regKey));
        *(int*)regKey = 77;
        Assert.Equal(6, Module.RegKeyClose((ATL.CRegKey*)regKey));
    }
}
