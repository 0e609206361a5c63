/* Stand-in for kernel32's LoadLibrary (Windows only): TALRETO.exe.config maps kernel32.dll here,
 * and the UTF-16 path Program passes is opened with dlopen. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibrary(const uint16_t *path)
{
    size_t n = 0, i, o = 0;
    while (path[n]) n++;
    char *utf8 = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = path[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (path[++i] - 0xDC00);
        if (c < 0x80) utf8[o++] = c;
        else if (c < 0x800) { utf8[o++] = 0xC0 | c >> 6; utf8[o++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { utf8[o++] = 0xE0 | c >> 12; utf8[o++] = 0x80 | (c >> 6 & 63); utf8[o++] = 0x80 | (c & 63); }
        else { utf8[o++] = 0xF0 | c >> 18; utf8[o++] = 0x80 | (c >> 12 & 63); utf8[o++] = 0x80 | (c >> 6 & 63); utf8[o++] = 0x80 | (c & 63); }
    }
    utf8[o] = 0;
    void *handle = dlopen(utf8, RTLD_NOW);
    free(utf8);
    return handle;
}
