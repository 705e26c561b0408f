/* Stands in for the two Windows shell path functions the plug-in calls through shlwapi.dll:
 * PathMatchSpec (FileFinder.cs) and PathRelativePathTo (MyCommands.cs). Strings arrive as UTF-8
 * (Mono marshals CharSet.Ansi and CharSet.Auto that way on Linux); both '/' and '\' separate. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define MAX_PATH 260
#define FILE_ATTRIBUTE_DIRECTORY 0x10

static int is_sep(char c) { return c == '/' || c == '\\'; }

/* One spec (up to ';' or the end) against a name: '*' any run, '?' one character, no case. */
static int match(const char *name, const char *spec)
{
    for (; *spec && *spec != ';'; name++, spec++) {
        if (*spec == '*') {
            do {
                if (match(name, spec + 1))
                    return 1;
            } while (*name++);
            return 0;
        }
        if (!*name || (*spec != '?' && tolower((unsigned char)*spec) != tolower((unsigned char)*name)))
            return 0;
        while (*spec == '?' && (name[1] & 0xC0) == 0x80)
            name++; /* '?' takes a whole UTF-8 character */
    }
    return !*name;
}

/* True when the file-name part of path matches one of the ';'-separated specs ("*.*" matches all). */
int PathMatchSpec(const char *path, const char *spec)
{
    const char *name = path;
    for (const char *p = path; *p; p++)
        if (is_sep(*p))
            name = p + 1;
    if (strcmp(spec, "*.*") == 0)
        return 1;
    while (*spec) {
        while (*spec == ' ')
            spec++;
        if (match(name, spec))
            return 1;
        while (*spec && *spec != ';')
            spec++;
        if (*spec)
            spec++;
    }
    return 0;
}

/* Splits a path at its separators; the first part is its root ("" for "/a", "C:" for "C:\a"). */
static int split(const char *path, const char *parts[], int lens[], int max)
{
    int n = 0;
    const char *p = path;
    for (;;) {
        const char *s = p;
        while (*p && !is_sep(*p))
            p++;
        if ((p > s || n == 0) && n < max) {
            parts[n] = s;
            lens[n++] = (int)(p - s);
        }
        if (!*p)
            return n;
        p++;
    }
}

/* The path from "from" (a folder, or a file when attrFrom lacks the directory bit) to "to", as
 * "./sub/a.dwg" or "../x/b.dwg"; false when the two have different roots or it exceeds MAX_PATH. */
int PathRelativePathTo(char *out, const char *from, unsigned attrFrom, const char *to, unsigned attrTo)
{
    const char *fp[MAX_PATH], *tp[MAX_PATH];
    int fl[MAX_PATH], tl[MAX_PATH], len = 0, i, common = 0;
    int fn = split(from, fp, fl, MAX_PATH), tn = split(to, tp, tl, MAX_PATH);
    (void)attrTo;
    if (!(attrFrom & FILE_ATTRIBUTE_DIRECTORY) && fn > 1)
        fn--;
    if (fl[0] != tl[0] || strncasecmp(fp[0], tp[0], fl[0]) != 0)
        return 0;
    while (common < fn && common < tn && fl[common] == tl[common]
           && strncasecmp(fp[common], tp[common], fl[common]) == 0)
        common++;
    out[0] = '\0';
    if (common == fn)
        len = 1, strcpy(out, ".");
    for (i = common; i < fn; i++) {
        if (len + 3 >= MAX_PATH)
            return 0;
        len += sprintf(out + len, i == common ? ".." : "/..");
    }
    for (i = common; i < tn; i++) {
        if (len + 1 + tl[i] >= MAX_PATH)
            return 0;
        len += sprintf(out + len, "/%.*s", tl[i], tp[i]);
    }
    return 1;
}
