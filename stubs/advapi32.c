/* Stand-in for ADVAPI32.DLL on Linux: a registry kept in memory for the life of the process.
 * Keys are a tree under the four predefined roots; names compare without case. An opened key
 * is a handle, its slot number plus one. Errors are the Windows codes the calls return. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ROOT 0x80000000u
#define ROOTS 4
#define HANDLES 256

struct value {
    char *name;
    unsigned type, size;
    uint8_t *data;
    struct value *next;
};

struct key {
    char *name;
    struct key *parent, *children, *next;
    struct value *values;
};

static struct key roots[ROOTS];
static struct key *handles[HANDLES];
static pthread_mutex_t registry_lock = PTHREAD_MUTEX_INITIALIZER;

static struct key *lookup(uintptr_t handle)
{
    if (handle >= ROOT && handle < ROOT + ROOTS)
        return &roots[handle - ROOT];
    if (handle >= 1 && handle <= HANDLES)
        return handles[handle - 1];
    return NULL;
}

static struct key *child(struct key *key, const char *name, size_t length)
{
    for (struct key *c = key->children; c; c = c->next)
        if (strlen(c->name) == length && strncasecmp(c->name, name, length) == 0)
            return c;
    return NULL;
}

/* Walks the path below key one name at a time, making what is missing when create is set. */
static struct key *walk(struct key *key, const char *path, int create, int *created)
{
    while (key && path && *path) {
        size_t length = strcspn(path, "\\");
        struct key *next = child(key, path, length);
        if (!next && create) {
            next = calloc(1, sizeof *next);
            next->name = strndup(path, length);
            next->parent = key;
            next->next = key->children;
            key->children = next;
            *created = 1;
        }
        key = next;
        path += length + (path[length] == '\\');
    }
    return key;
}

static long open_key(uintptr_t parent, const char *path, int create, void **result, unsigned *disposition)
{
    int created = 0;
    pthread_mutex_lock(&registry_lock);
    struct key *base = lookup(parent);
    struct key *key = base ? walk(base, path, create, &created) : NULL;
    long error = !base ? ERROR_INVALID_HANDLE : !key ? ERROR_FILE_NOT_FOUND : ERROR_NOT_ENOUGH_MEMORY;
    for (int i = 0; key && i < HANDLES; i++) {
        if (!handles[i]) {
            handles[i] = key;
            *result = (void *)(uintptr_t)(i + 1);
            error = 0;
            break;
        }
    }
    pthread_mutex_unlock(&registry_lock);
    if (disposition)
        *disposition = created ? 1 : 2; /* REG_CREATED_NEW_KEY, REG_OPENED_EXISTING_KEY */
    return error;
}

long RegCreateKeyExA(void *parent, const char *path, unsigned reserved, char *className, unsigned options,
                     unsigned access, void *security, void **result, unsigned *disposition)
{
    return open_key((uintptr_t)parent, path, 1, result, disposition);
}

long RegOpenKeyExA(void *parent, const char *path, unsigned options, unsigned access, void **result)
{
    return open_key((uintptr_t)parent, path, 0, result, NULL);
}

long RegCloseKey(void *handle)
{
    uintptr_t h = (uintptr_t)handle;
    if (h >= ROOT && h < ROOT + ROOTS)
        return 0;
    if (h < 1 || h > HANDLES || !handles[h - 1])
        return ERROR_INVALID_HANDLE;
    handles[h - 1] = NULL;
    return 0;
}

static struct value **find_value(struct key *key, const char *name)
{
    struct value **v = &key->values;
    while (*v && strcasecmp((*v)->name, name ? name : "") != 0)
        v = &(*v)->next;
    return v;
}

static void free_value(struct value *value)
{
    free(value->name);
    free(value->data);
    free(value);
}

long RegSetValueExA(void *handle, const char *name, unsigned reserved, unsigned type, const uint8_t *data,
                    unsigned size)
{
    pthread_mutex_lock(&registry_lock);
    struct key *key = lookup((uintptr_t)handle);
    long error = key ? 0 : ERROR_INVALID_HANDLE;
    if (key) {
        struct value **slot = find_value(key, name);
        if (!*slot) {
            *slot = calloc(1, sizeof **slot);
            (*slot)->name = strdup(name ? name : "");
        }
        free((*slot)->data);
        (*slot)->data = malloc(size ? size : 1);
        memcpy((*slot)->data, data, size);
        (*slot)->type = type;
        (*slot)->size = size;
    }
    pthread_mutex_unlock(&registry_lock);
    return error;
}

long RegDeleteValueA(void *handle, const char *name)
{
    pthread_mutex_lock(&registry_lock);
    struct key *key = lookup((uintptr_t)handle);
    long error = key ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_HANDLE;
    struct value **slot = key ? find_value(key, name) : NULL;
    if (slot && *slot) {
        struct value *gone = *slot;
        *slot = gone->next;
        free_value(gone);
        error = 0;
    }
    pthread_mutex_unlock(&registry_lock);
    return error;
}

/* As on Windows, a key that still has subkeys is not deleted. Handles still open on the key
 * become invalid. */
long RegDeleteKeyA(void *parent, const char *path)
{
    int created = 0;
    pthread_mutex_lock(&registry_lock);
    struct key *base = lookup((uintptr_t)parent);
    struct key *key = base && path && *path ? walk(base, path, 0, &created) : NULL;
    long error = !base ? ERROR_INVALID_HANDLE : !key ? ERROR_FILE_NOT_FOUND : key->children ? ERROR_ACCESS_DENIED : 0;
    if (error == 0) {
        struct key **link = &key->parent->children;
        while (*link != key)
            link = &(*link)->next;
        *link = key->next;
        for (int i = 0; i < HANDLES; i++)
            if (handles[i] == key)
                handles[i] = NULL;
        while (key->values) {
            struct value *gone = key->values;
            key->values = gone->next;
            free_value(gone);
        }
        free(key->name);
        free(key);
    }
    pthread_mutex_unlock(&registry_lock);
    return error;
}

/* Counts the subkeys and values, with the longest subkey name, value name and value data. */
long RegQueryInfoKeyA(void *handle, char *className, unsigned *classLength, unsigned *reserved, unsigned *subKeys,
                      unsigned *maxSubKeyLength, unsigned *maxClassLength, unsigned *values,
                      unsigned *maxValueNameLength, unsigned *maxValueLength, unsigned *securityDescriptor,
                      void *lastWriteTime)
{
    unsigned counts[5] = {0};
    pthread_mutex_lock(&registry_lock);
    struct key *key = lookup((uintptr_t)handle);
    for (struct key *c = key ? key->children : NULL; c; c = c->next) {
        counts[0]++;
        if (strlen(c->name) > counts[1])
            counts[1] = strlen(c->name);
    }
    for (struct value *v = key ? key->values : NULL; v; v = v->next) {
        counts[2]++;
        if (strlen(v->name) > counts[3])
            counts[3] = strlen(v->name);
        if (v->size > counts[4])
            counts[4] = v->size;
    }
    pthread_mutex_unlock(&registry_lock);
    if (!key)
        return ERROR_INVALID_HANDLE;
    unsigned *out[5] = {subKeys, maxSubKeyLength, values, maxValueNameLength, maxValueLength};
    for (int i = 0; i < 5; i++)
        if (out[i])
            *out[i] = counts[i];
    if (classLength)
        *classLength = 0;
    if (maxClassLength)
        *maxClassLength = 0;
    return 0;
}
