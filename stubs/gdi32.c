/* Stand-in for GDI32.DLL on Linux: memory DCs and DIB sections in a table of live handles.
 * A handle is its slot number plus one; nothing is drawn, as there is no display here. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define HANDLES 256

void SetLastError(unsigned error);

enum kind { FREE, DC, BITMAP };
static struct { enum kind kind; void *bits; } objects[HANDLES];
static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;

static uintptr_t add(enum kind kind, void *bits)
{
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < HANDLES; i++) {
        if (objects[i].kind == FREE) {
            objects[i].kind = kind;
            objects[i].bits = bits;
            pthread_mutex_unlock(&table_lock);
            return i + 1;
        }
    }
    pthread_mutex_unlock(&table_lock);
    return 0;
}

/* Frees a live handle of the given kind; anything else fails with ERROR_INVALID_HANDLE. */
static int release(uintptr_t handle, enum kind kind)
{
    pthread_mutex_lock(&table_lock);
    int live = handle >= 1 && handle <= HANDLES && objects[handle - 1].kind == kind;
    if (live) {
        free(objects[handle - 1].bits);
        objects[handle - 1].kind = FREE;
        objects[handle - 1].bits = NULL;
    }
    pthread_mutex_unlock(&table_lock);
    if (!live)
        SetLastError(ERROR_INVALID_HANDLE);
    return live;
}

void *CreateCompatibleDC(void *dc) { return (void *)add(DC, NULL); }

int DeleteDC(void *dc) { return release((uintptr_t)dc, DC); }

int DeleteObject(void *object) { return release((uintptr_t)object, BITMAP); }

/* Reads width (4), height (8) and bit count (14) of the BITMAPINFOHEADER; rows are padded to
 * 4 bytes. The pixels are zeroed and handed back through bits. */
void *CreateDIBSection(void *dc, const uint8_t *info, unsigned usage, void **bits, void *section,
                       unsigned offset)
{
    int32_t width = *(const int32_t *)(info + 4);
    int32_t height = *(const int32_t *)(info + 8);
    uint16_t bitCount = *(const uint16_t *)(info + 14);
    if (bits)
        *bits = NULL;
    if (width <= 0 || height == 0 || bitCount == 0) {
        SetLastError(ERROR_INVALID_PARAMETER);
        return NULL;
    }
    size_t stride = ((size_t)width * bitCount + 31) / 32 * 4;
    void *pixels = calloc(stride, (size_t)abs(height));
    uintptr_t handle = pixels ? add(BITMAP, pixels) : 0;
    if (handle == 0) {
        free(pixels);
        return NULL;
    }
    if (bits)
        *bits = pixels;
    return (void *)handle;
}
