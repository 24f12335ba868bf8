/* Stand-in for Windows' Kernel32.dll off Windows, with only the functions CWin32 imports. Named objects
   live in POSIX shared memory. A handle holds a shared flock on its object, which ends with its process;
   a name that no handle holds is free. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define GRANULARITY 65536
typedef struct { pthread_mutex_t lock; pthread_cond_t changed; int manual, state; } Event;
typedef struct { int fd; Event *event; char name[256]; } Handle;

unsigned GetLastError(void) { return errno; }

static int lockAll(void) {
    int all = shm_open("/k32", O_RDWR | O_CREAT, 0666);
    flock(all, LOCK_EX);
    return all;
}

/* Opens the object NAME (size 0), or creates it unless it exists; maps an event into h->event. */
static Handle *object(const char *name, off_t size, int event, int manual, int state) {
    Handle *h = calloc(1, sizeof *h);
    int all = lockAll(), fresh;
    if (name) snprintf(h->name, sizeof h->name, "/k32.%s", name);
    h->fd = name ? shm_open(h->name, O_RDWR | (size ? O_CREAT : 0), 0666) : memfd_create("k32", 0);
    fresh = h->fd >= 0 && flock(h->fd, LOCK_EX | LOCK_NB) == 0;
    if (h->fd < 0 || (!size && fresh)) {
        close(h->fd);
        free(h);
        close(all);
        return errno = 2, NULL;
    }
    if (fresh) {
        ftruncate(h->fd, 0);
        ftruncate(h->fd, size);
    }
    if (event) h->event = mmap(NULL, sizeof(Event), PROT_READ | PROT_WRITE, MAP_SHARED, h->fd, 0);
    if (event && fresh) {
        pthread_mutexattr_t ma;
        pthread_condattr_t ca;
        pthread_mutexattr_init(&ma);
        pthread_mutexattr_setpshared(&ma, PTHREAD_PROCESS_SHARED);
        pthread_condattr_init(&ca);
        pthread_condattr_setpshared(&ca, PTHREAD_PROCESS_SHARED);
        pthread_mutex_init(&h->event->lock, &ma);
        pthread_cond_init(&h->event->changed, &ca);
        h->event->manual = manual;
        h->event->state = state;
    }
    flock(h->fd, LOCK_SH);
    close(all);
    errno = size && !fresh ? 183 : 0;
    return h;
}

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name) {
    return object(name, sizeof(Event), 1, manualReset, initialState);
}

void *OpenEvent(unsigned access, int inherit, const char *name) { return object(name, 0, 1, 0, 0); }

static int put(Handle *h, int state) {
    pthread_mutex_lock(&h->event->lock);
    h->event->state = state;
    pthread_cond_broadcast(&h->event->changed);
    return !pthread_mutex_unlock(&h->event->lock);
}

int SetEvent(Handle *h) { return put(h, 1); }

int ResetEvent(Handle *h) { return put(h, 0); }

unsigned WaitForSingleObject(Handle *h, int ms) {
    if (!h) return errno = 6, 0xFFFFFFFF;
    Event *e = h->event;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    long ns = until.tv_nsec + ms % 1000 * 1000000L;
    until.tv_sec += ms / 1000 + ns / 1000000000;
    until.tv_nsec = ns % 1000000000;
    pthread_mutex_lock(&e->lock);
    while (!e->state && !(ms < 0 ? pthread_cond_wait(&e->changed, &e->lock)
                                 : pthread_cond_timedwait(&e->changed, &e->lock, &until)));
    unsigned result = e->state ? 0 : 0x102;
    if (!e->manual) e->state = 0;
    pthread_mutex_unlock(&e->lock);
    return result;
}

int CloseHandle(Handle *h) {
    if (!h) return errno = 6, 0;
    int all = lockAll();
    if (*h->name && flock(h->fd, LOCK_EX | LOCK_NB) == 0) shm_unlink(h->name);
    close(all);
    if (h->event) munmap(h->event, sizeof(Event));
    close(h->fd);
    free(h);
    return 1;
}

void *CreateFileMapping(void *file, void *attributes, unsigned protect, unsigned high, unsigned low, const char *name) {
    off_t size = (off_t)high << 32 | low;
    if (file != (void *)-1 || !size) return errno = size ? 6 : 87, NULL;
    return object(name, size, 0, 0, 0);
}

/* A view follows one unused granule that holds its length, for UnmapViewOfFile. */
void *MapViewOfFile(Handle *h, unsigned access, unsigned high, unsigned low, unsigned count) {
    struct stat s;
    off_t offset = (off_t)high << 32 | low, length;
    fstat(h->fd, &s);
    length = count ? count : s.st_size - offset;
    char *base = MAP_FAILED;
    if (offset % GRANULARITY == 0 && length > 0 && offset + length <= s.st_size)
        base = mmap(NULL, GRANULARITY + length, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (base == MAP_FAILED || mmap(base + GRANULARITY, length, access & 2 ? PROT_READ | PROT_WRITE : PROT_READ,
                                   MAP_SHARED | MAP_FIXED, h->fd, offset) == MAP_FAILED)
        return errno = 87, NULL;
    *(off_t *)base = length;
    return base + GRANULARITY;
}

int UnmapViewOfFile(char *view) {
    return !munmap(view - GRANULARITY, GRANULARITY + *(off_t *)(view - GRANULARITY));
}
