/*
 * EvtanixDispatcher.c -- a small working replacement of the native dispatcher library that
 * Evtanix.UnsafeEvtanixDiapatcherMethods calls through P/Invoke; not the real library.
 *
 * Named events across processes are POSIX named semaphores ("/evx_" + name).
 * Shared regions across processes are POSIX shared memory ("/evr_" + componentGuid + instanceGuid,
 * lower-cased). A region holds a header (element count, element size) and then the elements.
 * What an element is depends on the component guid: for the struct kinds it is the struct's bytes
 * copied from *ptrs[i]; for everything else it is the pointer value itself.
 *
 * Build: gcc -shared -fPIC -O2 -o libEvtanixDispatcher.so EvtanixDispatcher.c -lpthread -lrt
 */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <semaphore.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* Longest name passed to sem_open/shm_open, leading '/' included (glibc adds "sem." for semaphores). */
#define MAX_NAME (NAME_MAX - 8)

typedef struct
{
    int64_t count;
    int64_t elementSize;
} RegionHeader;

/* ------------------------------------------------------------------ names */

/* prefix + text without '/', optionally lower-cased, cut to MAX_NAME (guid names always fit). */
static void make_name(char *out, const char *prefix, const char *a, const char *b, int lower)
{
    size_t n = strlen(prefix);
    memcpy(out, prefix, n);
    const char *parts[2] = { a ? a : "", b ? b : "" };
    for (int p = 0; p < 2; ++p)
        for (const char *s = parts[p]; *s && n < MAX_NAME; ++s)
            if (*s != '/')
                out[n++] = lower ? (char)tolower((unsigned char)*s) : *s;
    out[n] = '\0';
}

/* ----------------------------------------------------------------- events */

EXPORT void *CreateEVTANIXEvent(const char *name)
{
    char semName[MAX_NAME + 1];
    make_name(semName, "/evx_", name, NULL, 0);
    sem_unlink(semName); /* drop a stale one of that name: a created event starts unsignalled */
    sem_t *sem = sem_open(semName, O_CREAT, 0666, 0);
    if (sem == SEM_FAILED)
        sem = sem_open(semName, 0);
    return sem == SEM_FAILED ? NULL : (void *)sem;
}

EXPORT void *OpenEVTANIXEvent(const char *name)
{
    char semName[MAX_NAME + 1];
    make_name(semName, "/evx_", name, NULL, 0);
    sem_t *sem = sem_open(semName, 0);
    return sem == SEM_FAILED ? NULL : (void *)sem;
}

EXPORT void SetEVTANIXEvent(void *handle)
{
    if (handle)
        sem_post((sem_t *)handle);
}

/* Returns 1 when signalled, 0 on timeout (or a 0 handle). ULLONG_MAX waits without limit. */
EXPORT int WaitEVTANIXEvent(void *handle, unsigned long long milliseconds)
{
    if (!handle)
        return 0;
    sem_t *sem = (sem_t *)handle;
    int rc;
    if (milliseconds == ULLONG_MAX)
    {
        while ((rc = sem_wait(sem)) == -1 && errno == EINTR)
            ;
        return rc == 0;
    }

    struct timespec deadline;
    clock_gettime(CLOCK_REALTIME, &deadline);
    unsigned long long seconds = milliseconds / 1000ULL;
    if (seconds > (unsigned long long)(INT32_MAX))
        seconds = INT32_MAX;
    deadline.tv_sec += (time_t)seconds;
    deadline.tv_nsec += (long)(milliseconds % 1000ULL) * 1000000L;
    if (deadline.tv_nsec >= 1000000000L)
    {
        deadline.tv_sec += 1;
        deadline.tv_nsec -= 1000000000L;
    }
    while ((rc = sem_timedwait(sem, &deadline)) == -1 && errno == EINTR)
        ;
    return rc == 0;
}

/* Closes the handle only; the name stays until a later Create of the same name replaces it. */
EXPORT void CloseEVTANIXEvent(void *handle)
{
    if (handle)
        sem_close((sem_t *)handle);
}

/* ---------------------------------------------------------------- regions */

/* Element size for the struct kinds (sizes of the host stand-in's structs), 0 for the rest. */
static size_t struct_size(const char *componentGuid)
{
    static const struct { const char *guid; size_t size; } kinds[] = {
        { "f6dfd725-63fe-446d-a823-f1c59bbf0d4f", 112 }, /* arc launch */
        { "c5c9cfdc-4ea5-4d1c-9a26-08f530ab8fb5", 112 }, /* arc slot */
        { "4aaf45f4-f95e-43da-ab0b-d4411deebd42", 104 }, /* circle launch */
        { "def8ba58-1466-4ba9-9406-b24509a4ba4f", 104 }, /* circle slot */
        { "5bb63efe-8306-4971-93e2-ca439e3cb252", 48 },  /* line launch */
        { "8e82d2e1-7982-4384-9b79-db232e788f3c", 96 },  /* plane launch */
        { "1010897e-615e-45e9-9faa-add2c171204f", 96 },  /* plane slot */
        { "89924f94-0888-48ba-8a34-c64e8025a99d", 24 },  /* vector launch */
        { "87d844de-9f6c-488c-afc0-2df9c69efcaa", 24 },  /* vector slot */
    };
    char bare[64];
    size_t n = 0;
    for (const char *s = componentGuid ? componentGuid : ""; *s && n < sizeof bare - 1; ++s)
        if (*s != '{' && *s != '}')
            bare[n++] = (char)tolower((unsigned char)*s);
    bare[n] = '\0';
    for (size_t i = 0; i < sizeof kinds / sizeof kinds[0]; ++i)
        if (strcmp(bare, kinds[i].guid) == 0)
            return kinds[i].size;
    return 0;
}

/* Regions this process dispatched (with the dispatching thread). */
#define MAX_DISPATCHED 256
static struct { char name[MAX_NAME + 1]; pthread_t thread; int used; } dispatched[MAX_DISPATCHED];
static pthread_mutex_t regionLock = PTHREAD_MUTEX_INITIALIZER;

static void remember_dispatched(const char *name)
{
    pthread_mutex_lock(&regionLock);
    int freeSlot = -1;
    for (int i = 0; i < MAX_DISPATCHED; ++i)
    {
        if (dispatched[i].used && strcmp(dispatched[i].name, name) == 0)
        {
            dispatched[i].thread = pthread_self();
            pthread_mutex_unlock(&regionLock);
            return;
        }
        if (!dispatched[i].used && freeSlot < 0)
            freeSlot = i;
    }
    if (freeSlot >= 0)
    {
        strcpy(dispatched[freeSlot].name, name);
        dispatched[freeSlot].thread = pthread_self();
        dispatched[freeSlot].used = 1;
    }
    pthread_mutex_unlock(&regionLock);
}

EXPORT void DispatchRhinoObjects(const char *componentGuid, const char *instanceGuid, void **ptrs, int size)
{
    char name[MAX_NAME + 1];
    make_name(name, "/evr_", componentGuid, instanceGuid, 1);
    if (size < 0)
        size = 0;

    size_t structSize = struct_size(componentGuid);
    size_t elementSize = structSize ? structSize : sizeof(void *);
    size_t total = sizeof(RegionHeader) + (size_t)size * elementSize;

    int fd = shm_open(name, O_CREAT | O_RDWR, 0666);
    if (fd < 0)
        return;
    if (ftruncate(fd, (off_t)total) != 0)
    {
        close(fd);
        return;
    }
    unsigned char *map = mmap(NULL, total, PROT_READ | PROT_WRITE, MAP_SHARED, fd, 0);
    close(fd);
    if (map == MAP_FAILED)
        return;

    RegionHeader header = { size, (int64_t)elementSize };
    memcpy(map, &header, sizeof header);
    unsigned char *data = map + sizeof header;
    for (int i = 0; i < size; ++i)
    {
        void *p = ptrs ? ptrs[i] : NULL;
        unsigned char *element = data + (size_t)i * elementSize;
        if (structSize == 0)
            memcpy(element, &p, sizeof p);
        else if (p)
            memcpy(element, p, structSize);
        else
            memset(element, 0, structSize);
    }
    munmap(map, total);
    remember_dispatched(name);
}

/* A new malloc'd buffer of `size` elements from the region, or NULL when there is no such region. */
EXPORT void *ReceiveRhinoObject(const char *componentGuid, const char *instanceGuid, int size)
{
    char name[MAX_NAME + 1];
    make_name(name, "/evr_", componentGuid, instanceGuid, 1);
    if (size < 0)
        size = 0;

    int fd = shm_open(name, O_RDONLY, 0);
    if (fd < 0)
        return NULL;
    struct stat st;
    if (fstat(fd, &st) != 0 || (size_t)st.st_size < sizeof(RegionHeader))
    {
        close(fd);
        return NULL;
    }
    size_t mapped = (size_t)st.st_size;
    unsigned char *map = mmap(NULL, mapped, PROT_READ, MAP_SHARED, fd, 0);
    close(fd);
    if (map == MAP_FAILED)
        return NULL;

    RegionHeader header;
    memcpy(&header, map, sizeof header);
    size_t elementSize = header.elementSize > 0 ? (size_t)header.elementSize : sizeof(void *);
    size_t stored = header.count > 0 ? (size_t)header.count : 0;
    size_t fits = (mapped - sizeof header) / elementSize;
    if (stored > fits)
        stored = fits;

    size_t want = (size_t)size;
    size_t bytes = want * elementSize;
    unsigned char *buffer = calloc(1, bytes ? bytes : 1);
    if (buffer)
        memcpy(buffer, map + sizeof header, (want < stored ? want : stored) * elementSize);
    munmap(map, mapped);
    return buffer;
}

EXPORT void FreeRhinoObjectHandler(void *buffer)
{
    free(buffer);
}

/*
 * Drops the receiver's hold on the region last received: Receive copied it and unmapped it at once,
 * so nothing is left. The region itself stays the dispatcher's to drop (FreeRhinoDispatcherObject),
 * so that a card solved twice for one message reads it twice.
 */
EXPORT void FreeRhinoReceiverObject(void)
{
}

/*
 * Unlinks the regions the calling thread dispatched; when it dispatched none, every region this
 * process dispatched. (So one card freeing after its wait does not pull away another card's
 * region that the reader has not opened yet.)
 */
EXPORT void FreeRhinoDispatcherObject(void)
{
    pthread_mutex_lock(&regionLock);
    pthread_t self = pthread_self();
    int mine = 0;
    for (int i = 0; i < MAX_DISPATCHED; ++i)
        if (dispatched[i].used && pthread_equal(dispatched[i].thread, self))
            mine = 1;
    for (int i = 0; i < MAX_DISPATCHED; ++i)
        if (dispatched[i].used && (!mine || pthread_equal(dispatched[i].thread, self)))
        {
            shm_unlink(dispatched[i].name);
            dispatched[i].used = 0;
        }
    pthread_mutex_unlock(&regionLock);
}
