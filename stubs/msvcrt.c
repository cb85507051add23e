/* Stand-in for msvcrt.dll on Linux: the entries whose MSVC meaning differs from libc's (the rest
 * of msvcrt.dll stays mapped onto libc by Mono). A FILE has the MSVC _iobuf layout, because
 * Module points a filebuf at its buffer pointer and count: it is read through a POSIX
 * descriptor, and fgetc takes from its buffer while the count lasts, as MSVC's does. */
#define _TIME_BITS 64
#define _FILE_OFFSET_BITS 64
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

#define _IOREAD 0x1
#define _IOWRT 0x2
#define _IONBF 0x4
#define _IOMYBUF 0x8
#define _IOEOF 0x10
#define _IOERR 0x20
#define _IOLBF 0x40
#define _IORW 0x80
#define BUFFER_SIZE 4096

typedef struct {
    char *_ptr;
    int _cnt;
    char *_base;
    int _flag;
    int _file;
    int _charbuf;
    int _bufsiz;
    char *_tmpfname;
} iobuf;

_Static_assert(sizeof(iobuf) == 32, "the MSVC FILE is 32 bytes");

void *msvcrt_new(size_t size) { return malloc(size); }

void msvcrt_delete(void *block) { free(block); }

/* As MSVC's: times before 1970 or after 3000-12-31 23:59:59 have no local time. */
struct tm *msvcrt_localtime64(const int64_t *time)
{
    static __thread struct tm local;
    time_t t = (time_t)*time;
    if (*time < 0 || *time > 32535215999LL)
        return NULL;
    return localtime_r(&t, &local);
}

/* ios_base::openmode: in 0x01, out 0x02, app 0x08, trunc 0x10. */
iobuf *FileOpen(const char *name, int mode)
{
    int flags = (mode & 3) == 3 ? O_RDWR : (mode & 2) ? O_WRONLY | O_CREAT : O_RDONLY;
    if ((mode & 2) && !(mode & 1))
        flags |= (mode & 8) ? O_APPEND : O_TRUNC;
    int fd = open(name, flags, 0666);
    if (fd < 0)
        return NULL;
    iobuf *file = calloc(1, sizeof *file);
    file->_file = fd;
    file->_flag = (mode & 3) == 3 ? _IORW : (mode & 2) ? _IOWRT : _IOREAD;
    return file;
}

/* Refills the buffer (made on first use) and takes its first byte, or -1 at the end. */
static int fill(iobuf *file)
{
    if (!file->_base) {
        file->_base = (file->_flag & _IONBF) ? NULL : malloc(BUFFER_SIZE);
        if (file->_base) {
            file->_flag |= _IOMYBUF;
            file->_bufsiz = BUFFER_SIZE;
        } else {
            file->_base = (char *)&file->_charbuf;
            file->_bufsiz = 1;
        }
    }
    ssize_t count = read(file->_file, file->_base, file->_bufsiz);
    if (count <= 0) {
        file->_flag |= count == 0 ? _IOEOF : _IOERR;
        file->_cnt = 0;
        file->_ptr = file->_base;
        return -1;
    }
    file->_cnt = (int)count - 1;
    file->_ptr = file->_base + 1;
    return (unsigned char)file->_base[0];
}

int msvcrt_fgetc(iobuf *file) { return --file->_cnt >= 0 ? (unsigned char)*file->_ptr++ : fill(file); }

/* MSVC modes: 0 full, 0x40 line, 4 none. A buffered mode needs a size of at least 2; without a
 * buffer of the caller's one is allocated. Bytes already buffered are dropped. */
int msvcrt_setvbuf(iobuf *file, char *buffer, int mode, size_t size)
{
    if ((mode != 0 && mode != _IOLBF && mode != _IONBF) || (mode != _IONBF && (size < 2 || size > INT32_MAX)))
        return -1;
    if (file->_flag & _IOMYBUF)
        free(file->_base);
    file->_flag &= ~(_IOMYBUF | _IONBF | _IOLBF);
    if (mode == _IONBF) {
        file->_flag |= _IONBF;
        buffer = (char *)&file->_charbuf;
        size = 1;
    } else if (!buffer) {
        if (!(buffer = malloc(size)))
            return -1;
        file->_flag |= _IOMYBUF | mode;
    } else {
        file->_flag |= mode;
    }
    file->_base = file->_ptr = buffer;
    file->_bufsiz = (int)size;
    file->_cnt = 0;
    return 0;
}

int msvcrt_fclose(iobuf *file)
{
    int result = close(file->_file);
    if (file->_flag & _IOMYBUF)
        free(file->_base);
    free(file);
    return result == 0 ? 0 : -1;
}
