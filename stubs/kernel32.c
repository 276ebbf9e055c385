/*
 * Stand-in for the Windows kernel32.dll process and console calls that CoreShutdown and
 * ProcessIdentity make, for runs on Linux under Mono (loaded with LD_PRELOAD, see stubs/env).
 * A console is a Linux session (getsid); Ctrl+Break is SIGINT; image paths come from /proc/PID/exe.
 */
#include <dirent.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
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

/* Group 0 is every process on the console: the others get SIGINT, the caller runs its handlers. */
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
    return 1;
}
