/*
 * Stand-in for the Windows system DLLs that FileUnlock calls (kernel32, advapi32, ntdll, user32 and
 * rstrtmgr), so that it runs under Mono on Linux. It holds only the functions that FileUnlock calls,
 * under their Windows names and with their Windows arguments, results and error codes, and does the
 * real work from Linux's /proc. A file handle is a real file descriptor. Mono takes errno after a call
 * as the Win32 last error, so each path that a caller checks sets it last.
 * Built with gcc into libwin32.so; FileUnlock.exe.config maps the DLL names to it. Not used on Windows.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MORE_DATA 234
#define ERROR_PARTIAL_COPY 299
#define ERROR_MAX_SESSIONS_REACHED 353
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_NOT_ALL_ASSIGNED 1300
#define ERROR_INVALID_WINDOW_HANDLE 1400

#define STATUS_INVALID_INFO_CLASS ((int)0xC0000003)
#define STATUS_INFO_LENGTH_MISMATCH ((int)0xC0000004)
#define STATUS_ACCESS_DENIED ((int)0xC0000022)

#define INVALID_HANDLE_VALUE ((void *)-1)
#define OPEN_EXISTING 3
/* DELETE, GENERIC_ALL, GENERIC_WRITE, FILE_WRITE_DATA and FILE_APPEND_DATA: the access that other
   processes' open handles (most Windows programs share no delete) make fail. */
#define CONFLICTING_ACCESS (0x00010000u | 0x10000000u | 0x40000000u | 0x2u | 0x4u)

/* Object type numbers in the handle table: files and directories, and everything else. */
#define TYPE_FILE 1
#define TYPE_OTHER 2

/* ----- strings: Mono passes and takes Unicode strings as UTF-16 ----- */

static void to_utf8(const WCHAR *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; *s && n + 4 < cap; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00);
            s++;
        }
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | c >> 18);
            out[n++] = (char)(0x80 | (c >> 12 & 0x3F));
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

/* Writes at most cap units of s in UTF-16 and returns the length that all of s takes. */
static size_t to_utf16(const char *s, WCHAR *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= 0xFFu >> (more ? more + 2 : 0);
        for (; more && (*p & 0xC0) == 0x80; more--) c = c << 6 | (*p++ & 0x3F);
        if (more) c = 0xFFFD;
        if (c >= 0x10000) {
            if (n + 1 < cap) {
                out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
                out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
            }
            n += 2;
        } else {
            if (n < cap) out[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

/* Windows' way of handing back a string: the length without the terminator when it fits in cap
   units, else the size needed with the terminator. */
static uint32_t put_wide(const char *s, WCHAR *buf, uint32_t cap)
{
    size_t n = to_utf16(s, buf, cap);
    if (n >= cap) return (uint32_t)n + 1;
    buf[n] = 0;
    return (uint32_t)n;
}

static int win_error(int e)
{
    switch (e) {
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: return ERROR_ACCESS_DENIED;
    default: return ERROR_GEN_FAILURE;
    }
}

/* ----- /proc ----- */

/* Reads the link /proc/<pid>/<name> into out (PATH_MAX bytes); returns its length or -1. */
static int proc_link(int pid, const char *name, char *out)
{
    char p[96];
    snprintf(p, sizeof p, "/proc/%d/%s", pid, name);
    ssize_t n = readlink(p, out, PATH_MAX - 1);
    if (n >= 0) out[n] = 0;
    return (int)n;
}

/* The next process id in an open /proc, or -1 at its end. */
static int next_pid(DIR *proc)
{
    struct dirent *e;
    while ((e = readdir(proc)) != NULL)
        if (e->d_name[0] >= '1' && e->d_name[0] <= '9') return atoi(e->d_name);
    return -1;
}

typedef int (*fd_visitor)(int pid, int fd, const char *link, void *ctx);

/* Calls visit for each descriptor of pid with what it names; returns 1 as soon as visit does. */
static int each_fd(int pid, fd_visitor visit, void *ctx)
{
    char p[64], link[PATH_MAX];
    snprintf(p, sizeof p, "/proc/%d/fd", pid);
    DIR *d = opendir(p);
    if (!d) return 0;
    struct dirent *e;
    int found = 0;
    while (!found && (e = readdir(d)) != NULL) {
        if (e->d_name[0] == '.') continue;
        int fd = atoi(e->d_name);
        snprintf(p, sizeof p, "fd/%d", fd);
        if (proc_link(pid, p, link) >= 0) found = visit(pid, fd, link, ctx);
    }
    closedir(d);
    return found;
}

static int names_path(int pid, int fd, const char *link, void *path)
{
    return strcmp(link, path) == 0;
}

/* Whether a process other than this one has path open, or, for a directory, as its working one. */
static int held_elsewhere(const char *path, int is_dir)
{
    DIR *proc = opendir("/proc");
    char cwd[PATH_MAX];
    int pid, held = 0;
    while (!held && proc && (pid = next_pid(proc)) > 0) {
        if (pid == getpid()) continue;
        held = each_fd(pid, names_path, (void *)path)
            || (is_dir && proc_link(pid, "cwd", cwd) >= 0 && strcmp(cwd, path) == 0);
    }
    if (proc) closedir(proc);
    return held;
}

/* ----- process and token handles ----- */

/* What NtQueryInformationProcess shows of a process, laid out as a 64-bit PEB shows it. */
struct peb_image {
    unsigned char peb[0x40];      /* ProcessParameters at 0x20 */
    unsigned char params[0x48];   /* CurrentDirectory.DosPath, a UNICODE_STRING, at 0x38 */
    WCHAR cwd[PATH_MAX];
};

/* A process or token handle. It holds a descriptor of the process's /proc folder, so that an open
   handle counts among this process's descriptors as it counts among a Windows process's handles. */
struct object {
    int pid;
    int fd;
    struct peb_image *image;
};

static struct object *new_object(int pid)
{
    char p[32];
    snprintf(p, sizeof p, "/proc/%d", pid);
    int fd = pid > 0 ? open(p, O_PATH | O_DIRECTORY | O_CLOEXEC) : -1;
    if (fd < 0) return NULL;
    struct object *o = calloc(1, sizeof *o);
    o->pid = pid;
    o->fd = fd;
    return o;
}

static int handle_pid(void *h)
{
    return h == INVALID_HANDLE_VALUE ? getpid() : ((struct object *)h)->pid;
}

void *GetCurrentProcess(void)
{
    return INVALID_HANDLE_VALUE;
}

uint32_t GetCurrentProcessId(void)
{
    return (uint32_t)getpid();
}

void *OpenProcess(uint32_t desired_access, BOOL inherit, int pid)
{
    struct object *o = new_object(pid);
    errno = o ? 0 : ERROR_INVALID_PARAMETER;
    return o;
}

BOOL CloseHandle(void *h)
{
    intptr_t v = (intptr_t)h;
    if (v >= 0 && v < 0x10000) {
        BOOL ok = close((int)v) == 0;
        errno = ok ? 0 : ERROR_INVALID_HANDLE;
        return ok;
    }
    if (h != INVALID_HANDLE_VALUE) {
        close(((struct object *)h)->fd);
        free(((struct object *)h)->image);
        free(h);
    }
    errno = 0;
    return 1;
}

BOOL QueryFullProcessImageNameW(void *process, uint32_t flags, WCHAR *name, uint32_t *size)
{
    char exe[PATH_MAX];
    if (proc_link(handle_pid(process), "exe", exe) < 0) {
        errno = win_error(errno);
        return 0;
    }
    uint32_t n = put_wide(exe, name, *size);
    if (n >= *size) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    *size = n;
    errno = 0;
    return 1;
}

int NtQueryInformationProcess(void *process, int cls, void *info, uint32_t len, uint32_t *ret)
{
    if (cls == 26) {  /* ProcessWow64Information: no 32-bit processes here */
        if (len < sizeof(void *)) return STATUS_INFO_LENGTH_MISMATCH;
        *(void **)info = NULL;
        if (ret) *ret = sizeof(void *);
        return 0;
    }
    if (cls != 0) return STATUS_INVALID_INFO_CLASS;
    /* ProcessBasicInformation: PebBaseAddress at 8 and UniqueProcessId at 32 of 48 bytes. */
    if (len < 48) return STATUS_INFO_LENGTH_MISMATCH;
    struct object *o = process;
    char cwd[PATH_MAX];
    if (proc_link(o->pid, "cwd", cwd) < 0) return STATUS_ACCESS_DENIED;
    if (!o->image) o->image = calloc(1, sizeof *o->image);
    struct peb_image *img = o->image;
    size_t n = to_utf16(cwd, img->cwd, PATH_MAX - 1);
    if (n > PATH_MAX - 1) n = PATH_MAX - 1;
    img->cwd[n] = 0;
    *(void **)(img->peb + 0x20) = img->params;
    *(uint16_t *)(img->params + 0x38) = (uint16_t)(n * 2);
    *(uint16_t *)(img->params + 0x3A) = (uint16_t)(n * 2 + 2);
    *(void **)(img->params + 0x40) = img->cwd;
    memset(info, 0, 48);
    *(void **)((char *)info + 8) = img->peb;
    *(uintptr_t *)((char *)info + 32) = (uintptr_t)o->pid;
    if (ret) *ret = 48;
    return 0;
}

BOOL ReadProcessMemory(void *process, const void *address, void *buffer, size_t size, size_t *read)
{
    const char *img = (const char *)((struct object *)process)->image;
    const char *a = address;
    if (read) *read = 0;
    if (!img || a < img || size > sizeof(struct peb_image) || a + size > img + sizeof(struct peb_image)) {
        errno = ERROR_PARTIAL_COPY;
        return 0;
    }
    memcpy(buffer, a, size);
    if (read) *read = size;
    errno = 0;
    return 1;
}

/* ----- files and the handle table ----- */

void *CreateFileW(const WCHAR *name, uint32_t desired_access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[PATH_MAX], real[PATH_MAX];
    struct stat st;
    if (disposition != OPEN_EXISTING) {
        errno = ERROR_INVALID_PARAMETER;
        return INVALID_HANDLE_VALUE;
    }
    to_utf8(name, path, sizeof path);
    int fd = open(path, O_PATH | O_CLOEXEC);
    if (fd < 0) {
        errno = win_error(errno);
        return INVALID_HANDLE_VALUE;
    }
    if ((desired_access & CONFLICTING_ACCESS) && realpath(path, real) && fstat(fd, &st) == 0
        && held_elsewhere(real, S_ISDIR(st.st_mode))) {
        close(fd);
        errno = ERROR_SHARING_VIOLATION;
        return INVALID_HANDLE_VALUE;
    }
    errno = 0;
    return (void *)(intptr_t)fd;
}

BOOL DuplicateHandle(void *source_process, void *source, void *target_process, void **target,
                     uint32_t desired_access, BOOL inherit, uint32_t options)
{
    char p[64];
    snprintf(p, sizeof p, "/proc/%d/fd/%d", handle_pid(source_process), (int)(intptr_t)source);
    int fd = open(p, O_PATH | O_CLOEXEC);
    if (fd < 0) {
        errno = win_error(errno);
        return 0;
    }
    *target = (void *)(intptr_t)fd;
    errno = 0;
    return 1;
}

uint32_t GetFileType(void *file)
{
    struct stat st;
    if (fstat((int)(intptr_t)file, &st) != 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    errno = 0;
    if (S_ISREG(st.st_mode) || S_ISDIR(st.st_mode)) return 1;   /* FILE_TYPE_DISK */
    if (S_ISCHR(st.st_mode)) return 2;                          /* FILE_TYPE_CHAR */
    if (S_ISFIFO(st.st_mode) || S_ISSOCK(st.st_mode)) return 3; /* FILE_TYPE_PIPE */
    return 0;
}

uint32_t GetFinalPathNameByHandleW(void *file, WCHAR *path, uint32_t size, uint32_t flags)
{
    char name[32], link[PATH_MAX];
    snprintf(name, sizeof name, "fd/%d", (int)(intptr_t)file);
    if (proc_link(getpid(), name, link) < 0) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    errno = 0;
    return put_wide(link, path, size);
}

/* SYSTEM_HANDLE_INFORMATION_EX and its rows, as a 64-bit process sees them. */
struct handle_entry {
    void *object;
    uintptr_t pid;
    uintptr_t handle;
    uint32_t granted_access;
    uint16_t creator_back_trace_index;
    uint16_t object_type_index;
    uint32_t handle_attributes;
    uint32_t reserved;
};

struct handle_table {
    uintptr_t count;
    uintptr_t reserved;
    struct handle_entry rows[];
};

struct table_fill {
    struct handle_table *table;
    size_t capacity;
    size_t count;
};

static int add_row(int pid, int fd, const char *link, void *ctx)
{
    struct table_fill *f = ctx;
    if (f->count < f->capacity) {
        struct handle_entry *r = &f->table->rows[f->count];
        memset(r, 0, sizeof *r);
        r->pid = (uintptr_t)pid;
        r->handle = (uintptr_t)fd;
        r->object_type_index = link[0] == '/' ? TYPE_FILE : TYPE_OTHER;
    }
    f->count++;
    return 0;
}

int NtQuerySystemInformation(int cls, void *info, uint32_t len, uint32_t *ret)
{
    if (cls != 64) return STATUS_INVALID_INFO_CLASS;  /* SystemExtendedHandleInformation */
    struct table_fill f = { info, 0, 0 };
    if (len >= sizeof(struct handle_table))
        f.capacity = (len - sizeof(struct handle_table)) / sizeof(struct handle_entry);
    DIR *proc = opendir("/proc");
    int pid;
    while (proc && (pid = next_pid(proc)) > 0) each_fd(pid, add_row, &f);
    if (proc) closedir(proc);
    size_t need = sizeof(struct handle_table) + f.count * sizeof(struct handle_entry);
    if (ret) *ret = (uint32_t)need;
    if (need > len) return STATUS_INFO_LENGTH_MISMATCH;
    f.table->count = f.count;
    f.table->reserved = 0;
    return 0;
}

/* ----- advapi32: token and service manager ----- */

/* TOKEN_MANDATORY_LABEL followed by the label SID that it points at. */
struct integrity_label {
    void *sid;
    uint32_t attributes;
    uint32_t padding;
    uint8_t revision;
    uint8_t sub_authority_count;
    uint8_t authority[6];
    uint32_t sub_authority[1];
};

BOOL OpenProcessToken(void *process, uint32_t desired_access, void **token)
{
    *token = new_object(handle_pid(process));
    errno = 0;
    return 1;
}

BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, int32_t *luid)
{
    luid[0] = 20;  /* SE_DEBUG_PRIVILEGE, the only privilege FileUnlock asks for */
    luid[1] = 0;
    errno = 0;
    return 1;
}

/* The privilege counts as enabled only for root. */
BOOL AdjustTokenPrivileges(void *token, BOOL disable_all, void *state, uint32_t len, void *previous, void *ret)
{
    errno = geteuid() == 0 ? 0 : ERROR_NOT_ALL_ASSIGNED;
    return 1;
}

/* TokenIntegrityLevel (25): High for root, Medium for anyone else. */
BOOL GetTokenInformation(void *token, int cls, void *info, uint32_t len, uint32_t *ret)
{
    struct integrity_label *l = info;
    if (cls != 25) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    *ret = sizeof *l;
    if (!info || len < sizeof *l) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(l, 0, sizeof *l);
    l->sid = &l->revision;
    l->attributes = 0x60;  /* SE_GROUP_INTEGRITY | SE_GROUP_INTEGRITY_ENABLED */
    l->revision = 1;
    l->sub_authority_count = 1;
    l->authority[5] = 16;  /* SECURITY_MANDATORY_LABEL_AUTHORITY */
    l->sub_authority[0] = geteuid() == 0 ? 0x3000 : 0x2000;
    errno = 0;
    return 1;
}

void *GetSidSubAuthorityCount(uint8_t *sid)
{
    return sid + 1;
}

void *GetSidSubAuthority(uint8_t *sid, uint32_t index)
{
    return sid + 8 + 4 * index;
}

/* There is a service manager, and no Windows services in it. */
static int service_manager;

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *database, uint32_t desired_access)
{
    errno = 0;
    return &service_manager;
}

void *OpenServiceW(void *manager, const WCHAR *name, uint32_t desired_access)
{
    errno = ERROR_SERVICE_DOES_NOT_EXIST;
    return NULL;
}

BOOL ControlService(void *service, uint32_t control, void *status)
{
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

BOOL CloseServiceHandle(void *h)
{
    errno = 0;
    return 1;
}

/* ----- user32: there are no shell windows here ----- */

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    if (pid) *pid = 0;
    return 0;
}

void *GetAncestor(void *hwnd, uint32_t flags)
{
    return NULL;
}

BOOL IsWindow(void *hwnd)
{
    return 0;
}

BOOL PostMessageW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    errno = ERROR_INVALID_WINDOW_HANDLE;
    return 0;
}

BOOL ShowWindow(void *hwnd, int cmd)
{
    return 0;
}

BOOL SetForegroundWindow(void *hwnd)
{
    return 0;
}

intptr_t SendMessageW(void *hwnd, uint32_t msg, intptr_t wparam, const WCHAR *lparam)
{
    return 0;
}

/* ----- rstrtmgr: Restart Manager sessions ----- */

#define MAX_SESSIONS 64

static struct session {
    int used;
    char **files;
    uint32_t count;
} sessions[MAX_SESSIONS];

/* RM_PROCESS_INFO: 668 bytes. */
struct rm_process_info {
    uint32_t pid;
    uint32_t start_time[2];
    WCHAR app_name[256];
    WCHAR service_short_name[64];
    int32_t application_type;
    uint32_t app_status;
    uint32_t ts_session_id;
    BOOL restartable;
};

static struct session *find_session(uint32_t handle)
{
    return handle < MAX_SESSIONS && sessions[handle].used ? &sessions[handle] : NULL;
}

int RmStartSession(uint32_t *handle, uint32_t flags, WCHAR *key)
{
    for (uint32_t i = 0; i < MAX_SESSIONS; i++) {
        if (!sessions[i].used) {
            sessions[i].used = 1;
            *handle = i;
            return 0;
        }
    }
    return ERROR_MAX_SESSIONS_REACHED;
}

int RmRegisterResources(uint32_t handle, uint32_t nfiles, const WCHAR **files, uint32_t napps,
                        void *apps, uint32_t nservices, const WCHAR **services)
{
    struct session *s = find_session(handle);
    char path[PATH_MAX], real[PATH_MAX];
    if (!s) return ERROR_INVALID_HANDLE;
    s->files = realloc(s->files, (s->count + nfiles) * sizeof *s->files);
    for (uint32_t i = 0; i < nfiles; i++) {
        to_utf8(files[i], path, sizeof path);
        s->files[s->count++] = strdup(realpath(path, real) ? real : path);
    }
    return 0;
}

static int registered(int pid, int fd, const char *link, void *ctx)
{
    struct session *s = ctx;
    for (uint32_t i = 0; i < s->count; i++)
        if (strcmp(link, s->files[i]) == 0) return 1;
    return 0;
}

int RmGetList(uint32_t handle, uint32_t *needed, uint32_t *count, struct rm_process_info *info, uint32_t *reasons)
{
    struct session *s = find_session(handle);
    if (!s) return ERROR_INVALID_HANDLE;
    DIR *proc = opendir("/proc");
    uint32_t n = 0;
    int pid;
    while (proc && (pid = next_pid(proc)) > 0) {
        if (!each_fd(pid, registered, s)) continue;
        if (info && n < *count) {
            struct rm_process_info *r = &info[n];
            char comm[64] = "";
            FILE *f;
            snprintf(comm, sizeof comm, "/proc/%d/comm", pid);
            f = fopen(comm, "r");
            comm[0] = 0;
            if (f) {
                if (fgets(comm, sizeof comm, f)) comm[strcspn(comm, "\n")] = 0;
                fclose(f);
            }
            memset(r, 0, sizeof *r);
            r->pid = (uint32_t)pid;
            put_wide(comm, r->app_name, 256);
            r->app_status = 1;  /* RmStatusRunning */
        }
        n++;
    }
    if (proc) closedir(proc);
    *needed = n;
    if (n > 0 && (!info || n > *count)) return ERROR_MORE_DATA;
    *count = n;
    *reasons = 0;
    return 0;
}

int RmEndSession(uint32_t handle)
{
    struct session *s = find_session(handle);
    if (!s) return ERROR_INVALID_HANDLE;
    for (uint32_t i = 0; i < s->count; i++) free(s->files[i]);
    free(s->files);
    memset(s, 0, sizeof *s);
    return 0;
}
