/*
 * Stand-in for the Windows version: an LD_PRELOAD library over libc's uname() that reports the
 * release 6.1.7601 (Windows 7), which Mono gives as Environment.OSVersion, so that the setup menu
 * runs past its OS check as it does on a supported Windows. Everything else is the real uname().
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf)
{
    int (*real_uname)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int result = real_uname(buf);
    if (result == 0)
        strcpy(buf->release, "6.1.7601");
    return result;
}
