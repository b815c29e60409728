/*
 * Stand-in for the Windows loader calls of kernel32.dll that SaDeviceProbeWorker (002) and the
 * plug-in's SaEmbeddedNativeLoader make: LoadLibraryExW, LoadLibraryW, GetProcAddress and
 * FreeLibrary, done over dlopen/dlsym/dlclose. Built as libkernel32.so: Mono resolves
 * DllImport("kernel32.dll") to that name in the calling assembly's folder.
 * On failure errno is set to the Win32 code Windows gives (Mono reads errno for
 * Marshal.GetLastWin32Error when SetLastError is true).
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127

/* CharSet.Unicode strings arrive as UTF-16; dlopen takes UTF-8. */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0, o = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | (c >> 18); out[o++] = 0x80 | ((c >> 12) & 0x3F); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

void *LoadLibraryW(const uint16_t *fileName)
{
    if (!fileName) { errno = ERROR_MOD_NOT_FOUND; return NULL; }
    char *path = utf16_to_utf8(fileName);
    if (!path) { errno = ERROR_NOT_ENOUGH_MEMORY; return NULL; }
    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (!module) errno = ERROR_MOD_NOT_FOUND;
    return module;
}

/* The search flags have no meaning for dlopen: a full path is loaded as given. */
void *LoadLibraryExW(const uint16_t *fileName, void *file, uint32_t flags)
{
    (void)file;
    (void)flags;
    return LoadLibraryW(fileName);
}

void *GetProcAddress(void *module, const char *procName)
{
    void *proc = module && procName ? dlsym(module, procName) : NULL;
    if (!proc) errno = ERROR_PROC_NOT_FOUND;
    return proc;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}
