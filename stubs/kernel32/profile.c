/* Stand-in for the kernel32 profile functions of IniFile (src/ConfigForm.cs), which Mono lacks.
   Strings arrive as UTF-16; the file is UTF-8. */
#include <ctype.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar;

/* Where a key stands: its trimmed value, and where a new key of its section would go. */
struct spot { size_t value, value_end, insert; int section; };

/* Converts len bytes; the output stops at a whole character when room runs out. */
static size_t convert(const char *to, const char *from, const void *in, size_t len, void *out, size_t room)
{
    iconv_t cd = iconv_open(to, from);
    char *source = (char *)in, *target = out;
    iconv(cd, &source, &len, &target, &room);
    iconv_close(cd);
    return target - (char *)out;
}

static char *utf8(const wchar *s)
{
    size_t n = 0;
    char *out;
    while (s[n]) n++;
    /* A unit takes at most 3 bytes, and a surrogate pair 4 for its 2 units. */
    out = malloc(n * 3 + 1);
    out[convert("UTF-8", "UTF-16LE", s, n * 2, out, n * 3)] = 0;
    return out;
}

static void trim(const char *buf, size_t *from, size_t *to)
{
    while (*from < *to && isspace((unsigned char)buf[*from])) (*from)++;
    while (*to > *from && isspace((unsigned char)buf[*to - 1])) (*to)--;
}

/* Names match without regard to case or the blanks around them. */
static int same(const char *buf, size_t from, size_t to, const char *name)
{
    trim(buf, &from, &to);
    return strlen(name) == to - from && strncasecmp(buf + from, name, to - from) == 0;
}

/* Returns 1 when section holds key. s->insert is just past the section's last line that is
   neither blank nor a comment; s->section tells whether the section was found at all. */
static int find(const char *buf, size_t len, const char *section, const char *key, struct spot *s)
{
    size_t pos = 0, from, to;
    const char *mark;
    int in = 0;
    s->section = 0;
    while (pos < len) {
        from = pos;
        while (pos < len && buf[pos] != '\n') pos++;
        to = pos;
        if (pos < len) pos++;
        trim(buf, &from, &to);
        if (from == to || buf[from] == ';') continue;
        mark = memchr(buf + from, buf[from] == '[' ? ']' : '=', to - from);
        if (buf[from] == '[') {
            in = same(buf, from + 1, mark ? (size_t)(mark - buf) : to, section);
            if (in) { s->section = 1; s->insert = pos; }
        } else if (in) {
            s->insert = pos;
            if (mark && same(buf, from, mark - buf, key)) {
                s->value = mark - buf + 1;
                s->value_end = to;
                trim(buf, &s->value, &s->value_end);
                return 1;
            }
        }
    }
    return 0;
}

/* Reads the file at path and finds section/key in it. */
static int lookup(const wchar *section16, const wchar *key16, const wchar *path16, char **buf, size_t *len, struct spot *s)
{
    char *section = utf8(section16), *key = utf8(key16), *path = utf8(path16);
    FILE *f = fopen(path, "rb");
    size_t size = 0;
    int found;
    *len = 0;
    *buf = malloc(1);
    /* A missing file reads as empty. */
    while (f && !feof(f) && !ferror(f)) {
        *buf = realloc(*buf, size += 4096);
        *len += fread(*buf + *len, 1, size - *len - 1, f);
    }
    if (f) fclose(f);
    (*buf)[*len] = 0;
    found = find(*buf, *len, section, key, s);
    free(section);
    free(key);
    free(path);
    return found;
}

unsigned GetPrivateProfileStringW(const wchar *section, const wchar *key, const wchar *fallback, wchar *out, unsigned size, const wchar *path)
{
    char *buf;
    size_t len;
    struct spot s;
    unsigned n;
    if (size == 0) return 0;
    /* At most size - 1 units and a terminator, as kernel32 copies. */
    if (lookup(section, key, path, &buf, &len, &s))
        n = convert("UTF-16LE", "UTF-8", buf + s.value, s.value_end - s.value, out, (size - 1) * 2) / 2;
    else
        for (n = 0; fallback && fallback[n] && n + 1 < size; n++) out[n] = fallback[n];
    out[n] = 0;
    free(buf);
    return n;
}

int GetPrivateProfileIntW(const wchar *section, const wchar *key, int fallback, const wchar *path)
{
    char *buf, *value;
    size_t len;
    struct spot s;
    int result = fallback;
    if (lookup(section, key, path, &buf, &len, &s)) {
        /* strtol is given the value alone, so an empty value reads 0, not the next line. */
        value = strndup(buf + s.value, s.value_end - s.value);
        result = (int)strtol(value, NULL, 10);
        free(value);
    }
    free(buf);
    return result;
}

int WritePrivateProfileStringW(const wchar *section16, const wchar *key16, const wchar *value16, const wchar *path16)
{
    char *buf, *section = utf8(section16), *key = utf8(key16), *value = utf8(value16), *path = utf8(path16);
    char *text = malloc(strlen(section) + strlen(key) + strlen(value) + 8);
    size_t len, at, cut;
    struct spot s;
    FILE *f;
    int ok;
    if (lookup(section16, key16, path16, &buf, &len, &s)) {
        at = s.value;
        cut = s.value_end;
        strcpy(text, value);
    } else {
        at = cut = s.section ? s.insert : len;
        /* A last line without its newline gets one before the new line. */
        sprintf(text, s.section ? "%s%s%s=%s\n" : "%s[%s]\n%s=%s\n",
                at > 0 && buf[at - 1] != '\n' ? "\n" : "", s.section ? "" : section, key, value);
    }
    f = fopen(path, "wb");
    ok = f && fwrite(buf, 1, at, f) == at && fputs(text, f) >= 0 && fwrite(buf + cut, 1, len - cut, f) == len - cut;
    if (f && fclose(f) != 0) ok = 0;
    free(buf);
    free(text);
    free(section);
    free(key);
    free(value);
    free(path);
    return ok;
}
