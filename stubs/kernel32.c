/*
 * Stand-in for the Windows kernel32.dll process and console calls that CoreShutdown and
 * ProcessIdentity make, for runs on Linux under Mono (loaded with LD_PRELOAD, see stubs/env).
 * A console is a Linux session (getsid); Ctrl+Break is SIGINT; image paths come from /proc/PID/exe.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dirent.h>
#include <dlfcn.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

typedef int (*handler_t)(unsigned int);

static pid_t console = -1; /* the attached session, -1 before any Attach or Free: the own one */
static handler_t handlers[16];
static int handler_count;

static pid_t current_console(void) { return console == -1 ? getsid(0) : console; }

void *OpenProcess(unsigned int rights, int inherit, int pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d", pid);
    return pid > 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

int QueryFullProcessImageName(void *process, unsigned int flags, uint16_t *buffer, int *size)
{
    char path[64], target[4096];
    snprintf(path, sizeof path, "/proc/%d/exe", (int)(intptr_t)process);
    ssize_t n = readlink(path, target, sizeof target - 1);
    if (n < 0 || n >= *size) return 0;
    int length = 0;
    for (ssize_t i = 0; i < n; length++)
    {
        /* UTF-8 to UTF-16 for the one-, two- and three-byte forms that a path holds */
        unsigned char c = (unsigned char)target[i];
        int extra = c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        unsigned int code = extra == 2 ? c & 0x0F : extra == 1 ? c & 0x1F : c;
        for (i++; extra-- > 0 && i < n; i++) code = (code << 6) | ((unsigned char)target[i] & 0x3F);
        buffer[length] = (uint16_t)code;
    }
    buffer[length] = 0;
    *size = length;
    return 1;
}

int CloseHandle(void *handle) { return 1; }

int FreeConsole(void)
{
    console = 0;
    return 1;
}

int AttachConsole(unsigned int pid)
{
    if (console != 0) return 0;
    pid_t sid = getsid((pid_t)pid);
    if (sid < 0) return 0;
    console = sid;
    return 1;
}

/* Fills ids with the processes of the attached session plus the caller; returns the total. */
unsigned int GetConsoleProcessList(unsigned int *ids, unsigned int count)
{
    pid_t sid = current_console(), self = getpid();
    unsigned int total = 0;
    if (sid <= 0) return 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    if (proc == NULL) return 0;
    while ((entry = readdir(proc)) != NULL)
    {
        pid_t pid = (pid_t)atoi(entry->d_name);
        if (pid <= 0 || pid == self || getsid(pid) != sid) continue;
        if (total < count) ids[total] = (unsigned int)pid;
        total++;
    }
    closedir(proc);
    if (total < count) ids[total] = (unsigned int)self;
    return total + 1;
}

int SetConsoleCtrlHandler(handler_t handler, int add)
{
    if (add)
    {
        if (handler_count == 16) return 0;
        handlers[handler_count++] = handler;
        return 1;
    }
    for (int i = 0; i < handler_count; i++)
        if (handlers[i] == handler)
        {
            handlers[i] = handlers[--handler_count];
            return 1;
        }
    return 0;
}

/*
 * Group 0 is every process on the console: the others get SIGINT, the caller runs its handlers.
 * Mono's Process.WaitForExit can't wait for a process that the caller didn't start (it answers at
 * once), so the event is delivered when the signalled processes are gone, or after 4 s.
 */
int GenerateConsoleCtrlEvent(unsigned int type, unsigned int group)
{
    unsigned int ids[1024];
    pid_t self = getpid();
    if (group != 0 || current_console() <= 0) return 0;
    unsigned int total = GetConsoleProcessList(ids, 1024);
    for (unsigned int i = 0; i < total && i < 1024; i++)
        if ((pid_t)ids[i] != self) kill((pid_t)ids[i], SIGINT);
    for (int i = handler_count - 1; i >= 0; i--)
        if (handlers[i](type)) break;
    for (int waited = 0; waited < 4000; waited += 10)
    {
        unsigned int left = 0;
        for (unsigned int i = 0; i < total && i < 1024; i++)
            if ((pid_t)ids[i] != self && OpenProcess(0, 0, (int)ids[i]) != NULL) left++;
        if (left == 0) break;
        usleep(10000);
    }
    return 1;
}

/*
 * Windows keeps a process's start time fixed (GetProcessTimes), and CoreShutdown compares it
 * between two processes. Mono works out another process's start time, once a process, right after
 * reading /proc/PID/stat: gettimeofday() less CLOCK_MONOTONIC_COARSE in whole milliseconds, plus
 * the jiffies from that file, which differs from one process to the next. On that path alone the
 * wall clock is read in whole milliseconds and the coarse reading that follows is that time less
 * the boot time in /proc/stat, so every process sees the same start time.
 */
static __thread struct timeval last_wall;
static __thread int stat_read, wall_pending;

FILE *fopen(const char *path, const char *mode)
{
    static FILE *(*real)(const char *, const char *);
    size_t length = strlen(path);
    if (real == NULL) real = (FILE *(*)(const char *, const char *))dlsym(RTLD_NEXT, "fopen");
    stat_read = strncmp(path, "/proc/", 6) == 0 && isdigit((unsigned char)path[6]) &&
        length > 11 && strcmp(path + length - 5, "/stat") == 0;
    return real(path, mode);
}

int gettimeofday(struct timeval *tv, void *tz)
{
    static int (*real)(struct timeval *, void *);
    if (real == NULL) real = (int (*)(struct timeval *, void *))dlsym(RTLD_NEXT, "gettimeofday");
    int result = real(tv, tz);
    if (result == 0 && tv != NULL && stat_read)
    {
        tv->tv_usec -= tv->tv_usec % 1000;
        last_wall = *tv;
        wall_pending = 1;
    }
    stat_read = 0;
    return result;
}

int clock_gettime(clockid_t clock, struct timespec *ts)
{
    static int (*real)(clockid_t, struct timespec *);
    static long long boot;
    if (real == NULL) real = (int (*)(clockid_t, struct timespec *))dlsym(RTLD_NEXT, "clock_gettime");
    int pending = wall_pending;
    wall_pending = 0;
    if (clock != CLOCK_MONOTONIC_COARSE || !pending) return real(clock, ts);
    if (boot == 0)
    {
        char line[256];
        FILE *stat = fopen("/proc/stat", "r");
        while (stat != NULL && fgets(line, sizeof line, stat) != NULL)
            if (sscanf(line, "btime %lld", &boot) == 1) break;
        if (stat != NULL) fclose(stat);
        if (boot == 0) return real(clock, ts);
    }
    ts->tv_sec = last_wall.tv_sec - boot;
    ts->tv_nsec = last_wall.tv_usec * 1000L;
    return 0;
}
