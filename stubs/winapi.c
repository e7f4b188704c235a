/*
 * Stand-in for the parts of Windows that the launcher and the custom action call and that Mono
 * lacks here. It is loaded with LD_PRELOAD (stubs/start); its build is stubs/Caravan's.
 * - GetPrivateProfileString (kernel32.dll), as CustomString.ReadIni calls it: reads an INI file.
 * - The shell's open for Process.Start with UseShellExecute: Mono tries to run the file itself, so
 *   access, stat and execve let a URL pass as a program and hand it to stubs/browser, and let a .bat
 *   file pass as one and hand it to stubs/batch. Every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

static int (*real_access)(const char *, int);
static int (*real_stat)(const char *, struct stat *);
static int (*real_execve)(const char *, char *const[], char *const[]);
static char stubs_dir[4096];

/* Looked up before any fork, since the child of a threaded process must not take dlsym's locks. */
__attribute__((constructor)) static void init(void)
{
    Dl_info info;
    real_access = dlsym(RTLD_NEXT, "access");
    real_stat = dlsym(RTLD_NEXT, "stat");
    real_execve = dlsym(RTLD_NEXT, "execve");
    if (dladdr((void *)init, &info) && info.dli_fname) {
        snprintf(stubs_dir, sizeof stubs_dir, "%s", info.dli_fname);
        char *slash = strrchr(stubs_dir, '/');
        if (slash) *slash = 0;
    }
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

unsigned int GetPrivateProfileString(const char *section, const char *key, const char *def,
                                     char *returned, unsigned int size, const char *file)
{
    char line[4096];
    const char *value = def ? def : "";
    int in_section = 0;
    FILE *f = fopen(file, "r");
    while (f && fgets(line, sizeof line, f)) {
        char *s = trim(line), *mark;
        if (*s == '[' && (mark = strchr(s, ']'))) {
            *mark = 0;
            in_section = strcasecmp(trim(s + 1), section) == 0;
        } else if (in_section && (mark = strchr(s, '='))) {
            *mark = 0;
            if (strcasecmp(trim(s), key) == 0) {
                value = trim(mark + 1);
                break;
            }
        }
    }
    if (f) fclose(f);
    size_t n = strlen(value);
    if (n >= size) n = size - 1;
    memmove(returned, value, n);
    returned[n] = 0;
    return (unsigned int)n;
}

/* Where the URL starts in a path that Mono made of the working folder and a URL, else NULL. */
static const char *url_in(const char *path)
{
    const char *p = strstr(path, "://");
    if (!p) return NULL;
    while (p > path && isalpha((unsigned char)p[-1])) p--;
    return p;
}

static int is_bat(const char *path)
{
    size_t n = strlen(path);
    return n > 4 && strcasecmp(path + n - 4, ".bat") == 0;
}

int access(const char *path, int mode)
{
    if (url_in(path)) return 0;
    if (is_bat(path) && (mode & X_OK)) mode = R_OK;
    return real_access(path, mode);
}

int stat(const char *path, struct stat *buf)
{
    if (url_in(path)) {
        memset(buf, 0, sizeof *buf);
        buf->st_mode = S_IFREG | 0755;
        return 0;
    }
    return real_stat(path, buf);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    const char *url = url_in(path);
    if (url || is_bat(path)) {
        char stand_in[4200];
        snprintf(stand_in, sizeof stand_in, "%s/%s", stubs_dir, url ? "browser" : "batch");
        char *const args[] = { stand_in, (char *)(url ? url : path), NULL };
        return real_execve(stand_in, args, envp);
    }
    return real_execve(path, argv, envp);
}
