/*
 * Stand-in for the Windows kernel32, user32 and dwmapi entry points the project's code imports
 * (DllImport "kernel32.dll", "user32.dll", "dwmapi.dll"). It is used only when running under Mono
 * on Linux, where the generated MONO_CONFIG file maps those three names to this library; on
 * Windows the real DLLs are used and this file is not built.
 *
 * The file calls do the real work: CreateFileW opens the path through Mono's own io layer
 * (corlib's System.IO.MonoIO.Open), so the handle is one SafeFileHandle and FileStream accept and
 * close; GetFileInformationByHandle answers from fstat; GetFinalPathNameByHandleW from readlink of
 * /proc/self/fd/N. Failures leave the Win32 error code in errno, which is what
 * Marshal.GetLastWin32Error() returns under Mono.
 *
 * There is no Win32 window manager under Mono's X11 Windows Forms, so the window-manager calls
 * answer plain success (IsIconic: not minimized; GetDpiForWindow: 96; DwmSetWindowAttribute: S_OK).
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* Mono embedding API, exported by the mono executable and resolved when this library is loaded. */
typedef struct MonoDomain MonoDomain;
typedef struct MonoImage MonoImage;
typedef struct MonoClass MonoClass;
typedef struct MonoMethod MonoMethod;
typedef struct MonoMethodSignature MonoMethodSignature;
typedef struct MonoType MonoType;
typedef struct MonoObject MonoObject;
typedef struct MonoString MonoString;
MonoDomain *mono_domain_get(void);
MonoImage *mono_get_corlib(void);
MonoClass *mono_class_from_name(MonoImage *image, const char *name_space, const char *name);
MonoMethod *mono_class_get_methods(MonoClass *klass, void **iter);
const char *mono_method_get_name(MonoMethod *method);
MonoMethodSignature *mono_method_signature(MonoMethod *method);
uint32_t mono_signature_get_param_count(MonoMethodSignature *sig);
MonoType *mono_signature_get_params(MonoMethodSignature *sig, void **iter);
int mono_type_get_type(MonoType *type);
MonoString *mono_string_new_utf16(MonoDomain *domain, const uint16_t *text, int32_t len);
MonoObject *mono_runtime_invoke(MonoMethod *method, void *obj, void **params, MonoObject **exc);
void *mono_object_unbox(MonoObject *obj);
void *mono_threads_enter_gc_unsafe_region(void **stackdata);
void mono_threads_exit_gc_unsafe_region(void *cookie, void **stackdata);

#define MONO_TYPE_STRING 0x0e

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u

#define FILE_ATTRIBUTE_READONLY 0x1u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u

typedef struct { uint32_t low, high; } FILETIME;
typedef struct
{
    uint32_t attributes;
    FILETIME creation, access, write;
    uint32_t volume, sizeHigh, sizeLow, links, indexHigh, indexLow;
} BY_HANDLE_FILE_INFORMATION;

/* Descriptors opened with FILE_FLAG_OPEN_REPARSE_POINT on a symbolic link, indexed by fd, with the
 * identity of the file they were opened on so a reused descriptor is recognized and forgotten. */
typedef struct { int used; dev_t dev; ino_t ino; } LinkEntry;
static LinkEntry *links;
static int link_count;
static pthread_mutex_t link_lock = PTHREAD_MUTEX_INITIALIZER;

static void remember_link(int fd, int is_link, const struct stat *st)
{
    pthread_mutex_lock(&link_lock);
    if (is_link && fd >= link_count)
    {
        int count = fd + 64;
        LinkEntry *grown = realloc(links, count * sizeof(LinkEntry));
        if (grown)
        {
            memset(grown + link_count, 0, (count - link_count) * sizeof(LinkEntry));
            links = grown; link_count = count;
        }
    }
    if (fd < link_count)
    {
        links[fd].used = is_link;
        if (is_link) { links[fd].dev = st->st_dev; links[fd].ino = st->st_ino; }
    }
    pthread_mutex_unlock(&link_lock);
}

static int is_remembered_link(int fd, const struct stat *st)
{
    int found = 0;
    pthread_mutex_lock(&link_lock);
    if (fd < link_count && links[fd].used)
    {
        if (links[fd].dev == st->st_dev && links[fd].ino == st->st_ino) found = 1;
        else links[fd].used = 0;
    }
    pthread_mutex_unlock(&link_lock);
    return found;
}

/* corlib's IntPtr MonoIO.Open(string, FileMode, FileAccess, FileShare, FileOptions, out MonoIOError). */
static MonoMethod *find_monoio_open(void)
{
    static MonoMethod *cached;
    if (cached) return cached;
    MonoClass *klass = mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO");
    if (!klass) return NULL;
    void *iter = NULL;
    MonoMethod *method;
    while ((method = mono_class_get_methods(klass, &iter)))
    {
        if (strcmp(mono_method_get_name(method), "Open") != 0) continue;
        MonoMethodSignature *sig = mono_method_signature(method);
        if (mono_signature_get_param_count(sig) != 6) continue;
        void *params = NULL;
        MonoType *first = mono_signature_get_params(sig, &params);
        if (first && mono_type_get_type(first) == MONO_TYPE_STRING) { cached = method; break; }
    }
    return cached;
}

static size_t utf16_length(const uint16_t *text)
{
    size_t n = 0;
    while (text[n]) n++;
    return n;
}

/* UTF-16 to UTF-8, for the lstat of the path; returns NULL when out of memory. */
static char *utf8_from_utf16(const uint16_t *text)
{
    size_t n = utf16_length(text), o = 0;
    char *out = malloc(n * 3 + 1);
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | (c >> 12 & 0x3F)); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return out;
}

/* Whether the last component of path is a symbolic link; backslashes (MONO_IOMAP) count as '/'. */
static int last_component_is_link(const uint16_t *path)
{
    char *name = utf8_from_utf16(path);
    if (!name) return 0;
    size_t n = strlen(name);
    while (n > 1 && (name[n - 1] == '/' || name[n - 1] == '\\')) name[--n] = 0;
    struct stat st;
    int result = lstat(name, &st);
    if (result != 0 && strchr(name, '\\'))
    {
        for (char *p = name; *p; p++) if (*p == '\\') *p = '/';
        result = lstat(name, &st);
    }
    free(name);
    return result == 0 && S_ISLNK(st.st_mode);
}

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, void *template_file)
{
    (void)security; (void)template_file;
    if (!path || creation < 1 || creation > 5) { errno = ERROR_INVALID_PARAMETER; return -1; }
    /* CREATE_NEW..TRUNCATE_EXISTING (1..5) have the values of FileMode CreateNew..Truncate. */
    int mode = (int)creation;
    /* FileAccess Read 1, Write 2, ReadWrite 3; FILE_READ_ATTRIBUTES (0x80) alone opens for reading. */
    int file_access = (access & GENERIC_WRITE) ? ((access & GENERIC_READ) ? 3 : 2) : 1;
    int file_share = (int)(share & 7);
    int options = 0;
    int error = 0;
    intptr_t handle = -1;

    void *stackdata;
    void *cookie = mono_threads_enter_gc_unsafe_region(&stackdata);
    MonoMethod *open = find_monoio_open();
    if (!open) error = ERROR_INVALID_PARAMETER;
    else
    {
        MonoString *name = mono_string_new_utf16(mono_domain_get(), path, (int32_t)utf16_length(path));
        void *args[6] = { name, &mode, &file_access, &file_share, &options, &error };
        MonoObject *exception = NULL;
        MonoObject *boxed = mono_runtime_invoke(open, NULL, args, &exception);
        if (exception || !boxed) { if (!error) error = ERROR_INVALID_PARAMETER; }
        else handle = *(intptr_t *)mono_object_unbox(boxed);
    }
    mono_threads_exit_gc_unsafe_region(cookie, &stackdata);

    if (handle == -1) { errno = error ? error : ERROR_INVALID_HANDLE; return -1; }
    struct stat st;
    int is_link = (flags & FILE_FLAG_OPEN_REPARSE_POINT) && fstat((int)handle, &st) == 0 && last_component_is_link(path);
    remember_link((int)handle, is_link, &st);
    errno = 0;
    return handle;
}

static FILETIME filetime(struct timespec t)
{
    /* 100 ns ticks since 1601-01-01. */
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ull) * 10000000ull + (uint64_t)t.tv_nsec / 100;
    FILETIME f = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return f;
}

int GetFileInformationByHandle(intptr_t handle, BY_HANDLE_FILE_INFORMATION *info)
{
    struct stat st;
    if (handle < 0 || !info || fstat((int)handle, &st) != 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    memset(info, 0, sizeof *info);
    info->attributes = S_ISDIR(st.st_mode) ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
    if (is_remembered_link((int)handle, &st)) info->attributes |= FILE_ATTRIBUTE_REPARSE_POINT;
    /* Linux keeps no creation time here; the change time stands for it. */
    info->creation = filetime(st.st_ctim);
    info->access = filetime(st.st_atim);
    info->write = filetime(st.st_mtim);
    info->volume = (uint32_t)st.st_dev;
    info->sizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
    info->sizeLow = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->indexHigh = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->indexLow = (uint32_t)st.st_ino;
    errno = 0;
    return 1;
}

/* Returns the length in characters without the terminator, or, when the buffer is too small, the
 * size needed including it; 0 on failure. */
uint32_t GetFinalPathNameByHandleW(intptr_t handle, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    (void)flags;
    char link[64], target[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t n = handle < 0 ? -1 : readlink(link, target, sizeof target);
    if (n < 0 || n >= (ssize_t)sizeof target) { errno = ERROR_INVALID_HANDLE; return 0; }
    /* UTF-8 to UTF-16; a byte that is not valid UTF-8 becomes U+FFFD. */
    uint16_t *wide = malloc(((size_t)n * 2 + 1) * sizeof(uint16_t));
    if (!wide) { errno = ERROR_INVALID_PARAMETER; return 0; }
    uint32_t w = 0;
    const unsigned char *s = (const unsigned char *)target;
    for (ssize_t i = 0; i < n;)
    {
        uint32_t c = s[i]; int extra = c < 0x80 ? 0 : (c & 0xE0) == 0xC0 ? 1 : (c & 0xF0) == 0xE0 ? 2 : (c & 0xF8) == 0xF0 ? 3 : -1;
        if (extra < 0 || i + extra >= n) { wide[w++] = 0xFFFD; i++; continue; }
        c = extra == 0 ? c : extra == 1 ? (c & 0x1F) : extra == 2 ? (c & 0x0F) : (c & 0x07);
        int ok = 1;
        for (int k = 1; k <= extra; k++) { if ((s[i + k] & 0xC0) != 0x80) ok = 0; c = c << 6 | (s[i + k] & 0x3F); }
        if (!ok) { wide[w++] = 0xFFFD; i++; continue; }
        i += extra + 1;
        if (c >= 0x10000) { c -= 0x10000; wide[w++] = (uint16_t)(0xD800 + (c >> 10)); wide[w++] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
        else wide[w++] = (uint16_t)c;
    }
    if (!buffer || w + 1 > length) { free(wide); errno = ERROR_INSUFFICIENT_BUFFER; return w + 1; }
    memcpy(buffer, wide, w * sizeof(uint16_t));
    buffer[w] = 0;
    free(wide);
    errno = 0;
    return w;
}

/* Window-manager calls: plain success. */
int SetForegroundWindow(void *window) { (void)window; return 1; }
int ShowWindow(void *window, int command) { (void)window; (void)command; return 1; }
int IsIconic(void *window) { (void)window; return 0; }
int SetWindowPos(void *window, void *after, int x, int y, int width, int height, uint32_t flags)
{ (void)window; (void)after; (void)x; (void)y; (void)width; (void)height; (void)flags; errno = 0; return 1; }
int RedrawWindow(void *window, void *rect, void *region, uint32_t flags) { (void)window; (void)rect; (void)region; (void)flags; return 1; }
/* The import has the default CharSet, and Mono finds it under its own name before trying "A". */
intptr_t SendMessage(void *window, int32_t message, intptr_t w, intptr_t l) { (void)window; (void)message; (void)w; (void)l; return 0; }
int ReleaseCapture(void) { return 1; }
uint32_t GetDpiForWindow(void *window) { (void)window; return 96; }
int32_t DwmSetWindowAttribute(void *window, int32_t attribute, const void *value, int32_t size)
{ (void)window; (void)attribute; (void)value; (void)size; return 0; }
