/*
 * Stand-in for Windows' Restart Manager (rstrtmgr.dll), with the four calls that FileUtil.WhoIsLocking
 * makes: a session keeps the files registered with it, and RmGetList finds the processes that hold
 * them open by reading /proc/<pid>/fd.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "utf16.h"

enum { ERROR_SUCCESS = 0, ERROR_INVALID_HANDLE = 6, ERROR_OUTOFMEMORY = 14, ERROR_MORE_DATA = 234 };
enum { MAXSESSIONS = 64, MAXFILES = 64, MAXPROCESSES = 1024 };

typedef struct { uint32_t dwProcessId, dwLowDateTime, dwHighDateTime; } RM_UNIQUE_PROCESS;

typedef struct {
    RM_UNIQUE_PROCESS Process;
    WCH strAppName[256];
    WCH strServiceShortName[64];
    int ApplicationType;
    uint32_t AppStatus, TSSessionId;
    int bRestartable;
} RM_PROCESS_INFO;

static struct { int used, count; char *files[MAXFILES]; } sessions[MAXSESSIONS];

int RmStartSession(uint32_t *handle, int flags, WCH *key)
{
    char text[16];
    for (uint32_t h = 0; h < MAXSESSIONS; h++)
        if (!sessions[h].used) {
            sessions[h].used = 1;
            *handle = h;
            snprintf(text, sizeof text, "%u", h);
            to16(text, key, 33);
            return ERROR_SUCCESS;
        }
    return ERROR_OUTOFMEMORY;
}

int RmEndSession(uint32_t handle)
{
    if (handle >= MAXSESSIONS || !sessions[handle].used)
        return ERROR_INVALID_HANDLE;
    while (sessions[handle].count)
        free(sessions[handle].files[--sessions[handle].count]);
    sessions[handle].used = 0;
    return ERROR_SUCCESS;
}

int RmRegisterResources(uint32_t handle, unsigned nFiles, const WCH **files, unsigned nApplications,
    RM_UNIQUE_PROCESS *applications, unsigned nServices, const WCH **services)
{
    char path[PATH_MAX], *full;
    if (handle >= MAXSESSIONS || !sessions[handle].used)
        return ERROR_INVALID_HANDLE;
    for (unsigned i = 0; i < nFiles && sessions[handle].count < MAXFILES; i++) {
        to8(files[i], path, sizeof path);
        full = realpath(path, NULL);
        sessions[handle].files[sessions[handle].count++] = full ? full : strdup(path);
    }
    return ERROR_SUCCESS;
}

static int holds(const char *pid, uint32_t handle)
{
    char dir[64], fd[PATH_MAX], target[PATH_MAX];
    struct dirent *e;
    int found = 0;
    snprintf(dir, sizeof dir, "/proc/%.20s/fd", pid);
    DIR *d = opendir(dir);
    while (d && !found && (e = readdir(d))) {
        ssize_t n;
        snprintf(fd, sizeof fd, "%s/%s", dir, e->d_name);
        if ((n = readlink(fd, target, sizeof target - 1)) < 0)
            continue;
        target[n] = 0;
        for (int i = 0; i < sessions[handle].count && !found; i++)
            found = !strcmp(target, sessions[handle].files[i]);
    }
    if (d)
        closedir(d);
    return found;
}

int RmGetList(uint32_t handle, unsigned *needed, unsigned *count, RM_PROCESS_INFO *infos, uint32_t *reasons)
{
    uint32_t pids[MAXPROCESSES];
    unsigned n = 0;
    struct dirent *e;
    if (handle >= MAXSESSIONS || !sessions[handle].used)
        return ERROR_INVALID_HANDLE;
    DIR *proc = opendir("/proc");
    while (proc && n < MAXPROCESSES && (e = readdir(proc)))
        if (isdigit((unsigned char)e->d_name[0]) && holds(e->d_name, handle))
            pids[n++] = (uint32_t)atoi(e->d_name);
    if (proc)
        closedir(proc);
    *needed = n;
    *reasons = 0;
    if (*count < n)
        return ERROR_MORE_DATA;
    *count = n;
    for (unsigned i = 0; i < n; i++) {
        char path[64], name[256] = "";
        memset(&infos[i], 0, sizeof infos[i]);
        infos[i].Process.dwProcessId = pids[i];
        snprintf(path, sizeof path, "/proc/%u/comm", pids[i]);
        FILE *f = fopen(path, "r");
        if (f && fgets(name, sizeof name, f))
            name[strcspn(name, "\n")] = 0;
        if (f)
            fclose(f);
        to16(name, infos[i].strAppName, 256);
    }
    return ERROR_SUCCESS;
}
