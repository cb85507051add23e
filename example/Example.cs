using System;
using System.Runtime.InteropServices;

// Does the part of the host (regsvr32 and the shell) that cannot run here: registers the server,
// creates the icon extractor, asks where its thumbnail comes from, reads the first fields of the
// icon file named on the command line, releases the extractor and unregisters.
internal static class Example {
    private const string ExtractorClassId = "{5E1B0C2A-8F3D-4C47-9B2E-7A61D0F4C3B8}";

    private static unsafe int Main(string[] args) {
        ATL.CComModule* module = (ATL.CComModule*)Module._Module;
        IntPtr* map = stackalloc IntPtr[4];
        map[0] = Marshal.StringToHGlobalUni("CLSID");
        map[1] = Marshal.StringToHGlobalUni(ExtractorClassId);
        Console.WriteLine("register: 0x{0:X8}", Module.UpdateRegistryFromResourceS(module, 101u, 1, (ATL._ATL_REGMAP_ENTRY*)map));

        Guid iid = new Guid("BB2E617C-0920-11D1-9A0B-00C04FC2D6C1");
        void* extractor;
        Console.WriteLine("create IExtractImage: 0x{0:X8}, module lock count {1}", Module.CreateInstance(null, (_GUID*)&iid, &extractor), Module.GetLockCount((ATL.CAtlModule*)module));
        uint flags = 0u;
        Console.WriteLine("GetLocation: 0x{0:X8}", Module.GetLocation((CIconExtractor*)extractor, null, 0u, null, null, 32u, &flags));
        flags = 1u;
        Console.WriteLine("GetLocation, async: 0x{0:X8}", Module.GetLocation((CIconExtractor*)extractor, null, 0u, null, null, 32u, &flags));

        int status = 0;
        string path = args.Length > 0 ? args[0] : "";
        _iobuf* file = Module.FileOpen((sbyte*)Marshal.StringToHGlobalAnsi(path), 0x21);
        if (file == null) {
            Console.WriteLine("error: cannot open '{0}'", path);
            status = 1;
        } else {
            // An ifstream: istream part at 0, filebuf at 8, basic_ios at 104 with its buffer at 40.
            byte* stream = stackalloc byte[156];
            Module.FilebufInit((std.basic_filebuf*)(stream + 8), file, 1);
            *(byte**)(stream + 104 + 40) = stream + 8;
            uint header = Module.ReadUInt32((CIconExtractor*)extractor, (std.basic_ifstream*)stream);
            uint next = Module.ReadUInt32((CIconExtractor*)extractor, (std.basic_ifstream*)stream);
            Console.WriteLine("icon header: 0x{0:X8} (reserved {1}, type {2}), images {3}, first {4}x{5}", header, header & 0xFFFF, header >> 16, next & 0xFFFF, (next >> 16) & 0xFF, next >> 24);
            Module.FileStreamDestroyBase((std.basic_ifstream*)stream);
        }

        Console.WriteLine("release: {0}, module lock count {1}", Module.ObjectRelease((ATL.CComObject*)extractor), Module.GetLockCount((ATL.CAtlModule*)module));
        Console.WriteLine("unregister: 0x{0:X8}", Module.UpdateRegistryFromResourceS(module, 101u, 0, (ATL._ATL_REGMAP_ENTRY*)map));
        return status;
    }
}
