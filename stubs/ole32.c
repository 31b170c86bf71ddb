/* Stand-in for the Windows shell's link object behind ole32's CoCreateInstance,
   for running the setup under Mono on Linux, which has no COM. Built as
   libole32.so, which Mono loads for "ole32.dll" when LD_LIBRARY_PATH names its
   folder. CLSID_ShellLink gives an object that answers IShellLinkW and
   IPersistFile in the slot order of ShellLink.cs and of
   System.Runtime.InteropServices.ComTypes.IPersistFile. It keeps what the
   setters hand it, and Save writes the link file as plain text, one value a
   line. Methods nobody calls return E_NOTIMPL. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)

#define IID_IUnknown 0x00000000
#define IID_IPersistFile 0x0000010B
#define CLSID_ShellLink 0x00021401
#define IID_IShellLinkW 0x000214F9

enum { PATH, ARGUMENTS, WORKING_DIRECTORY, DESCRIPTION, ICON, COUNT };
static const char *names[COUNT] = { "Target", "Arguments", "WorkingDirectory", "Description", "Icon" };

typedef struct {
    void **shellLink;   /* IShellLinkW, also the object's IUnknown */
    void **persistFile; /* IPersistFile */
    int refs;
    char *values[COUNT];
    int iconIndex;
} Link;

/* The GUIDs here differ only in their first field: {xxxxxxxx-0000-0000-C000-000000000046}. */
static int is(const GUID *g, uint32_t a)
{
    static const uint8_t tail[8] = { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };
    return g->a == a && g->b == 0 && g->c == 0 && memcmp(g->d, tail, 8) == 0;
}

static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
            *p++ = 0x80 | (c & 0x3F);
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
            *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return out;
}

static Link *of_persist(void *self) { return (Link *)((void ***)self - 1); }

static HRESULT query(Link *link, const GUID *iid, void **out)
{
    if (is(iid, IID_IUnknown) || is(iid, IID_IShellLinkW)) *out = &link->shellLink;
    else if (is(iid, IID_IPersistFile)) *out = &link->persistFile;
    else { *out = NULL; return E_NOINTERFACE; }
    link->refs++;
    return S_OK;
}

static uint32_t release(Link *link)
{
    if (--link->refs > 0) return link->refs;
    for (int i = 0; i < COUNT; i++) free(link->values[i]);
    free(link);
    return 0;
}

static HRESULT set(Link *link, int which, const uint16_t *value)
{
    free(link->values[which]);
    link->values[which] = utf8(value);
    return S_OK;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static uint32_t link_add_ref(Link *self) { return ++self->refs; }
static HRESULT set_description(Link *self, const uint16_t *s) { return set(self, DESCRIPTION, s); }
static HRESULT set_working_directory(Link *self, const uint16_t *s) { return set(self, WORKING_DIRECTORY, s); }
static HRESULT set_arguments(Link *self, const uint16_t *s) { return set(self, ARGUMENTS, s); }
static HRESULT set_path(Link *self, const uint16_t *s) { return set(self, PATH, s); }

static HRESULT set_icon_location(Link *self, const uint16_t *s, int index)
{
    self->iconIndex = index;
    return set(self, ICON, s);
}

static HRESULT persist_query(void *self, const GUID *iid, void **out) { return query(of_persist(self), iid, out); }
static uint32_t persist_add_ref(void *self) { return ++of_persist(self)->refs; }
static uint32_t persist_release(void *self) { return release(of_persist(self)); }

static HRESULT save(void *self, const uint16_t *fileName, int remember)
{
    Link *link = of_persist(self);
    char *path = utf8(fileName);
    FILE *file = fopen(path, "w");
    free(path);
    if (!file) return E_FAIL;
    for (int i = 0; i < COUNT; i++) {
        if (!link->values[i]) continue;
        fprintf(file, "%s=%s", names[i], link->values[i]);
        if (i == ICON) fprintf(file, ",%d", link->iconIndex);
        fputc('\n', file);
    }
    return fclose(file) == 0 ? S_OK : E_FAIL;
}

#define NI ((void *)not_implemented)

static void *shell_link_methods[] = {
    query, link_add_ref, release,
    NI /* GetPath */, NI /* GetIDList */, NI /* SetIDList */, NI /* GetDescription */,
    set_description, NI /* GetWorkingDirectory */, set_working_directory,
    NI /* GetArguments */, set_arguments, NI /* GetHotkey */, NI /* SetHotkey */,
    NI /* GetShowCmd */, NI /* SetShowCmd */, NI /* GetIconLocation */, set_icon_location,
    NI /* SetRelativePath */, NI /* Resolve */, set_path,
};

static void *persist_file_methods[] = {
    persist_query, persist_add_ref, persist_release,
    NI /* GetClassID */, NI /* IsDirty */, NI /* Load */, save, NI /* SaveCompleted */, NI /* GetCurFile */,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    *out = NULL;
    if (!is(clsid, CLSID_ShellLink)) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    Link *link = calloc(1, sizeof *link);
    link->shellLink = shell_link_methods;
    link->persistFile = persist_file_methods;
    link->refs = 1;
    HRESULT result = query(link, iid, out);
    release(link);
    return result;
}
