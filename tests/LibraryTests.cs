/*
 * Exercises the module's C++ library exports on objects laid out by hand: 28-byte strings, error
 * objects that carry a message string, ctype and codecvt facets, file streams over temporary
 * files, tree nodes, and time conversion. Each test reads fields at fixed byte offsets, so those
 * offsets must match the native layouts. OpenStream builds each file stream by binding a filebuf
 * to an opened file and pointing the stream's basic_ios at it before any read.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

// The C++ library side: strings, error messages, facets, file streams, tree erase, time.
public unsafe class LibraryTests {
    /// <summary>
    /// The text is copied into unmanaged ANSI memory and never freed, so the pointer stays valid
    /// for the whole test.
    /// </summary>
    private static sbyte* Ansi(string text) => (sbyte*)Marshal.StringToHGlobalAnsi(text);

    private static string Text(std.basic_string* str) => new string(Module.StringCStr(str));

    [Fact]
    public void StringsBuildAssignTakeSubstringsAndCompare() {
        // A string takes 28 bytes: an inline buffer from offset 4, the length at 20 and the
        // capacity at 24. "short" fits inline, so its data pointer is small + 4.
        byte* small = stackalloc byte[28], large = stackalloc byte[28], copy = stackalloc byte[28];
        Module.StringConstruct((std.basic_string*)small, Ansi("short"));
        Module.StringConstruct((std.basic_string*)large, 20u, (sbyte)'x');
        Module.StringConstruct((std.basic_string*)copy, (std.basic_string*)large);
        Assert.Equal("short", Text((std.basic_string*)small));
        Assert.Equal((IntPtr)(small + 4), (IntPtr)Module.StringData((std.basic_string*)small));
        Assert.Equal(new string('x', 20), Text((std.basic_string*)copy));
        Assert.True(*(int*)(copy + 24) >= 20);

        // A count past the end is clipped; assigning from the string itself copies before freeing.
        Module.StringAssign((std.basic_string*)copy, Ansi("0123456789abcdefghij"));
        // Assigning from the string itself from offset 2 with a count of uint.MaxValue clips at
        // the end, keeping 18 of the 20 characters.
        Module.StringAssign((std.basic_string*)copy, (std.basic_string*)copy, 2u, uint.MaxValue);
        Assert.Equal("23456789abcdefghij", Text((std.basic_string*)copy));
        // Offset 16 of the 18 characters leaves 2, so the count of 5 is clipped to "ij", with
        // length 2 at offset 20 of large.
        Module.StringSubstr((std.basic_string*)copy, (std.basic_string*)large, 16u, 5u);
        Assert.Equal("ij", Text((std.basic_string*)large));
        Assert.Equal(2, *(int*)(large + 20));

        // Five characters from offset 0 are compared with the text: equal gives 0, and the shorter
        // side is lower, so -1 against "shorter" and 1 against "sh"; at offset 1, "ho" is below
        // "hz".
        Assert.Equal(0, Module.StringCompare((std.basic_string*)small, 0u, 5u, Ansi("short"), 5u));
        Assert.Equal(-1, Module.StringCompare((std.basic_string*)small, 0u, 5u, Ansi("shorter"), 7u));
        Assert.Equal(1, Module.StringCompare((std.basic_string*)small, 0u, 5u, Ansi("sh"), 2u));
        Assert.True(Module.StringCompare((std.basic_string*)small, 1u, 2u, Ansi("hz"), 2u) < 0);
        Module.StringDestroy((std.basic_string*)copy);
        Assert.Equal("", Text((std.basic_string*)copy));
    }

    [Fact]
    public void OffsetsPastTheEndAreOutOfRange() {
        IntPtr str = Marshal.AllocHGlobal(28), result = Marshal.AllocHGlobal(28);
        Module.StringConstruct((std.basic_string*)str, Ansi("abc"));
        // Offset 4 in a 3-character string throws, while offset 3, the end itself, is allowed and
        // yields an empty substring.
        Assert.Throws<ArgumentOutOfRangeException>(() => Module.StringSubstr((std.basic_string*)str, (std.basic_string*)result, 4u, 1u));
        Assert.Throws<ArgumentOutOfRangeException>(() => Module.StringCompare((std.basic_string*)str, 4u, 1u, Ansi("a"), 1u));
        Module.StringSubstr((std.basic_string*)str, (std.basic_string*)result, 3u, 1u);
        Assert.Equal("", Text((std.basic_string*)result));
    }

    [Fact]
    public void ErrorsGiveTheirMessages() {
        byte* logic = stackalloc byte[40], runtime = stackalloc byte[40];
        // Both error objects keep their message string at byte 12, and What returns its
        // characters.
        Module.StringConstruct((std.basic_string*)(logic + 12), Ansi("invalid string position"));
        Module.StringConstruct((std.basic_string*)(runtime + 12), Ansi("bad file"));
        Assert.Equal("invalid string position", new string(Module.LogicErrorWhat((std.logic_error*)logic)));
        Assert.Equal("bad file", new string(Module.RuntimeErrorWhat((std.runtime_error*)runtime)));
    }

    [Fact]
    public void FacetsAreBuiltOnceAndMapCase() {
        std.locale.facet* ctype = null;
        // A null facet pointer is filled in and 2 is returned; a second call keeps the facet
        // already built instead of making another.
        Assert.Equal(2u, Module.CtypeGetCategory(&ctype));
        std.locale.facet* built = ctype;
        Module.CtypeGetCategory(&ctype);
        Assert.Equal((IntPtr)built, (IntPtr)ctype);
        Assert.NotEqual(IntPtr.Zero, *(IntPtr*)((byte*)ctype + 16));

        // Bytes above 127 have no case in the "C" locale.
        byte[] text = { (byte)'M', (byte)'i', (byte)'X', (byte)' ', (byte)'9', (byte)'!', 0xC9 };
        fixed (byte* first = text) {
            // Only ASCII capitals change; the space, digit, punctuation and byte 0xC9 are left as
            // they are.
            Module.CtypeToLower((std.ctype*)ctype, (sbyte*)first, (sbyte*)first + text.Length);
        }
        Assert.Equal(new byte[] { (byte)'m', (byte)'i', (byte)'x', (byte)' ', (byte)'9', (byte)'!', 0xC9 }, text);
        Assert.Equal((sbyte)'Q', Module.CtypeToUpper((std.ctype*)ctype, (sbyte)'q'));
        Assert.Equal((sbyte)'q', Module.CtypeToLower((std.ctype*)ctype, (sbyte)'Q'));

        // A table of the caller's replaces the one from _Getctype, with its delete flag.
        byte* own = stackalloc byte[24];
        short* table = stackalloc short[256];
        // Built on the caller's table, the facet stores the table at 16, the true delete flag as
        // -1 at 20, and the last argument, 1, at 4.
        Module.CtypeConstruct((std.ctype*)own, (int)table, true, 1u);
        Assert.Equal((IntPtr)table, *(IntPtr*)(own + 16));
        Assert.Equal(-1, *(int*)(own + 20));
        Assert.Equal(1, *(int*)(own + 4));

        std.locale.facet* codecvt = null;
        Module.CodecvtGetCategory(&codecvt);
        // Since this facet does no conversion, CodecvtIn returns 3 and sets the next-from pointer
        // to the start, consuming nothing.
        Assert.True(Module.CodecvtAlwaysNoconv((std.codecvt_base*)codecvt));
        sbyte* from = Ansi("ab"), to = Ansi("cd"), mid1, mid2;
        Assert.Equal(3, Module.CodecvtIn((std.codecvt*)codecvt, null, from, from + 2, &mid1, to, to + 2, &mid2));
        Assert.Equal((IntPtr)from, (IntPtr)mid1);
    }

    /// <summary>An ifstream on a file holding the bytes, as its constructor leaves it: the file
    /// bound to the filebuf at 8, which basic_ios (at 104) holds as its stream buffer.</summary>
    private static byte* OpenStream(params byte[] content) {
        string path = Path.GetTempFileName();
        File.WriteAllBytes(path, content);
        // All 156 bytes are zeroed, so every field not set below starts at 0.
        byte* stream = (byte*)Marshal.AllocHGlobal(156);
        for (int i = 0; i < 156; i++) {
            stream[i] = 0;
        }
        // The filebuf at offset 8 gets the opened file, and the basic_ios at 104 gets the filebuf
        // as its stream buffer at its own offset 40.
        Module.FilebufInit((std.basic_filebuf*)(stream + 8), Module.FileOpen(Ansi(path), 0x21), 1);
        *(byte**)(stream + 104 + 40) = stream + 8;
        return stream;
    }

    [Fact]
    public void FileStreamsReadLittleEndianFieldsToTheEnd() {
        byte* stream = OpenStream(1, 2, 3, 4, 5);
        std.basic_filebuf* filebuf = (std.basic_filebuf*)(stream + 8);
        // From bytes 1 to 5, the first four read little-endian give 0x04030201, one byte (5) is
        // left for IstreamGet, and the next get reaches the end and returns -1.
        Assert.Equal(0x04030201u, Module.ReadUInt32(null, (std.basic_ifstream*)stream));
        Assert.Equal(5, Module.IstreamGet((std.basic_istream*)stream));
        Assert.Equal(-1, Module.IstreamGet((std.basic_istream*)stream));
        // Reaching the end leaves 3 in the basic_ios state at offset 4.
        Assert.Equal(3, *(int*)(stream + 104 + 4));

        // Destroying the base closes the file, zeroing the field at 92, so a later close returns
        // null.
        Module.FileStreamDestroyBase((std.basic_ifstream*)stream);
        Assert.Equal(0, *(int*)((byte*)filebuf + 92));
        Assert.True(Module.FilebufClose(filebuf) == null);
    }

    [Fact]
    public void FileBuffersFollowTheModesTheyAreGiven() {
        byte* stream = OpenStream(0, 0, 1, 0, 9);
        std.basic_filebuf* filebuf = (std.basic_filebuf*)(stream + 8);
        // Unbuffered, each byte is read alone; a buffer of size 0 is refused.
        Assert.True(Module.FilebufSetbuf(filebuf, null, 0) == filebuf);
        Assert.Equal(0x00010000u, Module.ReadUInt32(null, (std.basic_ifstream*)stream));
        // A real buffer with size 0 is refused with null; null with 512 is accepted.
        Assert.True(Module.FilebufSetbuf(filebuf, Ansi("x"), 0) == null);
        Assert.True(Module.FilebufSetbuf(filebuf, null, 512) == filebuf);
        Assert.Equal(9, Module.IstreamGet((std.basic_istream*)stream));

        std.locale locale = default;
        *(int*)((byte*)filebuf + 60) = 1;
        Module.FilebufImbue(filebuf, &locale);
        Assert.Equal(0, *(int*)((byte*)filebuf + 60));
        Module.FileStreamDestroyBase((std.basic_ifstream*)stream);
        // Once the file is closed, Setbuf fails with null.
        Assert.True(Module.FilebufSetbuf(filebuf, null, 0) == null);
    }

    [Fact]
    public void StreamStatesAndThePlainBufferFail() {
        byte* ios = stackalloc byte[52];
        // With no stream buffer at offset 40 the state also gains 4, so setting 2 leaves 6.
        Module.IosSetState((std.basic_ios*)ios, 2, false);
        Assert.Equal(6, *(int*)(ios + 4));
        *(int*)(ios + 40) = 1;
        *(int*)(ios + 8) = 1;
        // With a buffer at 40 and 1 in the int at offset 8, state 0 passes, but state 1 matches
        // that 1 and throws IOException.
        Module.IosSetState((std.basic_ios*)ios, 0, false);
        IntPtr state = (IntPtr)ios;
        Assert.Throws<IOException>(() => Module.IosSetState((std.basic_ios*)state, 1, false));

        byte* buffer = stackalloc byte[60];
        Module.StreambufInit((std.basic_streambuf*)buffer);
        // An empty plain buffer has nothing to read, so Uflow returns -1.
        Assert.Equal(-1, Module.StreambufUflow((std.basic_streambuf*)buffer));
        sbyte* text = Ansi("hi");
        *(sbyte**)(buffer + 24) = text;
        *(int*)(buffer + 40) = 2;
        // With a read pointer at 24 and 2 available at 40, Uflow returns 'h', moves the pointer by
        // one and lowers the count to 1.
        Assert.Equal('h', Module.StreambufUflow((std.basic_streambuf*)buffer));
        Assert.Equal((IntPtr)(text + 1), *(IntPtr*)(buffer + 24));
        Assert.Equal(1, *(int*)(buffer + 40));
        byte* position = stackalloc byte[24];
        Module.StreambufSeekoff((std.basic_streambuf*)buffer, (std.fpos*)position, 0, 0, 1);
        // Seeking a plain buffer yields a position of -1.
        Assert.Equal(-1, *(int*)position);
    }

    [Fact]
    public void TreeEraseFreesDownToTheNilNode() {
        byte* nil = stackalloc byte[24];
        // A byte at offset 21 marks the nil node with 1; real nodes have 0 there, with the left
        // link at 0 and the right at 8.
        nil[21] = 1;
        byte* Node(byte* left, byte* right) {
            // Nodes come from the module's own new, so that its erase can free them.
            byte* node = (byte*)Module.@new(24u);
            *(byte**)node = left;
            *(byte**)(node + 8) = right;
            node[21] = 0;
            return node;
        }
        // Freeing the nil node, which lives on the stack, would abort the run.
        Module.TreeErase(null, (std._Tree_nod._Node*)Node(Node(nil, Node(nil, nil)), Node(nil, nil)));
        Module.TreeErase(null, (std._Tree_nod._Node*)nil);
    }

    [Fact]
    public void TimesBecomeLocalSystemTimes() {
        long time = 1700000000L;
        ushort* st = stackalloc ushort[8];
        Assert.True(Module.TimeGetAsSystemTime((ATL.CTime*)&time, (_SYSTEMTIME*)st));
        DateTime local = DateTimeOffset.FromUnixTimeSeconds(time).LocalDateTime;
        // The SYSTEMTIME fields run year, month, weekday, day, hour, minute, second and
        // milliseconds, so whole seconds leave the last field 0.
        Assert.Equal(new[] { local.Year, local.Month, (int)local.DayOfWeek, local.Day, local.Hour, local.Minute, local.Second, 0 },
            new[] { st[0], st[1], st[2], st[3], st[4], st[5], st[6], st[7] }.Select(v => (int)v));
        time = -1L;
        // A time of -1 makes the conversion return false.
        Assert.False(Module.TimeGetAsSystemTime((ATL.CTime*)&time, (_SYSTEMTIME*)st));
    }
}
