/*
 * Stand-in for the proxy core sing-box.exe (a host program that can't be had here): it starts a
 * session of its own, as the real core has its own console, and waits; SIGINT ends it with 0.
 */
#include <signal.h>
#include <stdlib.h>
#include <unistd.h>

static void stop(int signal) { _exit(0); }

int main(void)
{
    setsid();
    signal(SIGINT, stop);
    for (;;) pause();
}
