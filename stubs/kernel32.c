/* Stand-in for the two calls of Windows' kernel32 that ftdi-helper makes: LoadLibrary and
   GetProcAddress, on top of dlopen and dlsym. Built as libkernel32.so beside ftdi-helper.exe. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <string.h>

void *LoadLibrary(const uint16_t *path)
{
    char name[4096], full[8192];
    size_t n = 0;
    /* The path comes as UTF-16; it is written out as UTF-8 for dlopen. */
    for (; *path && n < sizeof name - 4; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        if (c < 0x80) name[n++] = c;
        else if (c < 0x800) { name[n++] = 0xC0 | c >> 6; name[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { name[n++] = 0xE0 | c >> 12; name[n++] = 0x80 | (c >> 6 & 0x3F); name[n++] = 0x80 | (c & 0x3F); }
        else { name[n++] = 0xF0 | c >> 18; name[n++] = 0x80 | (c >> 12 & 0x3F); name[n++] = 0x80 | (c >> 6 & 0x3F); name[n++] = 0x80 | (c & 0x3F); }
    }
    name[n] = 0;
    Dl_info self;
    const char *slash;
    /* A bare name is looked for first in the folder this library was loaded from. */
    if (!strchr(name, '/') && dladdr((void *)LoadLibrary, &self) && (slash = strrchr(self.dli_fname, '/'))) {
        int dir = slash - self.dli_fname + 1;
        memcpy(full, self.dli_fname, dir);
        strcpy(full + dir, name);
        void *h = dlopen(full, RTLD_NOW);
        if (h) return h;
    }
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *mod, const char *name)
{
    return dlsym(mod, name);
}
