/*
 * STAND-IN for the Windows API calls the programs make (kernel32 LoadLibraryEx, GetModuleFileName,
 * GetProcAddress, SetErrorMode; ntdll RtlGetVersion), which Linux doesn't have. Mono's dllmap in
 * the .config files beside the assemblies sends those imports here. The work is done with the
 * system loader: dlopen, the loaded file's real path and dlsym. Strings marked Unicode arrive as
 * UTF-16. RtlGetVersion reports Windows 10.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <limits.h>
#include <link.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static void narrow(const uint16_t *wide, char *text, size_t size)
{
    size_t length = 0;
    for (; *wide && length + 1 < size; wide++)
        text[length++] = *wide < 128 ? (char)*wide : '?';
    text[length] = 0;
}

void *LoadLibraryEx(const uint16_t *name, void *reserved, uint32_t flags)
{
    char path[PATH_MAX];
    narrow(name, path, sizeof path);
    void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    /* 126 is Windows' "module not found", 193 "not a valid image". */
    if (!handle) errno = access(path, 0) == 0 ? 193 : 126;
    return handle;
}

uint32_t GetModuleFileName(void *module, uint16_t *buffer, uint32_t size)
{
    struct link_map *map = NULL;
    char path[PATH_MAX];
    if (!module || dlinfo(module, RTLD_DI_LINKMAP, &map) != 0 || !map || !realpath(map->l_name, path))
    {
        errno = 126;
        return 0;
    }
    uint32_t length = 0;
    for (; path[length] && length + 1 < size; length++)
        buffer[length] = (unsigned char)path[length];
    buffer[length] = 0;
    return length;
}

void *GetProcAddress(void *module, const char *name)
{
    void *address = dlsym(module, name);
    if (!address) errno = 127;
    return address;
}

uint32_t SetErrorMode(uint32_t mode)
{
    return 0;
}

int32_t RtlGetVersion(int32_t *info)
{
    info[1] = 10; /* major */
    info[2] = 0;  /* minor */
    info[3] = 19045;
    return 0;
}
