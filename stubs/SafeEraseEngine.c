/*
 * Stand-in for the native SafeErase erase engine (libSafeEraseEngine.so), which can't be had here.
 * It works below the folder named by SAFEERASE_STUB_ROOT: the recycle bin of the user with SID s is
 * RecycleBin/<s>/, disk N is Disk<N>/, its region M the raw image Disk<N>/Region<M>.img and the
 * folder Disk<N>/Region<M>/ for the file system on it. Strings cross as UTF-16, as on Windows.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include "utf16.h"

extern char **environ;

typedef int (*CALLBACK)(void *);
typedef int (*PROMPTCB)(void *);
typedef void (*INVALIDCB)(void *);
typedef int (*LOGCB)(const WCH *);

enum { MAXP = 260, BLOCK = 4096, CHUNK = 65536, MAXITEMS = 1024 };
enum { FREESPACE_CAP = 1 << 20 }; /* the most free space that one wipe fills */
enum { RETRY, SKIP, QUIT };
enum { ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5 };

typedef struct {
    WCH szItemName[MAXP];
    int iItemCurr, iItemTotal, iPassCurr, iPassTotal, iProgress, bIsItemFound, bIsItemDone, bIsErrorOccurred;
    uint32_t dwWin32Error;
    int bIsItemErase;
    int64_t llItemDoneSize, llTotalBytesA;
    int eProcessStep, bCheckForCancelOnly, bIsStepChange, iTimeRemain;
} LISTCB;

typedef struct {
    int64_t llBytesDone, llBytesTotal;
    uint32_t dwDiskId, dwRegionNumber;
    int iPassCurr, iPassTotal, iProgress, bIsErrorOccurred;
    uint32_t dwWin32Error;
} DISKCB;

typedef struct {
    int64_t llFSRecordTotal, llClusterTipFileCurr, llClusterTipFileTotal, llFreeClusterTotalBytesE,
        llFreeFSRecordCurr, llFreeFSRecordTotal, llFreeFSTotalBytesE, llFreeSpaceClusterCurr,
        llFreeSpaceClusterTotal, llTotalBytesA, llTotalBytesE;
    uint32_t dwWin32Error;
    int iProgress, iPassCurr, iPassTotal, iDiskId, iRegionId, eProcessStep, bIsStepChange, iTimeRemain,
        bCheckForCancelOnly, bIsErrorOccurred;
    uint32_t dwSeError;
    WCH szClusterTipFileName[MAXP];
} FREECB;

typedef struct { uint64_t ullFoundCount; int iProgress; WCH szFilename[MAXP]; } ANALYZECB;
typedef struct { uint32_t dwWin32Error; WCH szItemName[MAXP]; } PROMPTDATA;
typedef struct { WCH expression[MAXP], function[MAXP], file[MAXP]; uint32_t line; } INVALIDDATA;

typedef struct {
    uint32_t dwDiskId, dwRegionNumber;
    int sem, bAnalyzeOnly, bIsDoClusterTips, bIsDoFreeSpace, bIsDoFsRecords;
    CALLBACK cb;
} FREEPARAM;

/* A running job: its callback and the record it hands over, with that record's pass, progress and bytes done. */
typedef struct {
    CALLBACK cb;
    void *data;
    int *pass, *progress;
    int64_t *done;
    int sem, analyze;
    int64_t last;
} JOB;

static PROMPTCB prompt;
static INVALIDCB invalid;
static int interval;

/* Passes of each erase method: one pass of zeros, one random pass, DoD 5220.22-M, Gutmann. */
static const int passes[] = { 1, 1, 3, 35 };
static const unsigned char gutmann[27][3] = {
    { 0x55, 0x55, 0x55 }, { 0xAA, 0xAA, 0xAA }, { 0x92, 0x49, 0x24 }, { 0x49, 0x24, 0x92 }, { 0x24, 0x92, 0x49 },
    { 0x00, 0x00, 0x00 }, { 0x11, 0x11, 0x11 }, { 0x22, 0x22, 0x22 }, { 0x33, 0x33, 0x33 }, { 0x44, 0x44, 0x44 },
    { 0x55, 0x55, 0x55 }, { 0x66, 0x66, 0x66 }, { 0x77, 0x77, 0x77 }, { 0x88, 0x88, 0x88 }, { 0x99, 0x99, 0x99 },
    { 0xAA, 0xAA, 0xAA }, { 0xBB, 0xBB, 0xBB }, { 0xCC, 0xCC, 0xCC }, { 0xDD, 0xDD, 0xDD }, { 0xEE, 0xEE, 0xEE },
    { 0xFF, 0xFF, 0xFF }, { 0x92, 0x49, 0x24 }, { 0x49, 0x24, 0x92 }, { 0x24, 0x92, 0x49 }, { 0x6D, 0xB6, 0xDB },
    { 0xB6, 0xDB, 0x6D }, { 0xDB, 0x6D, 0xB6 },
};

static const char *root(void)
{
    const char *r = getenv("SAFEERASE_STUB_ROOT");
    return r ? r : ".";
}

static void invalid_parameter(const char *expression, const char *function, const char *file, int line)
{
    INVALIDDATA d = { .line = line };
    to16(expression, d.expression, MAXP);
    to16(function, d.function, MAXP);
    to16(file, d.file, MAXP);
    if (invalid)
        invalid(&d);
}

#define REQUIRE(e) do { if (!(e)) { invalid_parameter(#e, __func__, __FILE__, __LINE__); return 0; } } while (0)
#define REQUIRE_METHOD(sem) REQUIRE((sem) >= 0 && (sem) < (int)(sizeof passes / sizeof *passes))

static int64_t now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* A progress report, at most one each update interval; the callback answers 0 to cancel the job. */
static int progress(JOB *j)
{
    int64_t t = now_ms();
    if (j->last && t - j->last < interval)
        return 1;
    j->last = t;
    return j->cb(j->data);
}

static void pattern(unsigned char *b, size_t n, int sem, int pass, int64_t offset)
{
    const unsigned char *g = sem == 3 && pass >= 4 && pass < 31 ? gutmann[pass - 4] : NULL;
    for (size_t i = 0; i < n; i++)
        b[i] = sem == 0 || (sem == 2 && pass == 0) ? 0 : sem == 2 && pass == 1 ? 0xFF
            : g ? g[(offset + i) % 3] : (unsigned char)random();
}

/* Overwrites bytes from..to of fd with each of the method's passes; 0 when cancelled or a write fails. */
static int overwrite(int fd, int64_t from, int64_t to, JOB *j)
{
    unsigned char b[CHUNK];
    int total = passes[j->sem];
    for (int p = 0; p < total; p++) {
        *j->pass = p + 1;
        for (int64_t o = from; o < to; o += CHUNK) {
            size_t n = to - o < CHUNK ? to - o : CHUNK;
            pattern(b, n, j->sem, p, o);
            if (pwrite(fd, b, n, o) != (ssize_t)n)
                return 0;
            *j->done = o + n - from;
            *j->progress = (int)((p * (to - from) + o + n - from) * 100 / (total * (to - from)));
            if (!progress(j))
                return 0;
        }
        fsync(fd);
    }
    return 1;
}

/* Calls fn on every entry from path down, a folder after its contents; stops at fn's first 0. */
static int walk(const char *path, int (*fn)(const char *, const struct stat *, void *), void *ctx)
{
    struct stat st;
    if (lstat(path, &st))
        return 1;
    if (S_ISDIR(st.st_mode)) {
        DIR *d = opendir(path);
        struct dirent *e;
        while (d && (e = readdir(d))) {
            char c[PATH_MAX];
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
                continue;
            snprintf(c, sizeof c, "%s/%s", path, e->d_name);
            if (!walk(c, fn, ctx)) {
                closedir(d);
                return 0;
            }
        }
        if (d)
            closedir(d);
    }
    return fn(path, &st, ctx);
}

static int add_size(const char *path, const struct stat *st, void *ctx)
{
    if (S_ISREG(st->st_mode))
        *(int64_t *)ctx += st->st_size;
    return 1;
}

static int count_entry(const char *path, const struct stat *st, void *ctx)
{
    ++*(int64_t *)ctx;
    return 1;
}

/* Asks the installed prompt while path is read-only and follows its answer: RETRY means the item may be erased. */
static int ask(const char *path)
{
    struct stat st;
    PROMPTDATA d = { ERROR_ACCESS_DENIED };
    to16(path, d.szItemName, MAXP);
    while (stat(path, &st) == 0 && !(st.st_mode & 0222)) {
        int answer = prompt ? prompt(&d) : QUIT;
        if (answer != RETRY)
            return answer;
    }
    return RETRY;
}

static int erase_entry(const char *path, const struct stat *st, void *ctx)
{
    JOB *j = ctx;
    if (j->analyze)
        return 1;
    if (S_ISDIR(st->st_mode))
        return rmdir(path) == 0 || errno == ENOTEMPTY; /* a skipped item keeps its folder */
    if (!S_ISREG(st->st_mode))
        return unlink(path) == 0;
    int answer = ask(path);
    if (answer != RETRY)
        return answer == SKIP;
    int fd = open(path, O_WRONLY), ok = fd >= 0 && overwrite(fd, 0, st->st_size, j);
    if (fd >= 0)
        close(fd);
    return ok && unlink(path) == 0;
}

static int copy(const char *source, const char *target)
{
    char *argv[] = { "cp", "-R", (char *)source, (char *)target, NULL };
    pid_t pid;
    int status;
    mkdir(target, 0777);
    return posix_spawnp(&pid, "cp", NULL, NULL, argv, environ) == 0 && waitpid(pid, &status, 0) == pid && status == 0;
}

/* Erases each item, a folder with its contents (analyzing: only reports it), through the list callback;
   with a target, each item is copied there first. */
static int erase_items(char **items, int n, int sem, int analyze, CALLBACK cb, const char *target)
{
    LISTCB l = { .iItemTotal = n, .iPassTotal = passes[sem], .bIsItemErase = !analyze };
    JOB j = { cb, &l, &l.iPassCurr, &l.iProgress, &l.llItemDoneSize, sem, analyze };
    int64_t sizes[n > 0 ? n : 1];
    for (int i = 0; i < n; i++) {
        sizes[i] = 0;
        walk(items[i], add_size, &sizes[i]);
        l.llTotalBytesA += sizes[i];
    }
    for (int i = 0; i < n; i++) {
        struct stat st;
        to16(items[i], l.szItemName, MAXP);
        l.iItemCurr = i + 1;
        l.iPassCurr = l.iProgress = l.bIsItemDone = 0;
        l.llItemDoneSize = 0;
        l.bIsItemFound = lstat(items[i], &st) == 0;
        l.bIsErrorOccurred = !l.bIsItemFound;
        l.dwWin32Error = l.bIsItemFound ? 0 : ERROR_FILE_NOT_FOUND;
        if (!cb(&l))
            return 0;
        if (!l.bIsItemFound)
            continue;
        if ((target && !copy(items[i], target)) || !walk(items[i], erase_entry, &j))
            return 0;
        l.bIsItemDone = 1;
        l.iProgress = 100;
        l.llItemDoneSize = sizes[i];
        if (!cb(&l))
            return 0;
    }
    return 1;
}

static int split(char *list, char **items)
{
    int n = 0;
    char *save;
    for (char *t = strtok_r(list, "|", &save); t && n < MAXITEMS; t = strtok_r(NULL, "|", &save))
        items[n++] = t;
    return n;
}

static char **trash_items(const WCH *sid, uint32_t *n)
{
    char s[MAXP], dir[PATH_MAX], **items = NULL;
    struct dirent *e;
    *n = 0;
    snprintf(dir, sizeof dir, "%s/RecycleBin/%s", root(), to8(sid, s, sizeof s));
    DIR *d = opendir(dir);
    while (d && (e = readdir(d)))
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) {
            items = realloc(items, (*n + 1) * sizeof *items);
            if (asprintf(&items[(*n)++], "%s/%s", dir, e->d_name) < 0)
                return NULL;
        }
    if (d)
        closedir(d);
    return items;
}

static void free_items(void **items, uint32_t n)
{
    for (uint32_t i = 0; i < n; i++)
        free(items[i]);
    free(items);
}

int InitEal(void)
{
    srandom(time(NULL) ^ getpid());
    return 1;
}

int DeinitEal(void)
{
    return 1;
}

void InstallUserPrompt(PROMPTCB cb)
{
    prompt = cb;
}

void InstallInvalidParameterHandler(INVALIDCB cb)
{
    invalid = cb;
}

int GetMaxActionPossible(void)
{
    return (int)sysconf(_SC_NPROCESSORS_ONLN);
}

void SetUpdateInterval(int ms)
{
    interval = ms;
}

WCH **ListTrashFiles(const WCH *sid, WCH ***list, uint32_t *count, int perDrive)
{
    *count = 0;
    REQUIRE(sid && *sid);
    char **items = trash_items(sid, count);
    *list = *count ? malloc(*count * sizeof **list) : NULL;
    for (uint32_t i = 0; i < *count; i++) {
        (*list)[i] = malloc(PATH_MAX * sizeof(WCH));
        to16(items[i], (*list)[i], PATH_MAX);
    }
    free_items((void **)items, *count);
    return *list;
}

void FreeTrashFiles(WCH **list, uint32_t count)
{
    free_items((void **)list, count);
}

int ProcessTrash(const WCH *sid, int sem, int analyze, CALLBACK cb, int ignoreSSD)
{
    uint32_t n;
    REQUIRE(sid && *sid);
    REQUIRE_METHOD(sem);
    char **items = trash_items(sid, &n);
    int ok = erase_items(items, n, sem, analyze, cb, NULL);
    free_items((void **)items, n);
    return ok;
}

int RunList(const WCH *list, int sem, int analyze, CALLBACK cb, int ignoreSSD)
{
    char buffer[1 << 16];
    char *items[MAXITEMS];
    int n = split(to8(list, buffer, sizeof buffer), items);
    REQUIRE_METHOD(sem);
    REQUIRE(n > 0);
    return erase_items(items, n, sem, analyze, cb, NULL);
}

int MoveFiles(const WCH *list, const WCH *target, int sem, CALLBACK cb, int ignoreSSD)
{
    char buffer[1 << 16];
    char *items[MAXITEMS], t[PATH_MAX];
    int n = split(to8(list, buffer, sizeof buffer), items);
    REQUIRE_METHOD(sem);
    REQUIRE(n > 0);
    return erase_items(items, n, sem, 0, cb, to8(target, t, sizeof t));
}

static int erase_image(uint32_t disk, uint32_t region, int sem, int analyze, CALLBACK cb, DISKCB *d)
{
    char path[PATH_MAX];
    struct stat st;
    JOB j = { cb, d, &d->iPassCurr, &d->iProgress, &d->llBytesDone, sem, analyze };
    snprintf(path, sizeof path, "%s/Disk%u/Region%u.img", root(), disk, region);
    int fd = open(path, analyze ? O_RDONLY : O_WRONLY);
    if (fd < 0 || fstat(fd, &st))
        return 0;
    d->dwRegionNumber = region;
    d->llBytesTotal = st.st_size;
    d->iPassTotal = passes[sem];
    int ok = analyze ? cb(d) : overwrite(fd, 0, st.st_size, &j);
    close(fd);
    return ok;
}

int EraseRegion(uint32_t disk, uint32_t region, int sem, int analyze, const WCH *report, CALLBACK cb, int ignoreSSD)
{
    DISKCB d = { .dwDiskId = disk };
    char path[PATH_MAX];
    REQUIRE_METHOD(sem);
    if (!erase_image(disk, region, sem, analyze, cb, &d))
        return 0;
    if (!report || !*report)
        return 1;
    FILE *f = fopen(to8(report, path, sizeof path), "w");
    if (!f)
        return 0;
    fprintf(f, "Method: %d\nPasses: %d\nBytes: %lld\n", sem, passes[sem], (long long)d.llBytesTotal);
    return fclose(f) == 0;
}

int EraseDisk(uint32_t disk, int sem, int analyze, CALLBACK cb, int ignoreSSD)
{
    DISKCB d = { .dwDiskId = disk };
    char path[PATH_MAX], ext[8];
    struct dirent *e;
    unsigned region;
    int ok = 1;
    REQUIRE_METHOD(sem);
    snprintf(path, sizeof path, "%s/Disk%u", root(), disk);
    DIR *dir = opendir(path);
    if (!dir)
        return 0;
    while (ok && (e = readdir(dir)))
        if (sscanf(e->d_name, "Region%u.%4s", &region, ext) == 2 && !strcmp(ext, "img"))
            ok = erase_image(disk, region, sem, analyze, cb, &d);
    closedir(dir);
    return ok;
}

static int erase_tip(const char *path, const struct stat *st, void *ctx)
{
    JOB *j = ctx;
    FREECB *f = j->data;
    if (!S_ISREG(st->st_mode) || !(st->st_size % BLOCK))
        return 1;
    f->llClusterTipFileCurr++;
    to16(path, f->szClusterTipFileName, MAXP);
    if (!j->analyze) {
        int fd = open(path, O_WRONLY);
        int ok = fd >= 0 && overwrite(fd, st->st_size, (st->st_size / BLOCK + 1) * BLOCK, j)
            && ftruncate(fd, st->st_size) == 0;
        if (fd >= 0)
            close(fd);
        if (!ok)
            return 0;
        f->llTotalBytesE += BLOCK - st->st_size % BLOCK;
    }
    return j->cb(f);
}

static int count_tip(const char *path, const struct stat *st, void *ctx)
{
    *(int64_t *)ctx += S_ISREG(st->st_mode) && st->st_size % BLOCK;
    return 1;
}

/* Starts one step of a free space wipe: 1 the free space, 2 the cluster tips, 3 the file system records. */
static int step(FREECB *f, CALLBACK cb, int number)
{
    f->eProcessStep = number;
    f->bIsStepChange = 1;
    f->iPassCurr = f->iProgress = 0;
    int ok = cb(f);
    f->bIsStepChange = 0;
    return ok;
}

int EraseFreespace(FREEPARAM *p, int ignoreSSD)
{
    char dir[PATH_MAX], tmp[PATH_MAX + 32];
    struct stat st;
    struct statvfs vs;
    REQUIRE_METHOD(p->sem);
    FREECB f = { .iDiskId = p->dwDiskId, .iRegionId = p->dwRegionNumber, .iPassTotal = passes[p->sem] };
    JOB j = { p->cb, &f, &f.iPassCurr, &f.iProgress, &f.llFreeClusterTotalBytesE, p->sem, p->bAnalyzeOnly };
    snprintf(dir, sizeof dir, "%s/Disk%u/Region%u", root(), p->dwDiskId, p->dwRegionNumber);
    if (stat(dir, &st) || !S_ISDIR(st.st_mode) || statvfs(dir, &vs))
        return 0;
    if (p->bIsDoFreeSpace) {
        int64_t size = (int64_t)vs.f_bavail * vs.f_frsize;
        size = (size < FREESPACE_CAP ? size : FREESPACE_CAP) / BLOCK * BLOCK;
        f.llFreeSpaceClusterTotal = size / BLOCK;
        f.llTotalBytesA += size;
        if (!step(&f, p->cb, 1))
            return 0;
        if (!p->bAnalyzeOnly) {
            snprintf(tmp, sizeof tmp, "%s/~SafeEraseFreeSpace.tmp", dir);
            int fd = open(tmp, O_CREAT | O_WRONLY | O_TRUNC, 0600), ok = fd >= 0 && overwrite(fd, 0, size, &j);
            if (fd >= 0)
                close(fd);
            unlink(tmp);
            if (!ok)
                return 0;
            f.llFreeSpaceClusterCurr = f.llFreeSpaceClusterTotal;
            f.llTotalBytesE += size;
        }
    }
    if (p->bIsDoClusterTips) {
        walk(dir, count_tip, &f.llClusterTipFileTotal);
        if (!step(&f, p->cb, 2) || !walk(dir, erase_tip, &j))
            return 0;
    }
    if (p->bIsDoFsRecords) {
        walk(dir, count_entry, &f.llFSRecordTotal);
        f.llFSRecordTotal--; /* the region's own folder */
        if (!step(&f, p->cb, 3))
            return 0;
    }
    return 1;
}

/* Counts the 4 KiB blocks of the region's image that still hold data. */
int UneraseAnalyze(uint32_t disk, uint32_t region, CALLBACK cb)
{
    char path[PATH_MAX];
    unsigned char b[CHUNK];
    struct stat st;
    ssize_t n;
    int64_t offset = 0;
    ANALYZECB a = { 0 };
    JOB j = { cb, &a };
    snprintf(path, sizeof path, "%s/Disk%u/Region%u.img", root(), disk, region);
    int fd = open(path, O_RDONLY);
    if (fd < 0 || fstat(fd, &st))
        return 0;
    to16(path, a.szFilename, MAXP);
    while ((n = read(fd, b, CHUNK)) > 0) {
        for (ssize_t block = 0; block < n; block += BLOCK)
            for (ssize_t i = block; i < n && i < block + BLOCK; i++)
                if (b[i]) {
                    a.ullFoundCount++;
                    break;
                }
        offset += n;
        a.iProgress = (int)(offset * 100 / st.st_size);
        if (!progress(&j)) {
            close(fd);
            return 0;
        }
    }
    close(fd);
    return cb(&a);
}

/* The web cache database stands as a text file of "<container>\t<entry>" lines. */
int DelFromWebCache(const WCH *path, const WCH *container, LOGCB log)
{
    char p[PATH_MAX], c[64], tmp[PATH_MAX + 8], line[4096], message[128];
    WCH m[128];
    long count = 0;
    to8(path, p, sizeof p);
    to8(container, c, sizeof c);
    snprintf(tmp, sizeof tmp, "%s.tmp", p);
    FILE *in = fopen(p, "r"), *out = in ? fopen(tmp, "w") : NULL;
    if (!out) {
        if (in)
            fclose(in);
        return 1;
    }
    size_t len = strlen(c);
    while (fgets(line, sizeof line, in))
        if (!strncmp(line, c, len) && line[len] == '\t')
            count++;
        else
            fputs(line, out);
    fclose(in);
    if (fclose(out) || rename(tmp, p))
        return 1;
    snprintf(message, sizeof message, "%ld entries deleted from %s", count, c);
    to16(message, m, 128);
    if (log)
        log(m);
    return 0;
}
