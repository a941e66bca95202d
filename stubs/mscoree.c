/*
 * Stand-in for Windows' mscoree.dll, which Mono does not have. Only GetCORSystemDirectory, the one
 * function that InstallationFinalizer calls: it names the folder that holds this library, where the
 * stand-in ngen.exe lies beside it, as UTF-16 in the caller's buffer, with the length that it used.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

int GetCORSystemDirectory(uint16_t *buffer, int cchBuffer, int *dwLength)
{
    Dl_info info;
    if (!dladdr((void *)GetCORSystemDirectory, &info) || !info.dli_fname)
        return -1;
    const char *end = strrchr(info.dli_fname, '/');
    int n = end ? (int)(end - info.dli_fname) : 0;
    if (n + 1 > cchBuffer)
        return -1;
    for (int i = 0; i < n; i++)
        buffer[i] = (unsigned char)info.dli_fname[i];
    buffer[n] = 0;
    *dwLength = n + 1;
    return 0;
}
