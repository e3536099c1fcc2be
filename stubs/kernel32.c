/* Small working replacement for the one member of the Windows kernel32.dll that MainForm calls,
   WritePrivateProfileStringW (libkernel32.so, loaded through LD_PRELOAD: Mono looks kernel32 up in
   the process itself). It writes key=value into a section of an ini file: the key's line is
   replaced where the section has the key, added at the end of the section where it doesn't, and the
   section is added at the end where the file lacks it; every other line stays. Section and key
   match ignoring case. Returns nonzero on success, 0 when the file can't be written. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* UTF-16 from Mono to UTF-8; the caller frees the result. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* Whether the text from a to b, less the white space around it, equals name, ignoring case. */
static int same(const char *a, const char *b, const char *name)
{
    while (a < b && isspace((unsigned char)*a)) a++;
    while (b > a && isspace((unsigned char)b[-1])) b--;
    return (size_t)(b - a) == strlen(name) && strncasecmp(a, name, b - a) == 0;
}

int WritePrivateProfileStringW(const uint16_t *wsec, const uint16_t *wkey, const uint16_t *wval, const uint16_t *wfile)
{
    char *sec = utf8(wsec), *key = utf8(wkey), *val = utf8(wval), *file = utf8(wfile);
    char *old = NULL;
    size_t len = 0;
    FILE *f = fopen(file, "rb");
    if (f) {
        fseek(f, 0, SEEK_END); len = ftell(f); rewind(f);
        old = malloc(len + 1);
        len = fread(old, 1, len, f);
        fclose(f);
    }
    if (!old) old = malloc(1);
    old[len] = 0;

    /* Find where the new line goes: over the key's line (at..skip), or after the section's last
       non-blank line (at = skip), or at the end of the file with a new section header. */
    size_t at = len, skip = len;
    int insec = 0, found = 0, header = 1;
    for (char *l = old; *l && !found; ) {
        char *e = strchr(l, '\n'), *end = e ? e + 1 : l + strlen(l);
        char *t = l;
        while (t < end && isspace((unsigned char)*t)) t++;
        if (*t == '[') {
            char *r = memchr(t, ']', end - t);
            if (insec) break;
            insec = r && same(t + 1, r, sec);
            if (insec) { header = 0; at = skip = end - old; }
        } else if (insec && t < end) {
            char *eq = memchr(l, '=', end - l);
            if (eq && same(l, eq, key)) { at = l - old; skip = end - old; found = 1; }
            else at = skip = end - old;
        }
        l = end;
    }

    int ok = 0;
    if ((f = fopen(file, "wb"))) {
        fwrite(old, 1, at, f);
        if (at > 0 && old[at - 1] != '\n') fputc('\n', f);
        if (header) fprintf(f, "[%s]\n", sec);
        fprintf(f, "%s=%s\n", key, val);
        fwrite(old + skip, 1, len - skip, f);
        ok = fclose(f) == 0;
    }
    free(sec); free(key); free(val); free(file); free(old);
    return ok;
}
