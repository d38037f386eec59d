/*
 * Stand-in for the Windows API on Linux (Mono). It is not part of the product: it replaces the
 * kernel32, user32, userenv, advapi32 and shell32 functions that the code reaches through
 * DllImport, so that the programs run here. The build compiles it into the library names Mono
 * probes (libkernel32.so, libKernel32.so, libUser32.so, libuserenv.so, ...).
 * Window functions do nothing; files, libraries and profile strings do the real work.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <pwd.h>

#define ERROR_FILE_EXISTS 80
#define CREATE_NEW 1
#define CREATE_ALWAYS 2
#define OPEN_EXISTING 3
#define GENERIC_WRITE 0x40000000

/* Handles are file descriptors plus one, so that 0 and -1 keep their Windows meaning. */
static intptr_t to_handle(int fd) { return fd < 0 ? -1 : (intptr_t)fd + 1; }
static int to_fd(intptr_t h) { return (int)(h - 1); }

/* ---- libraries (GsApi, Win32.FreeLibrary) ---- */
void *LoadLibrary(const char *name) { return dlopen(name, RTLD_NOW | RTLD_LOCAL); }
void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : NULL; }
int FreeLibrary(void *module) { return module && dlclose(module) == 0; }

/* ---- files (MiniSpooler) ---- */
intptr_t CreateFile(const char *name, int access, int share, void *security, int disposition,
                    int flags, void *templ)
{
    int mode = (access & GENERIC_WRITE) ? O_WRONLY : O_RDONLY;
    if (disposition == CREATE_NEW) mode |= O_CREAT | O_EXCL;
    else if (disposition == CREATE_ALWAYS) mode |= O_CREAT | O_TRUNC;
    int fd = open(name, mode, 0644);
    if (fd < 0 && errno == EEXIST) errno = ERROR_FILE_EXISTS;
    return to_handle(fd);
}

int WriteFile(intptr_t file, const void *buffer, int count, int *written, void *overlapped)
{
    ssize_t n = write(to_fd(file), buffer, (size_t)count);
    if (written) *written = n < 0 ? 0 : (int)n;
    return n == count;
}

int CloseHandle(intptr_t handle) { return close(to_fd(handle)) == 0; }
int DeleteFile(const char *name) { return unlink(name) == 0; }
int GetLastError(void) { return errno; }

/* ---- profile strings: sections and keys compared without case ---- */
static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    size_t n = strlen(s);
    while (n && (s[n - 1] == '\r' || s[n - 1] == '\n' || s[n - 1] == ' ' || s[n - 1] == '\t')) s[--n] = 0;
    return s;
}

static int copy_out(const char *value, char *out, int size)
{
    if (size <= 0) return 0;
    strncpy(out, value, (size_t)size - 1);
    out[size - 1] = 0;
    return (int)strlen(out);
}

int GetPrivateProfileStringA(const char *section, const char *key, const char *def, char *out,
                             int size, const char *file)
{
    FILE *f = fopen(file, "r");
    char line[4096];
    int in_section = 0;
    if (f) {
        while (fgets(line, sizeof line, f)) {
            char *l = trim(line);
            if (*l == '[') {
                char *end = strchr(l, ']');
                if (end) *end = 0;
                in_section = strcasecmp(l + 1, section) == 0;
            } else if (in_section && *l != ';') {
                char *eq = strchr(l, '=');
                if (!eq) continue;
                *eq = 0;
                if (strcasecmp(trim(l), key) == 0) {
                    fclose(f);
                    return copy_out(trim(eq + 1), out, size);
                }
            }
        }
        fclose(f);
    }
    return copy_out(def ? def : "", out, size);
}

/* ---- folders and names (modGeneral) ---- */
static const char *home(void)
{
    const char *h = getenv("HOME");
    return h ? h : "/tmp";
}

unsigned GetTempPath(int size, char *out)
{
    const char *t = getenv("TMPDIR");
    char path[4096];
    snprintf(path, sizeof path, "%s/", t ? t : "/tmp");
    return (unsigned)copy_out(path, out, size);
}

int GetSystemDirectory(char *out, int size) { return copy_out("/usr/lib", out, size); }

int GetUserProfileDirectory(void *token, char *out, int *size)
{
    copy_out(home(), out, size ? *size : 260);
    if (size) *size = (int)strlen(out) + 1;
    return 1;
}

int GetUserName(char *out, int size)
{
    struct passwd *pw = getpwuid(getuid());
    const char *name = pw ? pw->pw_name : getenv("USER");
    return name && copy_out(name, out, size) > 0;
}

/* ---- windows and menus: nothing to do here ---- */
int SetForegroundWindow(void *w) { return 1; }
void *SetActiveWindow(void *w) { return w; }
void *GetDesktopWindow(void) { return (void *)1; }
void *GetSystemMenu(void *w, int revert) { return NULL; }
int GetMenuItemCount(void *m) { return 0; }
int RemoveMenu(void *m, int pos, int flags) { return 1; }
int DrawMenuBar(void *w) { return 1; }
int LockWindowUpdate(void *w) { return 1; }
int GetWindowLong(void *w, int index) { return 0; }
int SetWindowLong(void *w, int index, long value) { return 0; }
intptr_t ShellExecute(void *w, const char *op, const char *file, const char *params,
                      const char *dir, int show) { return 42; }
