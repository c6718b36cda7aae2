/* Stands in for kernel32.dll and mpr.dll on non-Windows hosts: the calls MilaNex.Core's Native
 * class makes, mapped to this library by MilaNex.Core.dll.config and done with POSIX calls.
 * A file handle is the plain file descriptor. Mono disposes a SafeFileHandle through its own
 * file table, which never saw these descriptors, so Dispose does not close them: each CreateFile
 * leaks one descriptor until the process ends, and a deleted file's space is only given back
 * then. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/statvfs.h>
#include <unistd.h>

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define CREATE_NEW 1
#define CREATE_ALWAYS 2
#define FILE_FLAG_NO_BUFFERING 0x20000000u
#define FILE_FLAG_DELETE_ON_CLOSE 0x04000000u

typedef struct {
    uintptr_t Internal, InternalHigh;
    uint32_t Offset, OffsetHigh;
    void *hEvent;
} OVERLAPPED;

/* Mono saves errno as the last error after a SetLastError call, so errno carries the Win32 code. */
static int win32(int e)
{
    switch (e) {
    case ENOENT: return 2;          /* ERROR_FILE_NOT_FOUND */
    case ENOTDIR: return 3;         /* ERROR_PATH_NOT_FOUND */
    case EACCES: case EPERM: return 5; /* ERROR_ACCESS_DENIED */
    case EBADF: return 6;           /* ERROR_INVALID_HANDLE */
    case ENOMEM: return 8;          /* ERROR_NOT_ENOUGH_MEMORY */
    case EEXIST: return 80;         /* ERROR_FILE_EXISTS */
    case ENOSPC: return 112;        /* ERROR_DISK_FULL */
    default: return 31;             /* ERROR_GEN_FAILURE */
    }
}

static int fail(int err)
{
    errno = err;
    return 0;
}

/* CharSet.Unicode imports go by their W names, which Mono looks up first, as kernel32 has them.
 * Their strings arrive as UTF-16, while wchar_t is 4 bytes here, so they are converted by hand;
 * backslashes become slashes, as MONO_IOMAP does for managed paths. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

intptr_t CreateFileW(const uint16_t *name, uint32_t rights, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, intptr_t template)
{
    char *path = utf8(name);
    int o = (rights & GENERIC_WRITE) ? ((rights & GENERIC_READ) ? O_RDWR : O_WRONLY) : O_RDONLY;
    if (disposition == CREATE_NEW) o |= O_CREAT | O_EXCL;
    else if (disposition == CREATE_ALWAYS) o |= O_CREAT | O_TRUNC;
    int fd = -1;
    /* Unbuffered I/O is O_DIRECT where the file system takes it, plain I/O where it does not. */
    if (flags & FILE_FLAG_NO_BUFFERING) fd = open(path, o | O_DIRECT, 0666);
    if (fd < 0 && (!(flags & FILE_FLAG_NO_BUFFERING) || errno == EINVAL)) fd = open(path, o, 0666);
    int err = fd < 0 ? win32(errno) : 0;
    /* The name goes at once; the open descriptor keeps the data, so no temporary file stays. */
    if (fd >= 0 && (flags & FILE_FLAG_DELETE_ON_CLOSE)) unlink(path);
    char *slash = strrchr(path, '/');
    if (err == 2 && slash && slash != path) {
        *slash = 0;
        if (access(path, F_OK) != 0) err = 3;  /* the folder is missing, not just the file */
    }
    free(path);
    if (fd < 0) fail(err);
    return fd;
}

/* Overlapped requests complete at once: Internal keeps the Win32 error (not an NTSTATUS) and
 * InternalHigh the byte count, which GetOverlappedResult hands back. */
static int complete(ssize_t r, int *done, OVERLAPPED *ov, int err)
{
    if (r < 0) err = win32(errno);
    *done = r < 0 ? 0 : (int)r;
    if (ov) { ov->Internal = err; ov->InternalHigh = *done; }
    return err ? fail(err) : 1;
}

static off_t offset(const OVERLAPPED *ov)
{
    return (off_t)ov->OffsetHigh << 32 | ov->Offset;
}

int ReadFile(intptr_t h, void *buffer, int toRead, int *got, OVERLAPPED *ov)
{
    ssize_t r = ov ? pread(h, buffer, toRead, offset(ov)) : read(h, buffer, toRead);
    /* Like Windows, an overlapped read at the end of the file fails with ERROR_HANDLE_EOF. */
    return complete(r, got, ov, ov && r == 0 ? 38 : 0);
}

int WriteFile(intptr_t h, const void *buffer, int toWrite, int *written, OVERLAPPED *ov)
{
    return complete(ov ? pwrite(h, buffer, toWrite, offset(ov)) : write(h, buffer, toWrite), written, ov, 0);
}

int GetOverlappedResult(intptr_t h, OVERLAPPED *ov, int *transferred, int wait)
{
    *transferred = (int)ov->InternalHigh;
    return ov->Internal ? fail((int)ov->Internal) : 1;
}

/* FILE_BEGIN, FILE_CURRENT and FILE_END have the values of SEEK_SET, SEEK_CUR and SEEK_END. */
int SetFilePointerEx(intptr_t h, int64_t distance, int64_t *newPos, uint32_t method)
{
    off_t p = lseek(h, distance, method);
    if (p < 0) return fail(win32(errno));
    *newPos = p;
    return 1;
}

int SetEndOfFile(intptr_t h)
{
    off_t p = lseek(h, 0, SEEK_CUR);
    return p >= 0 && ftruncate(h, p) == 0 ? 1 : fail(win32(errno));
}

/* Requests complete at once, so an event is never waited on and only needs a distinct handle. */
void *CreateEvent(void *security, int manualReset, int initialState, const char *name)
{
    return malloc(1);
}

int ResetEvent(void *h)
{
    return 1;
}

int CloseHandle(void *h)
{
    free(h);
    return 1;
}

/* The region's size sits in an extra page in front of it, because MEM_RELEASE passes size 0. */
void *VirtualAlloc(void *address, size_t size, uint32_t type, uint32_t protect)
{
    size_t page = sysconf(_SC_PAGESIZE);
    char *p = mmap(NULL, size + page, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    if (p == MAP_FAILED) {
        fail(8);  /* ERROR_NOT_ENOUGH_MEMORY */
        return NULL;
    }
    *(size_t *)p = size + page;
    return p + page;
}

int VirtualFree(void *address, size_t size, uint32_t type)
{
    char *p = (char *)address - sysconf(_SC_PAGESIZE);
    return munmap(p, *(size_t *)p) == 0 ? 1 : fail(win32(errno));
}

int GetDiskFreeSpaceExW(const uint16_t *dir, uint64_t *freeToCaller, uint64_t *total, uint64_t *totalFree)
{
    char *path = utf8(dir);
    struct statvfs s;
    int r = statvfs(path, &s);
    int err = win32(errno);
    free(path);
    if (r != 0) return fail(err);
    *freeToCaller = (uint64_t)s.f_bavail * s.f_frsize;
    *total = (uint64_t)s.f_blocks * s.f_frsize;
    *totalFree = (uint64_t)s.f_bfree * s.f_frsize;
    return 1;
}

/* Linux maps no drive letters. */
int WNetGetConnectionW(const uint16_t *localName, uint16_t *remoteName, int *length)
{
    return 2250;  /* ERROR_NOT_CONNECTED */
}
