/*
 * Stand-in for the Windows Restart Manager (rstrtmgr.dll), built as librstrtmgr.so so that
 * FileUtil.WhoIsLocking runs under Mono on Linux. Only the four functions that FileUtil calls.
 * A session keeps the files registered to it; RmGetList finds the processes on this machine
 * that hold any of them open (/proc/<pid>/fd) or mapped (/proc/<pid>/maps).
 */
#include <ctype.h>
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_MAX_SESSIONS_REACHED 353
#define MAX_SESSIONS 64

/* The layout FileUtil marshals: 668 bytes */
typedef struct {
    uint32_t dwProcessId;
    uint32_t ProcessStartTime[2];
    uint16_t strAppName[256];
    uint16_t strServiceShortName[64];
    uint32_t ApplicationType, AppStatus, TSSessionId, bRestartable;
} RM_PROCESS_INFO;

typedef struct {
    int used, count;
    char **files;
} Session;

static Session sessions[MAX_SESSIONS];

static Session *find(uint32_t handle) {
    return handle < MAX_SESSIONS && sessions[handle].used ? &sessions[handle] : NULL;
}

/* A UTF-16 Windows path as a UTF-8 path, a backslash being a separator */
static void to_utf8(const uint16_t *w, char *out, size_t size) {
    size_t n = 0;
    for (; *w && n + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c == '\\')
            c = '/';
        if (c < 0x80) {
            out[n++] = c;
        } else if (c < 0x800) {
            out[n++] = 0xC0 | c >> 6;
            out[n++] = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            out[n++] = 0xE0 | c >> 12;
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        } else {
            out[n++] = 0xF0 | c >> 18;
            out[n++] = 0x80 | (c >> 12 & 0x3F);
            out[n++] = 0x80 | (c >> 6 & 0x3F);
            out[n++] = 0x80 | (c & 0x3F);
        }
    }
    out[n] = 0;
}

static int registered(const Session *s, const char *path) {
    for (int i = 0; i < s->count; i++)
        if (strcmp(s->files[i], path) == 0)
            return 1;
    return 0;
}

/* Whether the process has a registered file open or mapped */
static int holds(const Session *s, const char *pid) {
    char path[64], entry[PATH_MAX], line[PATH_MAX + 128];
    int found = 0;
    snprintf(path, sizeof path, "/proc/%s/fd", pid);
    DIR *fds = opendir(path);
    struct dirent *e;
    while (fds && !found && (e = readdir(fds))) {
        snprintf(line, sizeof line, "%s/%s", path, e->d_name);
        ssize_t len = readlink(line, entry, sizeof entry - 1);
        if (len > 0) {
            entry[len] = 0;
            found = registered(s, entry);
        }
    }
    if (fds)
        closedir(fds);
    snprintf(path, sizeof path, "/proc/%s/maps", pid);
    FILE *maps = fopen(path, "r");
    while (maps && !found && fgets(line, sizeof line, maps)) {
        char *name = strchr(line, '/');
        if (name) {
            name[strcspn(name, "\n")] = 0;
            found = registered(s, name);
        }
    }
    if (maps)
        fclose(maps);
    return found;
}

static void describe(RM_PROCESS_INFO *info, const char *pid) {
    char path[64], name[256] = "";
    memset(info, 0, sizeof *info);
    info->dwProcessId = (uint32_t)atoi(pid);
    snprintf(path, sizeof path, "/proc/%s/comm", pid);
    FILE *comm = fopen(path, "r");
    if (comm) {
        if (!fgets(name, sizeof name, comm))
            name[0] = 0;
        fclose(comm);
    }
    for (int i = 0; name[i] && name[i] != '\n'; i++)
        info->strAppName[i] = (unsigned char)name[i];
}

uint32_t RmStartSession(uint32_t *handle, uint32_t flags, const void *key) {
    for (uint32_t i = 0; i < MAX_SESSIONS; i++)
        if (!sessions[i].used) {
            sessions[i].used = 1;
            *handle = i;
            return 0;
        }
    return ERROR_MAX_SESSIONS_REACHED;
}

/* Keeps the files that exist; a relative name is taken from the current folder */
uint32_t RmRegisterResources(uint32_t handle, uint32_t nFiles, const uint16_t **files,
                             uint32_t nApplications, const void *applications,
                             uint32_t nServices, const uint16_t **services) {
    Session *s = find(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    for (uint32_t i = 0; i < nFiles; i++) {
        char name[PATH_MAX], real[PATH_MAX];
        to_utf8(files[i], name, sizeof name);
        if (realpath(name, real)) {
            s->files = realloc(s->files, (s->count + 1) * sizeof *s->files);
            s->files[s->count++] = strdup(real);
        }
    }
    return 0;
}

/* Without room for every holder: the needed count and ERROR_MORE_DATA; else the holders and 0 */
uint32_t RmGetList(uint32_t handle, uint32_t *needed, uint32_t *count,
                   RM_PROCESS_INFO *info, uint32_t *rebootReasons) {
    Session *s = find(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    uint32_t n = 0;
    DIR *proc = opendir("/proc");
    struct dirent *e;
    while (proc && (e = readdir(proc))) {
        if (!isdigit((unsigned char)e->d_name[0]) || !holds(s, e->d_name))
            continue;
        if (info && n < *count)
            describe(&info[n], e->d_name);
        n++;
    }
    if (proc)
        closedir(proc);
    *needed = n;
    *rebootReasons = 0;
    if (n > *count)
        return ERROR_MORE_DATA;
    *count = n;
    return 0;
}

uint32_t RmEndSession(uint32_t handle) {
    Session *s = find(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    for (int i = 0; i < s->count; i++)
        free(s->files[i]);
    free(s->files);
    memset(s, 0, sizeof *s);
    return 0;
}
