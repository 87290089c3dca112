/*
 * STAND-IN for the Windows Filtering Platform engine (fwpuclnt.dll) and the few kernel32.dll calls
 * that 001_IxroVia's idm-wfp.exe imports, so the helper runs under Mono off Windows. Built by the
 * build into native/ as libfwpuclnt.so and libkernel32.so. It filters no traffic: it keeps the
 * sublayers and filters (key, id, name, layer, sublayer, weight, action, conditions) in one readable
 * state file, $IDM_STUB_STATE/wfp-filters.txt (default $TMPDIR/idm-stub-state), shared by every
 * process under a file lock. Objects added in a dynamic session go when its handle closes or its
 * process is gone. Drive letters map to \Device\HarddiskVolumeN with C: as volume 1.
 */
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <unistd.h>

#define FWP_E_FILTER_NOT_FOUND   0x80320003u
#define FWP_E_SUBLAYER_NOT_FOUND 0x80320007u
#define FWP_E_ALREADY_EXISTS     0x80320009u
#define FWP_E_IN_USE             0x8032000Au
#define FWP_E_NO_TXN_IN_PROGRESS 0x8032000Du
#define FWP_E_TXN_IN_PROGRESS    0x8032000Eu
#define E_INVALIDARG             0x80070057u
#define FWPM_SESSION_FLAG_DYNAMIC 1u
#define TYPE_UINT8 1u
#define TYPE_UINT16 2u
#define TYPE_UINT32 3u
#define TYPE_BYTE_BLOB 12u
#define MAXOBJ 4096

typedef struct { uint8_t b[16]; } GUID;
typedef struct { uint32_t size; uint8_t *data; } FWP_BYTE_BLOB;
typedef struct { uint32_t type; uint64_t value; } FWP_VALUE0;
typedef struct { uint16_t *name; uint16_t *description; } FWPM_DISPLAY_DATA0;
typedef struct { GUID fieldKey; uint32_t matchType; FWP_VALUE0 conditionValue; } FWPM_FILTER_CONDITION0;
typedef struct { uint32_t type; GUID filterType; } FWPM_ACTION0;
typedef struct {   /* the real x64 layout */
    GUID filterKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey;
    FWP_BYTE_BLOB providerData; GUID layerKey; GUID subLayerKey; FWP_VALUE0 weight;
    uint32_t numFilterConditions; FWPM_FILTER_CONDITION0 *filterCondition; FWPM_ACTION0 action;
    union { uint64_t rawContext; GUID providerContextKey; } ctx; GUID *reserved; uint64_t filterId;
    FWP_VALUE0 effectiveWeight;
} FWPM_FILTER0;
typedef struct { GUID subLayerKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; GUID *providerKey;
                 FWP_BYTE_BLOB providerData; uint16_t weight; } FWPM_SUBLAYER0;
typedef struct { GUID sessionKey; FWPM_DISPLAY_DATA0 displayData; uint32_t flags; } FWPM_SESSION0_HEAD;

typedef struct {
    int filter;                 /* 1 filter, 0 sublayer */
    char key[40], layer[40], sub[40], owner[32], action[8], name[256], conds[1024];
    unsigned long long id;
    unsigned weight;
} Obj;
typedef struct { Obj o[MAXOBJ]; int n; unsigned long long next_id; } State;
typedef struct { int dynamic; char owner[32]; char *snapshot; } Engine;
typedef struct { State st; int pos; } EnumHandle;

static int session_seq = 0;
static State g;   /* working copy, loaded under the file lock by each call */

static void state_path(char *buf, size_t len, const char *file) {
    const char *dir = getenv("IDM_STUB_STATE");
    char def[512];
    if (!dir || !*dir) { const char *t = getenv("TMPDIR"); snprintf(def, sizeof def, "%s/idm-stub-state", t && *t ? t : "/tmp"); dir = def; }
    mkdir(dir, 0777);
    snprintf(buf, len, "%s/%s", dir, file);
}

static int lock_state(void) {
    char p[600]; state_path(p, sizeof p, "wfp-filters.lock");
    int fd = open(p, O_RDWR | O_CREAT, 0666);
    if (fd >= 0) flock(fd, LOCK_EX);
    return fd;
}
static void unlock_state(int fd) { if (fd >= 0) { flock(fd, LOCK_UN); close(fd); } }

static void guid_str(const GUID *g, char *out) {
    const uint8_t *b = g->b;
    sprintf(out, "%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x",
            b[3], b[2], b[1], b[0], b[5], b[4], b[7], b[6], b[8], b[9], b[10], b[11], b[12], b[13], b[14], b[15]);
}
static void str_guid(const char *s, GUID *g) {
    unsigned v[16];
    sscanf(s, "%2x%2x%2x%2x-%2x%2x-%2x%2x-%2x%2x-%2x%2x%2x%2x%2x%2x", &v[3], &v[2], &v[1], &v[0], &v[5], &v[4], &v[7], &v[6],
           &v[8], &v[9], &v[10], &v[11], &v[12], &v[13], &v[14], &v[15]);
    for (int i = 0; i < 16; i++) g->b[i] = (uint8_t)v[i];
}

static void utf16_to_utf8(const uint16_t *w, char *out, size_t len) {
    size_t o = 0;
    for (; w && *w && o + 4 < len; w++) {
        unsigned c = *w;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | (c >> 6)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | (c >> 12)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

static int owner_alive(const char *owner) {
    int pid = atoi(owner);
    return pid <= 0 || kill(pid, 0) == 0 || errno == EPERM;
}

/* Loads the state, dropping what dead dynamic sessions left behind. */
static void load(State *st) {
    char p[600], line[2048];
    state_path(p, sizeof p, "wfp-filters.txt");
    st->n = 0; st->next_id = 1;
    FILE *f = fopen(p, "r");
    if (!f) return;
    while (fgets(line, sizeof line, f) && st->n < MAXOBJ) {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "next_id\t%llu", &st->next_id) == 1) continue;
        Obj *o = &st->o[st->n];
        memset(o, 0, sizeof *o);
        char *fld[10]; int k = 0;
        for (char *s = line, *t; k < 10 && s; s = t) { t = strchr(s, '\t'); if (t) *t++ = 0; fld[k++] = s; }
        if (k >= 6 && strcmp(fld[0], "sublayer") == 0) {
            snprintf(o->key, sizeof o->key, "%s", fld[1]); o->weight = (unsigned)atoi(fld[2]);
            snprintf(o->owner, sizeof o->owner, "%s", fld[3]); snprintf(o->name, sizeof o->name, "%s", fld[4]);
        } else if (k == 10 && strcmp(fld[0], "filter") == 0) {
            o->filter = 1; snprintf(o->key, sizeof o->key, "%s", fld[1]); o->id = strtoull(fld[2], NULL, 10);
            snprintf(o->layer, sizeof o->layer, "%s", fld[3]); snprintf(o->sub, sizeof o->sub, "%s", fld[4]);
            o->weight = (unsigned)atoi(fld[5]); snprintf(o->action, sizeof o->action, "%s", fld[6]);
            snprintf(o->owner, sizeof o->owner, "%s", fld[7]); snprintf(o->name, sizeof o->name, "%s", fld[8]);
            snprintf(o->conds, sizeof o->conds, "%s", fld[9]);
        } else continue;
        if (owner_alive(o->owner)) st->n++;
    }
    fclose(f);
}

static void save(const State *st) {
    char p[600], tmp[620];
    state_path(p, sizeof p, "wfp-filters.txt");
    snprintf(tmp, sizeof tmp, "%s.%d", p, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    fprintf(f, "# WFP engine stand-in state. owner 0 = persistent, else <pid>.<session> of a dynamic session\n");
    fprintf(f, "next_id\t%llu\n", st->next_id);
    for (int i = 0; i < st->n; i++) {
        const Obj *o = &st->o[i];
        if (!o->filter) fprintf(f, "sublayer\t%s\t%u\t%s\t%s\t-\n", o->key, o->weight, o->owner, o->name);
        else fprintf(f, "filter\t%s\t%llu\t%s\t%s\t%u\t%s\t%s\t%s\t%s\n", o->key, o->id, o->layer, o->sub, o->weight,
                     o->action, o->owner, o->name, o->conds[0] ? o->conds : "-");
    }
    fclose(f);
    rename(tmp, p);
}

static int find(const State *st, int filter, const char *key) {
    for (int i = 0; i < st->n; i++) if (st->o[i].filter == filter && strcmp(st->o[i].key, key) == 0) return i;
    return -1;
}
static void drop(State *st, int i) { st->o[i] = st->o[--st->n]; }

/* ---- kernel32 ---- */
static unsigned volume_of(uint16_t letter) { return (unsigned)(toupper(letter) - 'C' + 1); }

uint32_t QueryDosDeviceW(const uint16_t *device, uint16_t *target, uint32_t max) {
    if (!device || !isalpha(device[0]) || device[1] != ':' || device[2] != 0) return 0;
    char s[64];
    int n = snprintf(s, sizeof s, "\\Device\\HarddiskVolume%u", volume_of(device[0]));
    if ((uint32_t)n + 2 > max) return 0;
    for (int i = 0; i < n; i++) target[i] = (uint16_t)s[i];
    target[n] = 0; target[n + 1] = 0;
    return (uint32_t)n + 2;
}

void *OpenProcess(uint32_t access, int inherit, int pid) {
    (void)access; (void)inherit;
    if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM)) return NULL;
    return (void *)(intptr_t)pid;
}

int GetExitCodeProcess(void *h, uint32_t *code) {
    int pid = (int)(intptr_t)h;
    *code = (kill(pid, 0) == 0 || errno == EPERM) ? 259u : 0u;
    return 1;
}

/* ---- fwpuclnt ---- */
uint32_t FwpmEngineOpen0(void *server, uint32_t authn, void *auth, const FWPM_SESSION0_HEAD *session, void **engine) {
    (void)server; (void)authn; (void)auth;
    Engine *e = calloc(1, sizeof *e);
    e->dynamic = session && (session->flags & FWPM_SESSION_FLAG_DYNAMIC);
    if (e->dynamic) snprintf(e->owner, sizeof e->owner, "%d.%d", (int)getpid(), ++session_seq);
    else strcpy(e->owner, "0");
    *engine = e;
    return 0;
}

uint32_t FwpmEngineClose0(void *engine) {
    Engine *e = engine;
    if (!e) return E_INVALIDARG;
    if (e->dynamic) {
        int fd = lock_state();
        State *st = &g; load(st);
        for (int i = st->n - 1; i >= 0; i--) if (strcmp(st->o[i].owner, e->owner) == 0) drop(st, i);
        save(st);
        unlock_state(fd);
    }
    free(e->snapshot);
    free(e);
    return 0;
}

static char *read_all(void) {
    char p[600]; state_path(p, sizeof p, "wfp-filters.txt");
    FILE *f = fopen(p, "r");
    if (!f) return strdup("");
    fseek(f, 0, SEEK_END); long n = ftell(f); fseek(f, 0, SEEK_SET);
    char *b = malloc((size_t)n + 1);
    b[fread(b, 1, (size_t)n, f)] = 0;
    fclose(f);
    return b;
}

uint32_t FwpmTransactionBegin0(void *engine, uint32_t flags) {
    Engine *e = engine; (void)flags;
    if (e->snapshot) return FWP_E_TXN_IN_PROGRESS;
    int fd = lock_state(); e->snapshot = read_all(); unlock_state(fd);
    return 0;
}

uint32_t FwpmTransactionCommit0(void *engine) {
    Engine *e = engine;
    if (!e->snapshot) return FWP_E_NO_TXN_IN_PROGRESS;
    free(e->snapshot); e->snapshot = NULL;
    return 0;
}

/* Abort puts back the state as it was when the transaction began. */
uint32_t FwpmTransactionAbort0(void *engine) {
    Engine *e = engine;
    if (!e->snapshot) return FWP_E_NO_TXN_IN_PROGRESS;
    char p[600]; state_path(p, sizeof p, "wfp-filters.txt");
    int fd = lock_state();
    FILE *f = fopen(p, "w");
    if (f) { fputs(e->snapshot, f); fclose(f); }
    unlock_state(fd);
    free(e->snapshot); e->snapshot = NULL;
    return 0;
}

uint32_t FwpmSubLayerAdd0(void *engine, const FWPM_SUBLAYER0 *s, void *sd) {
    Engine *e = engine; (void)sd;
    State *st = &g; char key[40];
    guid_str(&s->subLayerKey, key);
    int fd = lock_state(); load(st);
    uint32_t hr = 0;
    if (find(st, 0, key) >= 0) hr = FWP_E_ALREADY_EXISTS;
    else {
        Obj *o = &st->o[st->n++];
        memset(o, 0, sizeof *o);
        strcpy(o->key, key); strcpy(o->owner, e->owner); o->weight = s->weight;
        utf16_to_utf8(s->displayData.name, o->name, sizeof o->name);
        save(st);
    }
    unlock_state(fd);
    return hr;
}

uint32_t FwpmSubLayerDeleteByKey0(void *engine, const GUID *k) {
    (void)engine;
    State *st = &g; char key[40];
    guid_str(k, key);
    int fd = lock_state(); load(st);
    uint32_t hr = 0;
    int i = find(st, 0, key);
    if (i < 0) hr = FWP_E_SUBLAYER_NOT_FOUND;
    else {
        for (int j = 0; j < st->n; j++) if (st->o[j].filter && strcmp(st->o[j].sub, key) == 0) hr = FWP_E_IN_USE;
        if (!hr) { drop(st, i); save(st); }
    }
    unlock_state(fd);
    return hr;
}

static void describe_conditions(const FWPM_FILTER0 *f, char *out, size_t len) {
    static const char *APP_ID = "d78e1e87-8644-4ea5-9437-d809ecefc971", *PROTO = "3971ef2b-623e-4f9a-8cb1-6e79b806b9a7",
                      *PORT = "c35a604d-d22b-4e1a-91b4-68f674ee674b", *FLAGS = "632ce23b-5167-435c-86d7-e903684aa80c";
    size_t o = 0; out[0] = 0;
    for (uint32_t i = 0; i < f->numFilterConditions && o + 1 < len; i++) {
        const FWPM_FILTER_CONDITION0 *c = &f->filterCondition[i];
        char field[40], text[600];
        guid_str(&c->fieldKey, field);
        const char *name = strcmp(field, APP_ID) == 0 ? "appid" : strcmp(field, PROTO) == 0 ? "proto"
                         : strcmp(field, PORT) == 0 ? "port" : strcmp(field, FLAGS) == 0 ? "flags" : field;
        if (c->conditionValue.type == TYPE_BYTE_BLOB) {
            const FWP_BYTE_BLOB *b = (const FWP_BYTE_BLOB *)(uintptr_t)c->conditionValue.value;
            uint16_t w[300] = {0};
            uint32_t n = b && b->data ? b->size / 2 : 0;
            if (n > 299) n = 299;
            if (n) memcpy(w, b->data, n * 2);
            utf16_to_utf8(w, text, sizeof text);
        } else snprintf(text, sizeof text, "%llu", (unsigned long long)(c->conditionValue.value & 0xFFFFFFFFu));
        o += (size_t)snprintf(out + o, len - o, "%s%s=%s", i ? "|" : "", name, text);
        if (c->matchType != 0 && o + 1 < len) o += (size_t)snprintf(out + o, len - o, "~m%u", c->matchType);
    }
}

uint32_t FwpmFilterAdd0(void *engine, const FWPM_FILTER0 *f, void *sd, uint64_t *id) {
    Engine *e = engine; (void)sd;
    State *st = &g; char key[40], sub[40];
    guid_str(&f->filterKey, key); guid_str(&f->subLayerKey, sub);
    int fd = lock_state(); load(st);
    uint32_t hr = 0;
    if (find(st, 1, key) >= 0) hr = FWP_E_ALREADY_EXISTS;
    else if (find(st, 0, sub) < 0) hr = FWP_E_SUBLAYER_NOT_FOUND;
    else if (st->n >= MAXOBJ) hr = E_INVALIDARG;
    else {
        Obj *o = &st->o[st->n++];
        memset(o, 0, sizeof *o);
        o->filter = 1; strcpy(o->key, key); strcpy(o->sub, sub); strcpy(o->owner, e->owner);
        guid_str(&f->layerKey, o->layer);
        o->weight = f->weight.type == TYPE_UINT8 ? (unsigned)(f->weight.value & 0xFF) : 0;
        strcpy(o->action, (f->action.type & 0xFF) == 2 ? "permit" : "block");
        utf16_to_utf8(f->displayData.name, o->name, sizeof o->name);
        describe_conditions(f, o->conds, sizeof o->conds);
        o->id = st->next_id++;
        if (id) *id = o->id;
        save(st);
    }
    unlock_state(fd);
    return hr;
}

static uint32_t delete_filter(int by_id, const char *key, unsigned long long id) {
    State *st = &g;
    int fd = lock_state(); load(st);
    uint32_t hr = FWP_E_FILTER_NOT_FOUND;
    for (int i = 0; i < st->n; i++)
        if (st->o[i].filter && (by_id ? st->o[i].id == id : strcmp(st->o[i].key, key) == 0)) { drop(st, i); save(st); hr = 0; break; }
    unlock_state(fd);
    return hr;
}

uint32_t FwpmFilterDeleteByKey0(void *engine, const GUID *k) {
    (void)engine; char key[40]; guid_str(k, key);
    return delete_filter(0, key, 0);
}

uint32_t FwpmFilterDeleteById0(void *engine, uint64_t id) { (void)engine; return delete_filter(1, NULL, id); }

uint32_t FwpmFilterCreateEnumHandle0(void *engine, const void *tmpl, uint64_t *handle) {
    (void)engine; (void)tmpl;
    EnumHandle *h = calloc(1, sizeof *h);
    int fd = lock_state(); load(&h->st); unlock_state(fd);
    *handle = (uint64_t)(uintptr_t)h;
    return 0;
}

uint32_t FwpmFilterDestroyEnumHandle0(void *engine, uint64_t handle) { (void)engine; free((void *)(uintptr_t)handle); return 0; }

/* One block per page: the pointer array, then the filters it points to. */
uint32_t FwpmFilterEnum0(void *engine, uint64_t handle, uint32_t want, FWPM_FILTER0 ***entries, uint32_t *num) {
    (void)engine;
    EnumHandle *h = (EnumHandle *)(uintptr_t)handle;
    uint32_t n = 0;
    for (int i = h->pos; i < h->st.n && n < want; i++) if (h->st.o[i].filter) n++;
    *num = 0; *entries = NULL;
    if (n == 0) return 0;
    char *block = calloc(1, n * (sizeof(FWPM_FILTER0 *) + sizeof(FWPM_FILTER0)));
    FWPM_FILTER0 **arr = (FWPM_FILTER0 **)block;
    FWPM_FILTER0 *fs = (FWPM_FILTER0 *)(block + n * sizeof(FWPM_FILTER0 *));
    uint32_t k = 0;
    while (k < n && h->pos < h->st.n) {
        const Obj *o = &h->st.o[h->pos++];
        if (!o->filter) continue;
        str_guid(o->key, &fs[k].filterKey); str_guid(o->layer, &fs[k].layerKey); str_guid(o->sub, &fs[k].subLayerKey);
        fs[k].weight.type = TYPE_UINT8; fs[k].weight.value = o->weight;
        fs[k].action.type = strcmp(o->action, "permit") == 0 ? 0x1002 : 0x1001;
        fs[k].filterId = o->id;
        arr[k] = &fs[k]; k++;
    }
    *entries = arr; *num = k;
    return 0;
}

void FwpmFreeMemory0(void **p) { if (p && *p) { free(*p); *p = NULL; } }

/* The app id: the lower-cased device path as UTF-16 with its NUL. */
uint32_t FwpmGetAppIdFromFileName0(const uint16_t *file, FWP_BYTE_BLOB **appId) {
    if (!file || !file[0]) return E_INVALIDARG;
    uint16_t path[1100]; size_t n = 0;
    if (isalpha(file[0]) && file[1] == ':') {
        char dev[64];
        int m = snprintf(dev, sizeof dev, "\\device\\harddiskvolume%u", volume_of(file[0]));
        for (int i = 0; i < m; i++) path[n++] = (uint16_t)dev[i];
        file += 2;
    }
    for (; *file && n < 1099; file++) path[n++] = *file < 0x80 ? (uint16_t)tolower(*file) : *file;
    path[n++] = 0;
    FWP_BYTE_BLOB *b = malloc(sizeof *b + n * 2);
    b->size = (uint32_t)(n * 2);
    b->data = (uint8_t *)(b + 1);
    memcpy(b->data, path, n * 2);
    *appId = b;
    return 0;
}
