/*
 * mb_renderer.c -- stand-in for the native PDF renderer mb_renderer.dll.
 * It reads only the PDF's own page tree and page sizes (/MediaBox, /Rotate) and
 * renders blank white pages: no content, fonts, links or decryption. A file whose
 * trailer has /Encrypt asks for a password and then accepts any non-empty one.
 *
 * The exports match the [DllImport]s of PdfLibrary in
 * SelbeVel/src/PdfLibrary.cs (Cdecl; a C# bool is marshalled as a
 * 4-byte int, ref/out as pointers, strings as char*). Page numbers are 0-based.
 * Plain C99, libc only.
 */
#include <ctype.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#define CALL __cdecl
#else
#define EXPORT __attribute__((visibility("default")))
#define CALL
#endif

#define MAX_DOCS 64          /* size of the handle table: ids are 0..MAX_DOCS-1 */
#define MAX_DEPTH 32         /* page tree depth limit (guards against cycles) */
#define MAX_PAGES 100000
#define MAX_OBJS 10000000

enum { NO_OPEN_SLOTS = -2, FAILED_TO_LOAD = -1 };   /* FileManager.PDF_* */

typedef struct { double w, h; int rotate; } Page;
typedef struct { int used, forced, npages; Page *pages; } Doc;

static Doc docs[MAX_DOCS];
static int max_files = 6;    /* FileManager.DEFAULT_MAX_FILES_TO_LOAD */

/* ---------------------------------------------------------------- lexing */

typedef struct {
    const char *buf, *end;
    long *obj;               /* obj[n] = offset just after "n g obj", or -1 */
    int nobj;
} Pdf;

static int is_ws(int c) { return c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '\f' || c == 0; }
static int is_delim(int c) { return c && strchr("()<>[]{}/%", c) != NULL; }
static int is_end(const char *p, const char *e) { return p >= e || is_ws(*p) || is_delim(*p); }
static int is_char(const char *p, const char *e, char c) { return p && p < e && *p == c; }

static const char *find(const char *p, const char *e, const char *s)
{
    size_t n = strlen(s);
    for (; p && p + n <= e; p++) {
        p = memchr(p, s[0], (size_t)(e - p));
        if (!p || p + n > e) return NULL;
        if (memcmp(p, s, n) == 0) return p;
    }
    return NULL;
}

static const char *rfind(const char *b, const char *e, const char *s)
{
    size_t n = strlen(s);
    for (const char *p = e - n; p >= b; p--)
        if (*p == s[0] && memcmp(p, s, n) == 0) return p;
    return NULL;
}

static const char *skip_ws(const char *p, const char *e)
{
    while (p < e) {
        if (is_ws(*p)) p++;
        else if (*p == '%') while (p < e && *p != '\n' && *p != '\r') p++;
        else break;
    }
    return p;
}

/* Skips one token or one whole string/array/dictionary. */
static const char *skip_value(const char *p, const char *e)
{
    p = skip_ws(p, e);
    if (p >= e) return e;
    if (*p == '(') {
        int depth = 0;
        for (; p < e; p++) {
            if (*p == '\\') p++;
            else if (*p == '(') depth++;
            else if (*p == ')' && --depth == 0) return p + 1;
        }
        return e;
    }
    if (*p == '<' && p + 1 < e && p[1] == '<') {
        for (p += 2;;) {
            p = skip_ws(p, e);
            if (p >= e) return e;
            if (*p == '>' && p + 1 < e && p[1] == '>') return p + 2;
            p = skip_value(p, e);
        }
    }
    if (*p == '[') {
        for (p++;;) {
            p = skip_ws(p, e);
            if (p >= e) return e;
            if (*p == ']') return p + 1;
            p = skip_value(p, e);
        }
    }
    if (*p == '<') { const char *q = memchr(p, '>', (size_t)(e - p)); return q ? q + 1 : e; }
    if (*p == '/') p++;
    else if (is_delim(*p)) return p + 1;             /* stray ) ] > { } */
    while (p < e && !is_ws(*p) && !is_delim(*p)) p++;
    return p;
}

/* Reads a number (no locale: "612", "-3.5", ".5"). Returns the end, or NULL. */
static const char *parse_num(const char *p, const char *e, double *v)
{
    double x = 0, scale = 0;
    int neg = 0, any = 0;
    p = skip_ws(p, e);
    if (p < e && (*p == '-' || *p == '+')) neg = *p++ == '-';
    for (; p < e; p++) {
        if (isdigit((unsigned char)*p)) { x = x * 10 + (*p - '0'); if (scale) scale *= 10; any = 1; }
        else if (*p == '.' && !scale) scale = 1;
        else break;
    }
    if (!any) return NULL;
    *v = (neg ? -x : x) / (scale ? scale : 1);
    return p;
}

/* "n g R" at p: returns n, or -1 when p holds no indirect reference. */
static int parse_ref(const char *p, const char *e)
{
    double n, g;
    const char *q = parse_num(p, e, &n);
    if (!q || !is_end(q, e) || !(q = parse_num(q, e, &g)) || !is_end(q, e)) return -1;
    q = skip_ws(q, e);
    return (q < e && *q == 'R' && is_end(q + 1, e) && n >= 0 && n < MAX_OBJS) ? (int)n : -1;
}

/* Body of object n (just after "obj"), or NULL. */
static const char *object(const Pdf *f, int n)
{
    return (n >= 0 && n < f->nobj && f->obj[n] >= 0) ? f->buf + f->obj[n] : NULL;
}

/* Follows one indirect reference: the value at p, or the object it points to. */
static const char *resolve(const Pdf *f, const char *p)
{
    int n;
    if (!p) return NULL;
    n = parse_ref(p, f->end);
    return n < 0 ? p : object(f, n);
}

/* Value of /key at the top level of the dictionary at p, or NULL. */
static const char *dict_get(const char *p, const char *e, const char *key)
{
    size_t kl = strlen(key);
    if (!p) return NULL;
    p = skip_ws(p, e);
    if (p + 1 >= e || p[0] != '<' || p[1] != '<') return NULL;
    for (p += 2;;) {
        const char *k;
        p = skip_ws(p, e);
        if (p >= e || *p != '/') return NULL;         /* ">>" ends the dictionary */
        k = p + 1;
        p = skip_value(p, e);
        if ((size_t)(p - k) == kl && memcmp(k, key, kl) == 0) return skip_ws(p, e);
        p = skip_value(p, e);                         /* the value; "n g R" goes on below */
        while ((p = skip_ws(p, e)) < e && *p != '/' && *p != '>') p = skip_value(p, e);
    }
}

static int name_is(const char *p, const char *e, const char *name)
{
    size_t n = strlen(name);
    if (!p || p >= e || *p != '/' || (size_t)(e - p - 1) < n || memcmp(p + 1, name, n) != 0) return 0;
    return is_end(p + 1 + n, e);
}

/* ------------------------------------------------------- file structure */

/* Indexes every "n g obj" in the file (both xref forms; later copies win),
 * skipping stream data. Objects inside compressed object streams are not seen. */
static void index_objects(Pdf *f)
{
    const char *b = f->buf, *e = f->end, *p = b + 1;   /* "obj" needs a number before it */
    int cap = 0;
    while ((p = find(p, e, "obj")) != NULL) {
        const char *q = p - 1, *body = p + 3, *eo, *st;
        long n = 0, mul = 1;
        if (!is_end(body, e) || q < b || !is_ws(*q)) { p += 3; continue; }
        while (q >= b && is_ws(*q)) q--;                  /* generation */
        if (q < b || !isdigit((unsigned char)*q)) { p += 3; continue; }
        while (q >= b && isdigit((unsigned char)*q)) q--;
        if (q < b || !is_ws(*q)) { p += 3; continue; }
        while (q >= b && is_ws(*q)) q--;                  /* object number */
        if (q < b || !isdigit((unsigned char)*q)) { p += 3; continue; }
        for (; q >= b && isdigit((unsigned char)*q) && mul < MAX_OBJS; q--, mul *= 10) n += (*q - '0') * mul;
        if ((q >= b && !is_ws(*q) && !is_delim(*q)) || n >= MAX_OBJS) { p += 3; continue; }
        if (n >= cap) {
            int ncap = n * 2 + 64 < MAX_OBJS ? (int)n * 2 + 64 : MAX_OBJS;
            long *t = realloc(f->obj, (size_t)ncap * sizeof *t);
            if (!t) return;
            for (int i = cap; i < ncap; i++) t[i] = -1;
            f->obj = t; cap = ncap;
        }
        f->obj[n] = (long)(body - b);
        if (n >= f->nobj) f->nobj = (int)n + 1;
        eo = find(body, e, "endobj");
        st = find(body, eo ? eo : e, "stream");
        if (st) { const char *es = find(st + 6, e, "endstream"); p = es ? es + 9 : st + 6; }
        else p = eo ? eo + 6 : body;
    }
}

/* The trailer dictionary: classic "trailer << >>" or the xref stream's dictionary. */
static const char *trailer(const Pdf *f)
{
    const char *e = f->end, *p = rfind(f->buf, e, "startxref"), *t;
    double off;
    if (p && parse_num(p + 9, e, &off) && off >= 0 && off < (double)(e - f->buf)) {
        const char *x = skip_ws(f->buf + (long)off, e);
        if (x + 4 <= e && memcmp(x, "xref", 4) == 0) {
            if ((t = find(x, e, "trailer")) != NULL) return skip_ws(t + 7, e);
        } else if ((t = find(x, e, "obj")) != NULL && t - x < 32) {
            if (dict_get(t + 3, e, "Root")) return skip_ws(t + 3, e);
        }
    }
    t = rfind(f->buf, e, "trailer");
    return t ? skip_ws(t + 7, e) : NULL;
}

typedef struct { Page *v; int n, cap, visits; } PageList;

static void add_page(PageList *out, Page pg)
{
    if (out->n == out->cap) {
        int ncap = out->cap ? out->cap * 2 : 16;
        Page *t = realloc(out->v, (size_t)ncap * sizeof *t);
        if (!t) return;
        out->v = t; out->cap = ncap;
    }
    out->v[out->n++] = pg;
}

/* Walks a page tree node; /MediaBox and /Rotate are inherited from parents. */
static void walk(const Pdf *f, const char *node, Page inh, int depth, PageList *out)
{
    const char *e = f->end, *v, *kids, *type;
    double r, x0, y0, x1, y1;
    if (!node || depth > MAX_DEPTH || out->n >= MAX_PAGES || ++out->visits > 4 * MAX_PAGES) return;
    if ((v = resolve(f, dict_get(node, e, "MediaBox"))) != NULL && is_char(v = skip_ws(v, e), e, '[')
        && (v = parse_num(v + 1, e, &x0)) && (v = parse_num(v, e, &y0))
        && (v = parse_num(v, e, &x1)) && parse_num(v, e, &y1) && x1 != x0 && y1 != y0) {
        inh.w = x1 > x0 ? x1 - x0 : x0 - x1;
        inh.h = y1 > y0 ? y1 - y0 : y0 - y1;
    }
    if ((v = resolve(f, dict_get(node, e, "Rotate"))) != NULL && parse_num(v, e, &r)) inh.rotate = (int)r;
    type = dict_get(node, e, "Type");
    kids = resolve(f, dict_get(node, e, "Kids"));
    if (kids && is_char(kids = skip_ws(kids, e), e, '[') && !name_is(type, e, "Page")) {
        for (const char *p = kids + 1;;) {
            int n;
            p = skip_ws(p, e);
            if (p >= e || *p == ']') break;
            if ((n = parse_ref(p, e)) >= 0) {
                walk(f, object(f, n), inh, depth + 1, out);
                p = skip_value(skip_value(p, e), e);  /* n g, then R below */
            }
            p = skip_value(p, e);
        }
    } else if (!type || name_is(type, e, "Page")) {
        add_page(out, inh);
    }
}

/* Reads the file and its page list. Returns the page count, or -1. */
static int read_pdf(const char *path, const char *password, int *need_password, Page **pages)
{
    FILE *fp = fopen(path, "rb");
    char *buf = NULL;
    long len;
    Pdf f = { 0 };
    PageList out = { 0 };
    const char *tr, *root, *e;
    Page def = { 612, 792, 0 };

    if (!fp) return -1;
    if (fseek(fp, 0, SEEK_END) == 0 && (len = ftell(fp)) > 0 && fseek(fp, 0, SEEK_SET) == 0
        && (buf = malloc((size_t)len)) != NULL && fread(buf, 1, (size_t)len, fp) != (size_t)len) {
        free(buf); buf = NULL;
    }
    fclose(fp);
    if (!buf) return -1;
    f.buf = buf; f.end = e = buf + len;
    if (!find(buf, len < 1024 ? e : buf + 1024, "%PDF-")) { free(buf); return -1; }

    index_objects(&f);
    tr = trailer(&f);
    if (tr && dict_get(tr, e, "Encrypt") && (!password || !*password)) {
        *need_password = 1;
        free(f.obj); free(buf);
        return -1;
    }
    root = resolve(&f, dict_get(tr, e, "Root"));
    for (int n = 0; !root && n < f.nobj; n++)          /* no usable trailer: find the catalog */
        if (object(&f, n) && name_is(dict_get(object(&f, n), e, "Type"), e, "Catalog")) root = object(&f, n);
    root = resolve(&f, dict_get(root, e, "Pages"));
    walk(&f, root, def, 0, &out);
    free(f.obj); free(buf);
    if (out.n == 0) { free(out.v); return -1; }        /* pages not reachable (e.g. object streams) */
    *pages = out.v;
    return out.n;
}

/* -------------------------------------------------------------- exports */

static Doc *get_doc(int id) { return (id >= 0 && id < MAX_DOCS && docs[id].used) ? &docs[id] : NULL; }

static int free_doc(int id)
{
    Doc *d = get_doc(id);
    if (!d) return 0;
    free(d->pages);
    memset(d, 0, sizeof *d);
    return 1;
}

/* Returns a document id >= 0, -1 on failure (*needPassword = 1 when a password
 * is missing), or -2 when max_files documents are open and forceLoad is false.
 * A forced load past the limit is freed again by FreeForceLoadedDocument. */
EXPORT int CALL LoadPdf(const char *fileName, int tryrepair, int *needPassword, const char *password, int forceLoad)
{
    int open = 0, slot = -1, npages, need = 0;
    Page *pages = NULL;
    (void)tryrepair;                                    /* the object scan always "repairs" */
    if (needPassword) *needPassword = 0;
    for (int i = 0; i < MAX_DOCS; i++) {
        if (docs[i].used && !docs[i].forced) open++;
        else if (!docs[i].used && slot < 0) slot = i;
    }
    if (slot < 0 || (!forceLoad && open >= max_files)) return NO_OPEN_SLOTS;
    if (!fileName || (npages = read_pdf(fileName, password, &need, &pages)) < 0) {
        if (needPassword) *needPassword = need;
        return FAILED_TO_LOAD;
    }
    docs[slot].used = 1;
    docs[slot].forced = open >= max_files;
    docs[slot].npages = npages;
    docs[slot].pages = pages;
    return slot;
}

EXPORT int CALL GetPdfPageCount(int documentId)
{
    Doc *d = get_doc(documentId);
    return d ? d->npages : 0;
}

/* Page size in points (1/72 inch), with the page's /Rotate plus rotation (degrees) applied. */
static int page_dim(int documentId, int page, int rotation, int want_width)
{
    Doc *d = get_doc(documentId);
    int r, swap;
    if (!d || page < 0 || page >= d->npages) return 0;
    r = ((d->pages[page].rotate + rotation) % 360 + 360) % 360;
    swap = r == 90 || r == 270;
    return (int)((want_width != swap ? d->pages[page].w : d->pages[page].h) + 0.5);
}

EXPORT int CALL GetImageWidth(int documentId, int page, int rotation) { return page_dim(documentId, page, rotation, 1); }
EXPORT int CALL GetImageHeight(int documentId, int page, int rotation) { return page_dim(documentId, page, rotation, 0); }

/* Renders width x height pixels (bpWidth x bpHeight if those are <= 0) as Rgb24,
 * 3 bytes per pixel, rows padded to 4 bytes. Every byte is 0xFF, so the page is
 * white whatever row stride the caller reads it with. Free with FreeMemory. */
EXPORT void CALL RenderBitmap(int documentId, int pageNum, double zoomX, double zoomY, int rotation,
                              int left, int top, int width, int height, int savePage,
                              int bpWidth, int bpHeight, int *byteCount, unsigned char **bytes)
{
    Doc *d = get_doc(documentId);
    size_t stride, size;
    (void)zoomX; (void)zoomY; (void)rotation; (void)left; (void)top; (void)savePage;
    if (byteCount) *byteCount = 0;
    if (bytes) *bytes = NULL;
    if (!byteCount || !bytes || !d || pageNum < 0 || pageNum >= d->npages) return;
    if (width <= 0 || height <= 0) { width = bpWidth; height = bpHeight; }
    if (width <= 0 || height <= 0) return;
    stride = ((size_t)width * 3 + 3) & ~(size_t)3;
    size = stride * (size_t)height;
    if (size / stride != (size_t)height || size > INT_MAX || !(*bytes = malloc(size))) return;
    memset(*bytes, 0xFF, size);
    *byteCount = (int)size;
}

EXPORT void CALL FreeMemory(void **memory)
{
    if (memory) { free(*memory); *memory = NULL; }
}

EXPORT void CALL ClearCaches(void) { /* no render cache to drop */ }
EXPORT int CALL ClearDocument(int documentId) { return free_doc(documentId); }
EXPORT int CALL ForceClearDocument(int documentId) { return free_doc(documentId); }

EXPORT int CALL FreeForceLoadedDocument(void)
{
    int freed = 0;
    for (int i = 0; i < MAX_DOCS; i++)
        if (docs[i].used && docs[i].forced) freed += free_doc(i);
    return freed;
}

EXPORT int CALL SetMaxFilesToLoad(int filesToLoad)
{
    max_files = filesToLoad < 1 ? 1 : filesToLoad > MAX_DOCS ? MAX_DOCS : filesToLoad;
    return max_files;
}

EXPORT int CALL SetMaxMemory(int maxMemory) { return maxMemory; }   /* kept, unused */
EXPORT void CALL SetNightMode(int nightMode) { (void)nightMode; }    /* kept, pages stay white */

/* Links are not read: no list, no entries. */
EXPORT int CALL GetPdfLinks(int docId, int page) { (void)docId; (void)page; return 0; }

EXPORT int CALL GetPdfLink(int index, void **arrayPtr)
{
    (void)index;
    if (arrayPtr) *arrayPtr = NULL;
    return 0;
}

EXPORT void CALL DeletePdfLinks(void) { }
