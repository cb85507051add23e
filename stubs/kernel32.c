/* Stand-in for KERNEL32.DLL on Linux: the entries that Module calls, doing the real work.
 * Critical sections are recursive pthread mutexes (24 bytes on x86, as _RTL_CRITICAL_SECTION);
 * the ANSI code page is ISO-8859-1, one byte to one UTF-16 unit. */
#include <pthread.h>
#include <stdint.h>
#include <string.h>

_Static_assert(sizeof(pthread_mutex_t) == 24, "a critical section holds a pthread mutex");

#define ERROR_INSUFFICIENT_BUFFER 122

static __thread unsigned last_error;

unsigned GetLastError(void) { return last_error; }

void SetLastError(unsigned error) { last_error = error; }

long InterlockedIncrement(long *value) { return __atomic_add_fetch(value, 1, __ATOMIC_SEQ_CST); }

long InterlockedDecrement(long *value) { return __atomic_sub_fetch(value, 1, __ATOMIC_SEQ_CST); }

long InterlockedExchange(long *target, long value) { return __atomic_exchange_n(target, value, __ATOMIC_SEQ_CST); }

void InitializeCriticalSection(pthread_mutex_t *section)
{
    pthread_mutexattr_t attributes;
    pthread_mutexattr_init(&attributes);
    pthread_mutexattr_settype(&attributes, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(section, &attributes);
    pthread_mutexattr_destroy(&attributes);
}

void EnterCriticalSection(pthread_mutex_t *section) { pthread_mutex_lock(section); }

void LeaveCriticalSection(pthread_mutex_t *section) { pthread_mutex_unlock(section); }

void DeleteCriticalSection(pthread_mutex_t *section) { pthread_mutex_destroy(section); }

int lstrlenA(const char *text) { return text ? (int)strlen(text) : 0; }

/* A length of -1 converts through the terminator. A zero-sized destination asks for the size
 * needed; one that is too small fails with ERROR_INSUFFICIENT_BUFFER and is left as it was. */
int MultiByteToWideChar(unsigned codePage, unsigned flags, const char *source, int sourceLength,
                        uint16_t *destination, int destinationLength)
{
    if (sourceLength < 0)
        sourceLength = (int)strlen(source) + 1;
    if (destinationLength == 0)
        return sourceLength;
    if (destinationLength < sourceLength) {
        SetLastError(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    for (int i = 0; i < sourceLength; i++)
        destination[i] = (unsigned char)source[i];
    return sourceLength;
}

/* Units above 255 have no byte in the code page: they become the default character ('?'). */
int WideCharToMultiByte(unsigned codePage, unsigned flags, const uint16_t *source, int sourceLength,
                        char *destination, int destinationLength, const char *defaultChar,
                        int *usedDefaultChar)
{
    if (sourceLength < 0)
        for (sourceLength = 0; source[sourceLength++] != 0;)
            ;
    if (usedDefaultChar)
        *usedDefaultChar = 0;
    if (destinationLength == 0)
        return sourceLength;
    if (destinationLength < sourceLength) {
        SetLastError(ERROR_INSUFFICIENT_BUFFER);
        return 0;
    }
    for (int i = 0; i < sourceLength; i++) {
        if (source[i] > 255) {
            destination[i] = defaultChar ? *defaultChar : '?';
            if (usedDefaultChar)
                *usedDefaultChar = 1;
        } else {
            destination[i] = (char)source[i];
        }
    }
    return sourceLength;
}
