/* Stand-in for kernel32.dll: the one call the provider makes, LoadLibrary(path), as dlopen. The
   path comes as UTF-16, so Mono binds LoadLibraryW, and dlopen takes it as UTF-8. */
#include <dlfcn.h>
#include <stdint.h>

__attribute__((visibility("default"))) void *LoadLibraryW(const uint16_t *path)
{
    char utf8[4096], *out = utf8;
    for (; *path && out < utf8 + sizeof utf8 - 4; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c < 0xDC00 && path[1] >= 0xDC00 && path[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++path - 0xDC00);
        int n = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *out++ = (n ? (0xFF << (7 - n)) & 0xFF : 0) | (c >> (6 * n));
        while (n--)
            *out++ = 0x80 | ((c >> (6 * n)) & 0x3F);
    }
    *out = 0;
    return dlopen(utf8, RTLD_NOW);
}
