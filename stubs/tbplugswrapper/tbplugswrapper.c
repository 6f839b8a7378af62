/*
 * Stand-in for the native logger and UNC helper ("tbplugswrapper"), which can not be had here.
 * - The logger writes every message, with its severity and the open context, to each open log: the
 *   default file (open for the process's life), files opened by name and pipe logs named after a
 *   process id. Logs live in $TMPDIR (or /tmp); messages come as UTF-8.
 * - unc_ToUnc gives the network form of a path on a mounted CIFS/SMB share ("\\server\share\...") or
 *   NFS export ("server:/export/..."), read from the mount table (/proc/self/mounts, or the file that
 *   UNC_MOUNT_TABLE names), and the path itself otherwise. Paths come as UTF-32 (wchar_t).
 * Strings go back as BSTRs laid out as the running .NET runtime (CoreCLR or Mono) frees them.
 * Built by the UIBase build with gcc as libtbplugswrapper.so.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct Log {
    FILE *file;
    char *path;
    int deleteOnClose;
    struct Log *next;
} Log;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Log *logs;
static Log *defaultLog;
static char context[256];

/* A BSTR: the length in bytes just before the characters; Mono's block starts 4 bytes before the
   characters, CoreCLR's 8. */
static uint16_t *bstr(const char *text)
{
    size_t offset = dlsym(RTLD_DEFAULT, "mono_free_bstr") ? 4 : 8;
    size_t length = strlen(text);
    uint8_t *block = calloc(1, offset + (length + 1) * 2);
    uint16_t *chars = (uint16_t *)(block + offset);
    const unsigned char *p = (const unsigned char *)text;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xC0) {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- && (*p & 0xC0) == 0x80)
                c = (c << 6) | (*p++ & 0x3F);
        }
        if (c >= 0x10000) {
            chars[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        chars[n++] = (uint16_t)c;
    }
    chars[n] = 0;
    uint32_t bytes = (uint32_t)(n * 2);
    memcpy(block + offset - 4, &bytes, 4);
    return chars;
}

static const char *log_folder(void)
{
    const char *folder = getenv("TMPDIR");
    return folder && *folder ? folder : "/tmp";
}

static Log *open_log(const char *path, int deleteOnClose)
{
    FILE *file = fopen(path, "a");
    if (file == NULL)
        return NULL;
    Log *log = calloc(1, sizeof(Log));
    log->file = file;
    log->path = strdup(path);
    log->deleteOnClose = deleteOnClose;
    pthread_mutex_lock(&lock);
    log->next = logs;
    logs = log;
    pthread_mutex_unlock(&lock);
    return log;
}

/* The default log is the process's own: it stays open for the process's life, and releasing any
   handle to it closes and frees nothing. */
static void close_log(Log *log)
{
    if (log == NULL || log == defaultLog)
        return;
    pthread_mutex_lock(&lock);
    for (Log **p = &logs; *p; p = &(*p)->next) {
        if (*p == log) {
            *p = log->next;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    fclose(log->file);
    if (log->deleteOnClose)
        remove(log->path);
    free(log->path);
    free(log);
}

static const char *severity_name(int severity)
{
    switch (severity) {
    case 5: return "FATAL";
    case 10: return "ERROR";
    case 15: return "WARNING";
    case 20: return "INFO";
    case 25: return "DEBUG";
    default: return "DEBUG2";
    }
}

void logger_Log(int severity, const char *message)
{
    time_t now = time(NULL);
    char stamp[32];
    strftime(stamp, sizeof stamp, "%Y-%m-%d %H:%M:%S", localtime(&now));
    pthread_mutex_lock(&lock);
    for (Log *log = logs; log; log = log->next) {
        fprintf(log->file, "%s %s %s%s%s%s\n", stamp, severity_name(severity), context[0] ? "[" : "", context,
                context[0] ? "] " : "", message ? message : "");
        fflush(log->file);
    }
    pthread_mutex_unlock(&lock);
}

void *logger_OpenLogFileAll(const char *fileName)
{
    return open_log(fileName, 0);
}

uint16_t *logger_GetFileName(Log *log)
{
    return bstr(log ? log->path : "");
}

void logger_CloseLogFile(Log *log)
{
    close_log(log);
}

void logger_OpenContext(const char *name)
{
    pthread_mutex_lock(&lock);
    snprintf(context, sizeof context, "%s", name ? name : "");
    pthread_mutex_unlock(&lock);
}

void logger_CloseContext(void)
{
    pthread_mutex_lock(&lock);
    context[0] = 0;
    pthread_mutex_unlock(&lock);
}

/* The process's default log; every call hands back the same one, open for the process's life. */
void *logger_CreateDefaultFile(void)
{
    if (defaultLog == NULL) {
        char path[4096];
        snprintf(path, sizeof path, "%s/tbplugswrapper-%d.log", log_folder(), (int)getpid());
        defaultLog = open_log(path, 0);
    }
    return defaultLog;
}

void *logger_CreatePipeLog(uint32_t processId)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/tbplugswrapper-pipe-%u.log", log_folder(), processId);
    return open_log(path, 1);
}

void logger_DeletePipeLog(Log *log)
{
    close_log(log);
}

/* ---- UNC ---- */

void unc_Init(void)
{
}

/* Mount table fields escape spaces and the like as \ooo. */
static void unescape(char *text)
{
    char *out = text;
    for (char *p = text; *p; p++) {
        if (p[0] == '\\' && p[1] >= '0' && p[1] <= '3' && p[2] && p[3]) {
            *out++ = (char)(((p[1] - '0') << 6) | ((p[2] - '0') << 3) | (p[3] - '0'));
            p += 3;
        } else {
            *out++ = *p;
        }
    }
    *out = 0;
}

uint16_t *unc_ToUnc(const uint32_t *widePath)
{
    char path[4096];
    size_t n = 0;
    for (; widePath && widePath[0] && n < sizeof path - 4; widePath++) {
        uint32_t c = *widePath;
        if (c < 0x80) {
            path[n++] = (char)c;
        } else if (c < 0x800) {
            path[n++] = (char)(0xC0 | (c >> 6));
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            path[n++] = (char)(0xE0 | (c >> 12));
            path[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            path[n++] = (char)(0xF0 | (c >> 18));
            path[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            path[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            path[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    path[n] = 0;

    const char *table = getenv("UNC_MOUNT_TABLE");
    FILE *mounts = fopen(table && *table ? table : "/proc/self/mounts", "r");
    char best[4096] = "";
    size_t bestLength = 0;
    char line[8192];
    while (mounts && fgets(line, sizeof line, mounts)) {
        char source[4096], target[4096], type[64];
        if (sscanf(line, "%4095s %4095s %63s", source, target, type) != 3)
            continue;
        unescape(source);
        unescape(target);
        int cifs = strcmp(type, "cifs") == 0 || strcmp(type, "smb3") == 0 || strcmp(type, "smbfs") == 0;
        int nfs = strncmp(type, "nfs", 3) == 0;
        size_t length = strlen(target);
        if ((!cifs && !nfs) || length <= bestLength || strncmp(path, target, length) != 0 ||
            (path[length] != 0 && path[length] != '/' && strcmp(target, "/") != 0))
            continue;
        const char *rest = path + length;
        if (cifs) {
            snprintf(best, sizeof best, "%s%s", source, rest);
            for (char *p = best; *p; p++)
                if (*p == '/')
                    *p = '\\';
        } else {
            snprintf(best, sizeof best, "%s%s", source, rest);
        }
        bestLength = length;
    }
    if (mounts)
        fclose(mounts);
    return bstr(bestLength ? best : path);
}
