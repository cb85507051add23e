using System.Runtime.InteropServices;
using static System.Runtime.InteropServices.UnmanagedType;

// The C++ library members that Module calls: basic_string assign, the stream buffers, the
// ifstream get and teardown, and the ctype and codecvt facets.
internal partial class Module {
    public static readonly int _BADOFF = -1;

    public static readonly long _Fpz = 0L;

    public static readonly int _Stz = 0;

    public static readonly int _Stinit = 0;

    /// <summary>
    /// The codecvt facet that use_facet made for locales without one of their own, kept for the
    /// life of the process.
    /// </summary>
    private static unsafe std.locale.facet* _Psave;

    /// <summary>
    /// Assigns _Count characters of _Right from _Off. An offset past _Right's size is out of
    /// range; the count is clipped to what is left.
    /// </summary>
    public static unsafe std.basic_string* StringAssign(std.basic_string* str, std.basic_string* _Right, uint _Off, uint _Count) {
        uint size = (uint)*(int*)((byte*)_Right + 20);
        if (size < _Off) {
            StringOutOfRange((std._String_base*)str);
        }
        if (size - _Off < _Count) {
            _Count = size - _Off;
        }
        return StringAssign(str, StringData(_Right) + _Off, _Count);
    }

    /// <summary>
    /// The old heap block is freed only after the copy, so _Ptr may point into the string itself.
    /// </summary>
    public static unsafe std.basic_string* StringAssign(std.basic_string* str, sbyte* _Ptr, uint _Count) {
        void* oldBlock = StringGrow(str, _Count);
        sbyte* data = StringData(str);
        memmove(data, _Ptr, _Count);
        if (oldBlock != null) {
            delete(oldBlock);
        }
        *(int*)((byte*)str + 20) = (int)_Count;
        data[_Count] = 0;
        return str;
    }

    public static unsafe std.basic_string* StringAssign(std.basic_string* str, uint _Count, sbyte _Ch) {
        void* oldBlock = StringGrow(str, _Count);
        if (oldBlock != null) {
            delete(oldBlock);
        }
        sbyte* data = StringData(str);
        for (uint i = 0u; i < _Count; i++) {
            data[i] = _Ch;
        }
        *(int*)((byte*)str + 20) = (int)_Count;
        data[_Count] = 0;
        return str;
    }

    /// <summary>
    /// Makes room for _Newsize characters. Up to the capacity the buffer stays as it is (inline
    /// below 16); beyond it a heap block of capacity _Newsize | 15 comes from new. Returns the
    /// old heap block, for the caller to delete once it has copied, or null.
    /// </summary>
    private static unsafe void* StringGrow(std.basic_string* str, uint _Newsize) {
        uint capacity = (uint)*(int*)((byte*)str + 24);
        if (_Newsize <= capacity) {
            return null;
        }
        void* oldBlock = 16u <= capacity ? *(void**)((byte*)str + 4) : null;
        capacity = _Newsize | 15u;
        *(void**)((byte*)str + 4) = @new(capacity + 1u);
        *(int*)((byte*)str + 24) = (int)capacity;
        return oldBlock;
    }

    /// <summary>
    /// istream::get() on an ifstream (basic_ios at 104, its stream buffer at 40 of that): takes
    /// the next byte from the FILE's buffer while its count lasts, else reads it with fgetc. At
    /// the end of the file it returns -1 and sets eof and fail.
    /// </summary>
    public static unsafe int IstreamGet(std.basic_istream* stream) {
        std.basic_ios* ios = (std.basic_ios*)((byte*)stream + 104);
        std.basic_streambuf* buffer = *(std.basic_streambuf**)((byte*)ios + 40);
        int ch;
        if (0 < **(int**)((byte*)buffer + 48)) {
            ch = StreambufGninc(buffer);
        } else {
            ch = fgetc(*(_iobuf**)((byte*)buffer + 92));
        }
        if (ch == -1) {
            IosSetState(ios, 3, false);
        }
        return ch;
    }

    /// <summary>
    /// Takes the byte at the get pointer (through its indirection at 32) and counts it off the
    /// get count (through 48).
    /// </summary>
    public static unsafe int StreambufGninc(std.basic_streambuf* streambuf) {
        --**(int**)((byte*)streambuf + 48);
        byte** next = *(byte***)((byte*)streambuf + 32);
        byte ch = **next;
        *next = *next + 1;
        return ch;
    }

    public static unsafe int StreambufSgetc(std.basic_streambuf* streambuf) {
        byte* next = **(byte***)((byte*)streambuf + 32);
        if (next != null && 0 < **(int**)((byte*)streambuf + 48)) {
            return *next;
        }
        return StreambufUnderflow(streambuf);
    }

    /// <summary>
    /// Points each indirection at the buffer's own pointer or count and clears those.
    /// </summary>
    public static unsafe void StreambufInit(std.basic_streambuf* streambuf) {
        byte* buffer = (byte*)streambuf;
        for (int offset = 8; offset < 16; offset += 4) {
            *(byte**)(buffer + offset + 8) = buffer + offset;
            *(byte**)(buffer + offset + 24) = buffer + offset + 16;
            *(byte**)(buffer + offset + 40) = buffer + offset + 32;
            *(int*)(buffer + offset) = 0;
            *(int*)(buffer + offset + 16) = 0;
            *(int*)(buffer + offset + 32) = 0;
        }
    }

    /// <summary>
    /// Nothing is pending without a codecvt or before anything was written, nor when the codecvt
    /// has no shift sequence to end (noconv).
    /// </summary>
    [return: MarshalAs(U1)]
    public static unsafe bool FilebufEndwrite(std.basic_filebuf* filebuf) {
        std.codecvt* codecvt = *(std.codecvt**)((byte*)filebuf + 60);
        if (codecvt == null || *((byte*)filebuf + 76) == 0) {
            return true;
        }
        sbyte* shift = stackalloc sbyte[8];
        sbyte* end;
        if (CodecvtUnshift(codecvt, (int*)((byte*)filebuf + 64), shift, shift + 8, &end) != 3) {
            return false;
        }
        *(sbyte*)((byte*)filebuf + 76) = 0;
        return true;
    }

    public static unsafe void FilebufInitcvt(std.basic_filebuf* filebuf, std.codecvt* _Cvt) {
        if (CodecvtAlwaysNoconv((std.codecvt_base*)_Cvt)) {
            *(int*)((byte*)filebuf + 60) = 0;
        } else {
            *(std.codecvt**)((byte*)filebuf + 60) = _Cvt;
        }
    }

    /// <summary>
    /// use_facet for codecvt: the facet the locale holds at 0, else the one made once through
    /// CodecvtGetCategory and kept.
    /// </summary>
    public static unsafe std.codecvt* UseCodecvtFacet(std.locale* _Loc) {
        std.locale.facet* facet = *(std.locale.facet**)_Loc;
        if (facet == null) {
            fixed (std.locale.facet** saved = &_Psave) {
                CodecvtGetCategory(saved);
            }
            facet = _Psave;
        }
        return (std.codecvt*)facet;
    }

    /// <summary>
    /// ifstream teardown, handed the basic_ios part: the filebuf lies 96 bytes before it, and
    /// its file is closed if open.
    /// </summary>
    public static unsafe void FileStreamDestroy(std.basic_ifstream* stream) {
        FilebufClose((std.basic_filebuf*)((byte*)stream - 96));
    }

    /// <summary>
    /// basic_ios teardown: the stream buffer and tie are not the stream's own, so it only lets go
    /// of them.
    /// </summary>
    public static unsafe void IosDestroy(std.basic_ios* ios) {
        *(int*)((byte*)ios + 40) = 0;
        *(int*)((byte*)ios + 44) = 0;
    }

    /// <summary>
    /// ctype&lt;char&gt; constructor: a null table takes the one from _Getctype (owned when its
    /// delete flag is set); a given table replaces it, freeing the one from _Getctype.
    /// </summary>
    public static unsafe std.ctype* CtypeConstruct(std.ctype* ctype, int _Table, [MarshalAs(U1)] bool _Deletetable, uint _Refs) {
        *(int*)ctype = 0;
        *(uint*)((byte*)ctype + 4) = _Refs;
        *(_Ctypevec*)((byte*)ctype + 8) = _Getctype();
        if (_Table != 0) {
            if (*(int*)((byte*)ctype + 20) != 0) {
                free(*(void**)((byte*)ctype + 16));
            }
            *(int*)((byte*)ctype + 16) = _Table;
            *(int*)((byte*)ctype + 20) = _Deletetable ? -1 : 0;
        }
        return ctype;
    }

    public static unsafe std.codecvt* CodecvtConstruct(std.codecvt* codecvt, uint _Refs) {
        *(int*)codecvt = 0;
        *(uint*)((byte*)codecvt + 4) = _Refs;
        *(long*)((byte*)codecvt + 8) = 0L;
        return codecvt;
    }
}
