// Stand-in for kernel32.dll's CreateHardLink under Mono: the launcher's .config maps the call here.
// The launcher declares it CharSet.Unicode, so the names arrive as UTF-16; Win32 returns nonzero on success.
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    }
    *o = 0;
    return s;
}

int32_t CreateHardLinkW(const uint16_t *lpFileName, const uint16_t *lpExistingFileName, void *lpSecurityAttributes)
{
    char *to = utf8(lpFileName), *from = utf8(lpExistingFileName);
    int ok = to && from && link(from, to) == 0;
    free(to);
    free(from);
    return ok;
}
