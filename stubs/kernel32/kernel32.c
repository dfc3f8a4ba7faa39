/* Stand-in for the two kernel32.dll calls that AppInfoCenter.Collector's Framework makes:
 * Windows' kernel32 is not on Linux. Mono resolves kernel32.dll against the running process,
 * so this library, preloaded with LD_PRELOAD into fastcgi-mono-server4, supplies them.
 * GetThreadTimes gives the calling thread's kernel and user time, in 100 ns units. */
#define _GNU_SOURCE
#include <stdint.h>
#include <sys/resource.h>

static int64_t to_100ns(struct timeval time)
{
    return (int64_t)time.tv_sec * 10000000 + (int64_t)time.tv_usec * 10;
}

void *GetCurrentThread(void)
{
    return (void *)-2; /* the pseudo handle for the calling thread */
}

int GetThreadTimes(void *thread, int64_t *creationTime, int64_t *exitTime, int64_t *kernelTime, int64_t *userTime)
{
    struct rusage usage;

    getrusage(RUSAGE_THREAD, &usage);
    *creationTime = 0;
    *exitTime = 0;
    *kernelTime = to_100ns(usage.ru_stime);
    *userTime = to_100ns(usage.ru_utime);
    return 1;
}
