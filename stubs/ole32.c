/* Stand-in for OLE32.DLL on Linux: the COM task allocator, on the C heap. */
#include <stdlib.h>

void *CoTaskMemAlloc(size_t size) { return malloc(size); }

void *CoTaskMemRealloc(void *block, size_t size) { return realloc(block, size); }

void CoTaskMemFree(void *block) { free(block); }
