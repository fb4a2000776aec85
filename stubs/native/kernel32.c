/* Plain stand-in for kernel32.dll on Linux: only GetCurrentThreadId, which Common.cs imports.
   Built as kernel32.dll.so. */
#define _GNU_SOURCE
#include <unistd.h>
#include <sys/syscall.h>

unsigned int GetCurrentThreadId(void)
{
    return (unsigned int)syscall(SYS_gettid);
}
