using System;
using System.IO;
using System.Text;

// The registrar: UpdateRegistryFromResourceS loads a registry script (a REGISTRY resource of
// this assembly), puts the replacements in, and registers or unregisters what it lists.
internal partial class Module {
    private const int DISP_E_EXCEPTION = -2147352567;

    private static readonly string[] RegistryRoots = {
        "HKCR", "HKCU", "HKLM", "HKU", "HKEY_CLASSES_ROOT", "HKEY_CURRENT_USER", "HKEY_LOCAL_MACHINE", "HKEY_USERS",
    };

    /// <summary>
    /// A resource number is found under the name "#number", as FindResource takes it.
    /// </summary>
    public static unsafe int UpdateRegistryFromResource(ATL.CAtlModule* module, uint nResID, int bRegister, ATL._ATL_REGMAP_ENTRY* pMapEntries) {
        fixed (byte* name = Encoding.ASCII.GetBytes("#" + nResID + "\0")) {
            return UpdateRegistryFromResource(module, (sbyte*)name, bRegister, pMapEntries);
        }
    }

    /// <summary>
    /// Replaces %MODULE% (this assembly's path, quotes doubled) and the map's keys in the script,
    /// then registers or unregisters it. A script that is not there gives
    /// ERROR_RESOURCE_NAME_NOT_FOUND as an HRESULT; one that cannot be parsed, or names a
    /// replacement that is not in the map, gives DISP_E_EXCEPTION.
    /// </summary>
    public static unsafe int UpdateRegistryFromResource(ATL.CAtlModule* module, sbyte* lpszRes, int bRegister, ATL._ATL_REGMAP_ENTRY* pMapEntries) {
        byte[] script;
        using (Stream stream = typeof(Module).Assembly.GetManifestResourceStream("REGISTRY." + new string(lpszRes))) {
            if (stream == null) {
                return HResultFromWin32(1814u);
            }
            script = new byte[stream.Length + 1];
            stream.Read(script, 0, (int)stream.Length);
        }
        ATL.CRegObject registrar = default;
        ATL.CSimpleMap* map = (ATL.CSimpleMap*)((byte*)&registrar + 4);
        ATL.CRegParser.CParseBuffer expanded = default;
        try {
            fixed (char* key = "MODULE", path = typeof(Module).Assembly.Location) {
                RegistryAddReplacement(map, (ushort*)key, (ushort*)path, true);
            }
            for (ATL._ATL_REGMAP_ENTRY* entry = pMapEntries; entry != null && *(int*)entry != 0; entry++) {
                RegistryAddReplacement(map, *(ushort**)entry, *(ushort**)((byte*)entry + 4), false);
            }
            int hr;
            fixed (byte* text = script) {
                hr = RegistryExpand((sbyte*)text, map, &expanded);
            }
            if (hr == 0) {
                hr = RegistryParse(*(sbyte**)((byte*)&expanded + 8), bRegister, (uint)*(int*)&expanded + 1u);
            }
            return hr;
        } finally {
            ParseBufferDestroy(&expanded);
            RegObjectClearReplacements(&registrar);
        }
    }

    /// <summary>
    /// Frees each replacement's key and value, then the map's arrays.
    /// </summary>
    public static unsafe int ExpansionVectorClear(ATL.CExpansionVector* vector) {
        for (int i = 0; i < *(int*)((byte*)vector + 8); i++) {
            free((*(void***)vector)[i]);
            free((*(void***)((byte*)vector + 4))[i]);
        }
        MapRemoveAll((ATL.CSimpleMap*)vector);
        return 0;
    }

    public static unsafe void MapSetAtIndex(ATL.CSimpleMap* map, int nIndex, sbyte** key, ushort** val) {
        (*(sbyte***)map)[nIndex] = *key;
        (*(ushort***)((byte*)map + 4))[nIndex] = *val;
    }

    /// <summary>
    /// Adds copies of a key (made narrow) and its value to the map, which frees them in
    /// ExpansionVectorClear.
    /// </summary>
    private static unsafe void RegistryAddReplacement(ATL.CSimpleMap* map, ushort* key, ushort* value, bool escapeQuotes) {
        int keyLength = new string((char*)key).Length;
        int valueLength = new string((char*)value).Length;
        sbyte* keyCopy = (sbyte*)malloc((uint)keyLength * 2u + 1u);
        ushort* valueCopy = (ushort*)malloc((uint)valueLength * 4u + 2u);
        AtlW2AHelper(keyCopy, key, keyLength * 2 + 1, 0u);
        if (escapeQuotes) {
            CopyEscapingQuotes(valueCopy, value);
        } else {
            memmove(valueCopy, value, (uint)valueLength * 2u + 2u);
        }
        if (MapAdd(map, &keyCopy, &valueCopy) == 0) {
            free(keyCopy);
            free(valueCopy);
            AtlThrow(-2147024882);
        }
    }

    /// <summary>
    /// Copies the script into the parse buffer with each %name% replaced by its value from the
    /// map (names compare without case); %% stands for one %.
    /// </summary>
    private static unsafe int RegistryExpand(sbyte* script, ATL.CSimpleMap* map, ATL.CRegParser.CParseBuffer* buffer) {
        ParseBufferAdd(buffer, script, 0);
        for (sbyte* current = script; *current != 0; current++) {
            if (*current != '%') {
                ParseBufferAdd(buffer, current, 1);
                continue;
            }
            sbyte* end = current + 1;
            while (*end != 0 && *end != '%') {
                end++;
            }
            if (*end == 0) {
                return DISP_E_EXCEPTION;
            }
            if (end == current + 1) {
                ParseBufferAdd(buffer, current, 1);
            } else {
                string name = new string(current, 1, (int)(end - current - 1));
                ushort* value = null;
                for (int i = 0; i < *(int*)((byte*)map + 8) && value == null; i++) {
                    if (string.Equals(new string((*(sbyte***)map)[i]), name, StringComparison.OrdinalIgnoreCase)) {
                        value = (*(ushort***)((byte*)map + 4))[i];
                    }
                }
                if (value == null) {
                    return DISP_E_EXCEPTION;
                }
                int length = new string((char*)value).Length;
                ATL.CTempCharBuffer narrow;
                sbyte* text = TempCharBufferAllocate(&narrow, (uint)length * 2u + 1u);
                AtlW2AHelper(text, value, length * 2 + 1, 0u);
                ParseBufferAdd(buffer, text, (int)strlen(text));
                TempCharBufferDestroy(&narrow);
            }
            current = end;
        }
        return 0;
    }

    /// <summary>
    /// Appends count characters and keeps the text terminated, growing the block as needed.
    /// </summary>
    private static unsafe void ParseBufferAdd(ATL.CRegParser.CParseBuffer* buffer, sbyte* text, int count) {
        int position = *(int*)buffer;
        if (*(int*)((byte*)buffer + 4) < position + count + 1) {
            int size = (position + count + 1) * 2;
            *(void**)((byte*)buffer + 8) = CoTaskMemRealloc(*(void**)((byte*)buffer + 8), (uint)size);
            *(int*)((byte*)buffer + 4) = size;
        }
        sbyte* data = *(sbyte**)((byte*)buffer + 8);
        memmove(data + position, text, (uint)count);
        data[position + count] = 0;
        *(int*)buffer = position + count;
    }

    /// <summary>
    /// Each root key of the script (HKCR, HKCU, HKLM, HKU or their long names) with its block.
    /// </summary>
    private static unsafe int RegistryParse(sbyte* text, int bRegister, uint size) {
        ATL.CTempCharBuffer tokenBuffer;
        sbyte* token = TempCharBufferAllocate(&tokenBuffer, size);
        try {
            int hr = 0;
            while (hr == 0 && RegistryToken(&text, token)) {
                int root = RegistryRoots.Length - 1;
                while (root >= 0 && !IsToken(token, RegistryRoots[root])) {
                    root--;
                }
                if (root < 0 || !RegistryToken(&text, token) || !IsToken(token, "{")) {
                    return DISP_E_EXCEPTION;
                }
                hr = RegistryKeys(&text, token, size, (HKEY__*)(0x80000000u + (uint)(root % 4)), bRegister);
            }
            return hr;
        } finally {
            TempCharBufferDestroy(&tokenBuffer);
        }
    }

    /// <summary>
    /// One key block, after its '{' and up to its '}': keys, each with an optional
    /// "= s 'text'" default value and block of its own, and "val name = s 'text'" values;
    /// NoRemove before a key keeps it when unregistering. Registering creates the keys and sets
    /// the values. Unregistering opens the keys that are there, walks their blocks, deletes the
    /// values, then the keys but NoRemove ones (a key that still has other subkeys stays); under
    /// a key that is not there (a null parent) the block is only read.
    /// </summary>
    private static unsafe int RegistryKeys(sbyte** cursor, sbyte* token, uint size, HKEY__* parent, int bRegister) {
        ATL.CTempCharBuffer nameBuffer;
        sbyte* name = TempCharBufferAllocate(&nameBuffer, size);
        try {
            int hr = 0;
            while (hr == 0) {
                if (!RegistryToken(cursor, name)) {
                    return DISP_E_EXCEPTION;
                }
                if (IsToken(name, "}")) {
                    break;
                }
                bool noRemove = IsToken(name, "NoRemove");
                if (noRemove) {
                    RegistryToken(cursor, name);
                }
                bool isValue = IsToken(name, "val");
                if (isValue) {
                    RegistryToken(cursor, name);
                }
                ATL.CRegKey key = default;
                HKEY__** handle = (HKEY__**)&key;
                if (!isValue && parent != null) {
                    uint disposition;
                    int error = bRegister != 0
                        ? RegCreateKeyExA(parent, name, 0u, null, 0u, 0xF003Fu, null, handle, &disposition)
                        : RegOpenKeyExA(parent, name, 0u, 0xF003Fu, handle);
                    if (bRegister != 0 && error != 0) {
                        return HResultFromWin32((uint)error);
                    }
                }
                sbyte* mark = *cursor;
                bool more = RegistryToken(cursor, token);
                if (more && IsToken(token, "=")) {
                    if (!RegistryToken(cursor, token) || !IsToken(token, "s") || !RegistryToken(cursor, token)) {
                        hr = DISP_E_EXCEPTION;
                    } else if (bRegister != 0) {
                        hr = HResultFromWin32((uint)RegSetValueExA(isValue ? parent : *handle, isValue ? name : null, 0u, 1u, (byte*)token, strlen(token) + 1u));
                    } else if (isValue && parent != null) {
                        RegDeleteValueA(parent, name);
                    }
                    mark = *cursor;
                    more = RegistryToken(cursor, token);
                }
                if (hr == 0 && more && !isValue && IsToken(token, "{")) {
                    hr = RegistryKeys(cursor, token, size, *handle, bRegister);
                } else {
                    *cursor = mark;
                }
                RegKeyClose(&key);
                if (hr == 0 && bRegister == 0 && !noRemove && !isValue && parent != null) {
                    RegDeleteKeyA(parent, name);
                }
            }
            return hr;
        } finally {
            TempCharBufferDestroy(&nameBuffer);
        }
    }

    /// <summary>
    /// Reads the next word of the script into token: a run up to white space, or a quoted
    /// 'text' in which '' stands for a quote. False at the end of the text.
    /// </summary>
    private static unsafe bool RegistryToken(sbyte** cursor, sbyte* token) {
        sbyte* current = *cursor;
        while (*current == ' ' || *current == '\t' || *current == '\r' || *current == '\n') {
            current++;
        }
        bool found = *current != 0;
        if (*current == '\'') {
            for (current++; *current != 0 && (*current != '\'' || current[1] == '\''); current++) {
                if (*current == '\'') {
                    current++;
                }
                *token++ = *current;
            }
            if (*current == '\'') {
                current++;
            }
        } else {
            while (*current != 0 && *current != ' ' && *current != '\t' && *current != '\r' && *current != '\n') {
                *token++ = *current++;
            }
        }
        *token = 0;
        *cursor = current;
        return found;
    }

    private static unsafe bool IsToken(sbyte* token, string word) {
        return string.Equals(new string(token), word, StringComparison.OrdinalIgnoreCase);
    }
}
