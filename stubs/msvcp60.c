/* Stand-in for msvcp60.dll on Linux: the C++ library entries that Module calls. A C++ throw is
 * raised into the managed caller through Mono's embedding API, which the runtime exports. A
 * P/Invoke runs in Mono's GC-safe state, so the runtime is entered (GC-unsafe) before the
 * exception is made; the unwinding into managed code leaves that state as it is. */
#include <ctype.h>
#include <stdlib.h>

typedef struct { unsigned long handle; unsigned page; const short *table; int deleteTable; } Ctypevec;

void *mono_get_exception_argument_out_of_range(const char *name);
void *mono_get_exception_io(const char *message);
void mono_raise_exception(void *exception);
void *mono_threads_enter_gc_unsafe_region_unbalanced(void **stackdata);

/* basic_string's out-of-range throw, reached as ArgumentOutOfRangeException. */
__attribute__((thiscall)) void msvcp60_string_out_of_range(void *string)
{
    void *stackdata;
    mono_threads_enter_gc_unsafe_region_unbalanced(&stackdata);
    mono_raise_exception(mono_get_exception_argument_out_of_range("_Off"));
}

/* ios_base::clear: keeps the state bits (eof 1, fail 2, bad 4, hard fail 0x10), then raises an
 * IOException when the state meets the exception mask at 8. */
__attribute__((thiscall)) void msvcp60_ios_clear(char *ios, int state, unsigned char reraise)
{
    state &= 0x17;
    *(int *)(ios + 4) = state;
    int raised = state & *(int *)(ios + 8);
    if (raised) {
        void *stackdata;
        mono_threads_enter_gc_unsafe_region_unbalanced(&stackdata);
        mono_raise_exception(mono_get_exception_io(raised & 4 ? "ios_base::badbit set"
                                                   : raised & 2 ? "ios_base::failbit set"
                                                                : "ios_base::eofbit set"));
    }
}

/* The "C" locale's classification table, a copy the caller owns (delete flag set). MSVC masks:
 * upper 1, lower 2, digit 4, space 8, punct 0x10, control 0x20, blank 0x40, hex 0x80. */
Ctypevec _Getctype(void)
{
    short *table = malloc(256 * sizeof *table);
    for (int c = 0; c < 256; c++) {
        int ascii = c < 128;
        table[c] = (ascii && isupper(c) ? 1 : 0) | (ascii && islower(c) ? 2 : 0) | (ascii && isdigit(c) ? 4 : 0) |
                   (ascii && isspace(c) ? 8 : 0) | (ascii && ispunct(c) ? 0x10 : 0) |
                   (ascii && iscntrl(c) ? 0x20 : 0) | (c == ' ' || c == '\t' ? 0x40 : 0) |
                   (ascii && isxdigit(c) ? 0x80 : 0);
    }
    Ctypevec vector = {0, 0, table, 1};
    return vector;
}

/* Case mapping by the vector's table: only letters marked upper (or lower) change. */
int msvcp60_tolower(int c, const Ctypevec *vector)
{
    return (vector->table[c & 0xff] & 1) ? c - 'A' + 'a' : c;
}

int msvcp60_toupper(int c, const Ctypevec *vector)
{
    return (vector->table[c & 0xff] & 2) ? c - 'a' + 'A' : c;
}
