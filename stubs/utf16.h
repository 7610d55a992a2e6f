/* UTF-16 to UTF-8 and back, for the stand-ins: Windows' strings cross as UTF-16. */
#include <stddef.h>
#include <stdint.h>

typedef uint16_t WCH;

static char *to8(const WCH *s, char *o, size_t n)
{
    size_t k = 0;
    for (; s && *s && k + 4 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            o[k++] = c;
        else if (c < 0x800)
            o[k++] = 0xC0 | c >> 6, o[k++] = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            o[k++] = 0xE0 | c >> 12, o[k++] = 0x80 | (c >> 6 & 0x3F), o[k++] = 0x80 | (c & 0x3F);
        else
            o[k++] = 0xF0 | c >> 18, o[k++] = 0x80 | (c >> 12 & 0x3F), o[k++] = 0x80 | (c >> 6 & 0x3F),
            o[k++] = 0x80 | (c & 0x3F);
    }
    o[k] = 0;
    return o;
}

static void to16(const char *s, WCH *o, size_t n)
{
    const unsigned char *u = (const unsigned char *)s;
    size_t k = 0;
    while (*u && k + 2 < n) {
        uint32_t c = *u++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*u & 0xC0) == 0x80)
            c = c << 6 | (*u++ & 0x3F);
        if (c >= 0x10000)
            c -= 0x10000, o[k++] = 0xD800 | c >> 10, o[k++] = 0xDC00 | (c & 0x3FF);
        else
            o[k++] = c;
    }
    o[k] = 0;
}
