/* Stand-in for the native extension host (runs no WebAssembly). Custom section "ck-standin" holds key=value lines: name, description, version, author, config (JSON), ean, tier, and repeatable prop=<name>, frame=<id>,<name>[,x], signal=<frame>,<name>,<start>,<len>[,<factor>,<offset>,<unit>] (after its frame, Intel unsigned), filter=<proto>,<ext>,<dir>,<code>,<mask>, block=<id>, errors=1; ean/version/tier fall back to the "ck-license" section (JSON). Commands: echo, get-config, seen (frames handled). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint8_t is_error, _r[7]; const char *value_ptr; } CommandResult;
typedef struct { uint8_t protocol, is_extended_id, direction, _r; uint32_t code, mask; } FrameIdFilter;
typedef struct { uint8_t include_error_frames, _r[7]; FrameIdFilter *id_filters_ptr; uint32_t id_filters_count, _r2; } FramesSubscription;
typedef struct { FramesSubscription *frames_ptr; int32_t *signals_ptr; uint32_t signals_count, _r; } DataSubscription;
typedef struct { const char *name; double value; } EnumEntry;
typedef struct { const char *display_name, *description, *version, *author, *default_config; } ExtensionInfo;
typedef struct {
    const char *name, *comment, *multiplexor, *unit; EnumEntry *enum_definitions_ptr;
    uint32_t enum_definitions_count, start_bit, length;
    uint8_t has_layout, byte_order, data_type, is_multiplexor, has_multiplex_value, conversion_kind, has_min_value, has_max_value;
    double min_value, max_value; float factor, offset; int32_t multiplex_value; uint32_t _r;
} SignalDefinition;
typedef struct {
    const char *name, *comment; uint32_t id; uint8_t is_extended_id, _r0[3];
    SignalDefinition *signals_ptr; uint32_t signals_count;
    uint8_t is_can_fd, is_can_fd_with_brs, has_data_length, _r1; uint32_t data_length;
} FrameDefinition;
typedef struct { FrameDefinition *items_ptr; uint32_t items_count, _r; } FrameDefinitionList;
typedef struct { const char *name; double value; } FrameSignalValue;
typedef struct {
    uint16_t struct_version, struct_size; uint8_t protocol, direction; uint16_t _r0;
    uint32_t flags; int32_t frame_handle; uint64_t time_us; uint32_t id; int32_t channel_number;
    uint8_t *data_ptr; uint16_t data_len, data_cap; uint32_t _r1;
} ServiceFrame;
typedef struct { uint16_t struct_version, struct_size; ServiceFrame *frames_ptr; uint32_t frames_count, _r; } ServiceFrameBatch;
typedef struct {
    uint16_t struct_version, struct_size;
    void (*set_error)(const char *);
    void (*log)(const char *, int32_t);
    int32_t (*block_frame)(int32_t);
    int32_t (*set_frame_txt_property)(int32_t, const char *, const char *);
    int32_t (*set_frame_num_property)(int32_t, const char *, double);
    int32_t (*set_frame_signal_values)(int32_t, const FrameSignalValue *, uint32_t);
    int32_t (*send_frame)(int32_t, const ServiceFrame *);
    int32_t (*queue_out_frames)(int32_t, const ServiceFrame *, uint32_t, uint32_t, uint32_t);
    int32_t (*acquire_entitlement)(const char *, const char *, const char *);
    int32_t (*is_entitled)(const char *, const char *, const char *);
} ServiceCallbacks;
typedef struct { int32_t signal_handle, channel_number; const char *qualified_name, *name, *unit; EnumEntry *enum_definitions_ptr; uint32_t enum_definitions_count, _r; } SignalInfo;
typedef struct { uint64_t time_us; double value; int32_t signal_handle; uint32_t _r; } SignalValue;
typedef struct { const char **items_ptr; uint32_t items_count, _r; } StringList;
typedef struct { const char *name, *id; int32_t channel_number; uint8_t is_silent, protocol; uint16_t _r; } ChannelInfo;
typedef struct { uint16_t struct_version, struct_size; uint32_t _r0; ChannelInfo *channels_ptr; uint32_t channels_count, _r1; SignalInfo *signals_ptr; uint32_t signals_count, _r2; } CankingSetupInfo;

enum { OK = 0, INVALID_HANDLE = 1, NULL_POINTER = 3, INCOMPATIBLE = 5, INTERNAL = 255 };
#define MAXN 16
#define MAXH 256

typedef struct {
    ServiceCallbacks cb;
    char *text, *license, *file_name, *config, *lic[3];
    const char *name, *description, *version, *author, *default_config, *ean, *tier;
    const char *props[MAXN]; uint32_t nprops;
    FrameDefinition frames[MAXN]; SignalDefinition signals[MAXN][MAXN]; uint32_t nframes;
    FrameIdFilter filters[MAXN]; FramesSubscription subscription;
    uint32_t blocks[MAXN], nblocks;
    uint64_t seen;
} Ext;

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static Ext *table[MAXH];

static Ext *get(int32_t h)
{
    pthread_mutex_lock(&table_lock);
    Ext *e = h >= 0 && h < MAXH ? table[h] : NULL;
    pthread_mutex_unlock(&table_lock);
    return e;
}

static uint32_t leb(const uint8_t **p, const uint8_t *end)
{
    uint32_t v = 0;
    for (int shift = 0; *p < end && shift < 35; shift += 7)
    {
        uint8_t b = *(*p)++;
        v |= (uint32_t)(b & 0x7f) << shift;
        if (!(b & 0x80)) return v;
    }
    return UINT32_MAX;
}

static char *copy(const uint8_t *p, size_t n)
{
    char *s = malloc(n + 1);
    memcpy(s, p, n);
    s[n] = 0;
    return s;
}

/* The string value of "key" in a flat JSON object, or NULL. */
static char *json_string(const char *json, const char *key)
{
    char pattern[64];
    snprintf(pattern, sizeof pattern, "\"%s\"", key);
    const char *p = json ? strstr(json, pattern) : NULL;
    if (!p) return NULL;
    p += strlen(pattern);
    while (*p == ' ' || *p == ':' || *p == '\t' || *p == '\r' || *p == '\n') p++;
    if (*p++ != '"') return NULL;
    const char *q = strchr(p, '"');
    return q ? copy((const uint8_t *)p, q - p) : NULL;
}

static int split(char *s, char **out, int max)
{
    int n = 0;
    while (n < max)
    {
        out[n++] = s;
        if (!(s = strchr(s, ','))) break;
        *s++ = 0;
    }
    return n;
}

static void parse_line(Ext *e, char *line)
{
    char *value = strchr(line, '='), *f[7] = { 0 };
    if (!value) return;
    *value++ = 0;
    if (!strcmp(line, "name")) e->name = value;
    else if (!strcmp(line, "description")) e->description = value;
    else if (!strcmp(line, "version")) e->version = value;
    else if (!strcmp(line, "author")) e->author = value;
    else if (!strcmp(line, "config")) e->default_config = value;
    else if (!strcmp(line, "ean")) e->ean = value;
    else if (!strcmp(line, "tier")) e->tier = value;
    else if (!strcmp(line, "errors")) e->subscription.include_error_frames = atoi(value) != 0;
    else if (!strcmp(line, "prop") && e->nprops < MAXN) e->props[e->nprops++] = value;
    else if (!strcmp(line, "block") && e->nblocks < MAXN) e->blocks[e->nblocks++] = strtoul(value, NULL, 0);
    else if (!strcmp(line, "filter") && e->subscription.id_filters_count < MAXN && split(value, f, 5) == 5)
        e->filters[e->subscription.id_filters_count++] = (FrameIdFilter){ atoi(f[0]), atoi(f[1]), atoi(f[2]), 0,
            strtoul(f[3], NULL, 0), strtoul(f[4], NULL, 0) };
    else if (!strcmp(line, "frame") && e->nframes < MAXN && split(value, f, 3) >= 2)
    {
        FrameDefinition *d = &e->frames[e->nframes];
        *d = (FrameDefinition){ .name = f[1], .comment = "", .id = strtoul(f[0], NULL, 0), .signals_ptr = e->signals[e->nframes] };
        d->is_extended_id = f[2] && !strcmp(f[2], "x");
        e->nframes++;
    }
    else if (!strcmp(line, "signal"))
    {
        int n = split(value, f, 7);
        for (uint32_t i = 0; n >= 4 && i < e->nframes; i++)
        {
            FrameDefinition *d = &e->frames[i];
            if (strcmp(d->name, f[0]) || d->signals_count >= MAXN) continue;
            d->signals_ptr[d->signals_count++] = (SignalDefinition){ .name = f[1], .comment = "", .unit = n > 6 ? f[6] : "",
                .start_bit = atoi(f[2]), .length = atoi(f[3]), .has_layout = 1, .data_type = 1, .conversion_kind = 1,
                .factor = n > 4 ? atof(f[4]) : 1, .offset = n > 5 ? atof(f[5]) : 0 };
        }
    }
}

static int load(Ext *e, const char *path)
{
    FILE *file = fopen(path, "rb");
    if (!file) return -1;
    uint8_t *data = NULL;
    long size = fseek(file, 0, SEEK_END) ? -1 : ftell(file);
    rewind(file);
    if (size >= 8 && (data = malloc(size)) && fread(data, 1, size, file) != (size_t)size) size = -1;
    fclose(file);
    if (size < 8 || !data || memcmp(data, "\0asm", 4)) { free(data); return -1; }
    const uint8_t *p = data + 8, *end = data + size;
    while (p < end)
    {
        uint8_t id = *p++;
        uint32_t len = leb(&p, end);
        if (len > (size_t)(end - p)) break;
        const uint8_t *next = p + len;
        uint32_t name_len = id == 0 ? leb(&p, next) : UINT32_MAX;
        if (name_len <= (size_t)(next - p))
        {
            if (name_len == 10 && !memcmp(p, "ck-standin", 10) && !e->text) e->text = copy(p + 10, next - p - 10);
            if (name_len == 10 && !memcmp(p, "ck-license", 10) && !e->license) e->license = copy(p + 10, next - p - 10);
        }
        p = next;
    }
    free(data);
    const char *base = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    e->file_name = strdup(base);
    if (strrchr(e->file_name, '.')) *strrchr(e->file_name, '.') = 0;
    for (char *line = e->text, *next; line; line = next)
    {
        if ((next = strchr(line, '\n'))) *next++ = 0;
        if (*line && line[strlen(line) - 1] == '\r') line[strlen(line) - 1] = 0;
        parse_line(e, line);
    }
    e->lic[0] = json_string(e->license, "ean");
    e->lic[1] = json_string(e->license, "version");
    e->lic[2] = json_string(e->license, "distributionTier");
    if (!e->ean) e->ean = e->lic[0];
    if (!e->version) e->version = e->lic[1] ? e->lic[1] : "0.0.0";
    if (!e->tier) e->tier = e->lic[2] ? e->lic[2] : "";
    if (!e->name) e->name = e->file_name;
    if (!e->default_config) e->default_config = "{}";
    e->subscription.id_filters_ptr = e->filters;
    e->config = strdup("");
    return 0;
}

static void release(Ext *e)
{
    free(e->text); free(e->license); free(e->file_name); free(e->config);
    for (int i = 0; i < 3; i++) free(e->lic[i]);
    free(e);
}

int32_t setup(uint32_t type, const char *wasm_path, const char *data_folder, ServiceCallbacks cb)
{
    (void)type; (void)data_folder;
    if (!wasm_path || cb.struct_version != 1 || cb.struct_size < sizeof(ServiceCallbacks)) return -1;
    Ext *e = calloc(1, sizeof *e);
    if (!e || load(e, wasm_path)) { if (e) release(e); return -1; }
    e->cb = cb;
    pthread_mutex_lock(&table_lock);
    int32_t h = 0;
    while (h < MAXH && table[h]) h++;
    if (h < MAXH) table[h] = e;
    pthread_mutex_unlock(&table_lock);
    if (h == MAXH) { release(e); return -1; }
    return h;
}

int32_t destroy(int32_t h)
{
    pthread_mutex_lock(&table_lock);
    Ext *e = h >= 0 && h < MAXH ? table[h] : NULL;
    if (e) table[h] = NULL;
    pthread_mutex_unlock(&table_lock);
    if (!e) return INVALID_HANDLE;
    release(e);
    return OK;
}

#define HANDLE_AND_OUT(h, out) Ext *e = get(h); if (!e) return INVALID_HANDLE; if (!out) return NULL_POINTER

int32_t get_extension_info(int32_t h, void **out)
{
    HANDLE_AND_OUT(h, out);
    ExtensionInfo *info = malloc(sizeof *info);
    *info = (ExtensionInfo){ e->name, e->description ? e->description : "", e->version, e->author ? e->author : "", e->default_config };
    *out = info;
    return OK;
}
ExtensionInfo *get_extension_info_data(void *p) { return p; }
void free_extension_info(void *p) { free(p); }

int32_t get_frame_property_names(int32_t h, void **out)
{
    HANDLE_AND_OUT(h, out);
    StringList *list = malloc(sizeof *list);
    *list = (StringList){ e->props, e->nprops, 0 };
    *out = list;
    return OK;
}
StringList *get_frame_property_names_data(void *p) { return p; }
void free_frame_property_names(void *p) { free(p); }

int32_t get_frame_definitions(int32_t h, void **out)
{
    HANDLE_AND_OUT(h, out);
    FrameDefinitionList *list = malloc(sizeof *list);
    *list = (FrameDefinitionList){ e->frames, e->nframes, 0 };
    *out = list;
    return OK;
}
FrameDefinitionList *get_frame_definitions_data(void *p) { return p; }
void free_frame_definitions(void *p) { free(p); }

int32_t on_command(int32_t h, const char *id, const char *args, void **out)
{
    HANDLE_AND_OUT(h, out);
    CommandResult *r = calloc(1, sizeof *r);
    char *value;
    if (id && !strcmp(id, "echo")) value = strdup(args ? args : "");
    else if (id && !strcmp(id, "get-config")) value = strdup(e->config);
    else if (id && !strcmp(id, "seen") && (value = malloc(24))) sprintf(value, "%llu", (unsigned long long)e->seen);
    else
    {
        r->is_error = 1;
        value = malloc(strlen(id ? id : "") + 20);
        sprintf(value, "unknown command '%s'", id ? id : "");
    }
    r->value_ptr = value;
    *out = r;
    return OK;
}
CommandResult *get_command_result_data(void *p) { return p; }
void free_command_result(void *p)
{
    if (p) free((void *)((CommandResult *)p)->value_ptr);
    free(p);
}

int32_t on_config_change(int32_t h, const char *json)
{
    Ext *e = get(h);
    if (!e) return INVALID_HANDLE;
    free(e->config);
    e->config = strdup(json ? json : "");
    return OK;
}

int32_t on_setup_change(int32_t h, CankingSetupInfo setup_info)
{
    if (!get(h)) return INVALID_HANDLE;
    if (setup_info.struct_version != 1 || setup_info.struct_size < sizeof setup_info) return INCOMPATIBLE;
    if ((setup_info.channels_count && !setup_info.channels_ptr) || (setup_info.signals_count && !setup_info.signals_ptr)) return NULL_POINTER;
    return OK;
}

int32_t on_start_measurement(int32_t h)
{
    Ext *e = get(h);
    if (!e) return INVALID_HANDLE;
    if (!e->ean || !*e->ean) return OK;
    if (!e->cb.acquire_entitlement || !e->cb.is_entitled
        || e->cb.acquire_entitlement(e->ean, e->version, e->tier) != 0 || e->cb.is_entitled(e->ean, e->version, e->tier) != 0)
    {
        if (e->cb.set_error) e->cb.set_error("Entitlement denied: the extension does not start.");
        return INTERNAL;
    }
    return OK;
}

int32_t on_stop_measurement(int32_t h) { return get(h) ? OK : INVALID_HANDLE; }

int32_t get_subscription(int32_t h, void **out)
{
    HANDLE_AND_OUT(h, out);
    DataSubscription *s = calloc(1, sizeof *s);
    if (e->subscription.id_filters_count || e->subscription.include_error_frames) s->frames_ptr = &e->subscription;
    *out = s;
    return OK;
}
DataSubscription *get_subscription_data(void *p) { return p; }
void free_subscription(void *p) { free(p); }

static uint64_t bits(const ServiceFrame *f, uint32_t start, uint32_t len)
{
    uint64_t v = 0;
    for (uint32_t i = 0; i < len && i < 64; i++)
    {
        uint32_t bit = start + i;
        if (bit / 8 < f->data_len && (f->data_ptr[bit / 8] >> (bit % 8) & 1)) v |= 1ull << i;
    }
    return v;
}

int32_t on_frames(int32_t h, ServiceFrameBatch batch)
{
    Ext *e = get(h);
    if (!e) return INVALID_HANDLE;
    if (batch.struct_version != 1 || batch.struct_size < sizeof batch) return INCOMPATIBLE;
    if (batch.frames_count && !batch.frames_ptr) return NULL_POINTER;
    for (uint32_t i = 0; i < batch.frames_count; i++)
    {
        const ServiceFrame *f = &batch.frames_ptr[i];
        if (f->struct_version != 1 || f->struct_size < sizeof *f) return INCOMPATIBLE;
        int blocked = 0;
        for (uint32_t b = 0; b < e->nblocks && !blocked; b++)
            if (e->blocks[b] == f->id && e->cb.block_frame) blocked = e->cb.block_frame(f->frame_handle) == 0;
        if (blocked) continue;
        e->seen++;
        for (uint32_t p = 0; p < e->nprops && e->cb.set_frame_num_property; p++) e->cb.set_frame_num_property(f->frame_handle, e->props[p], (double)e->seen);
        for (uint32_t d = 0; d < e->nframes && f->protocol != 3 && e->cb.set_frame_signal_values; d++)
        {
            const FrameDefinition *def = &e->frames[d];
            if (def->id != f->id || def->is_extended_id != ((f->flags & 4) != 0) || !def->signals_count) continue;
            FrameSignalValue values[MAXN];
            for (uint32_t s = 0; s < def->signals_count; s++)
            {
                const SignalDefinition *sd = &def->signals_ptr[s];
                values[s] = (FrameSignalValue){ sd->name, bits(f, sd->start_bit, sd->length) * (double)sd->factor + sd->offset };
            }
            e->cb.set_frame_signal_values(f->frame_handle, values, def->signals_count);
        }
    }
    return OK;
}

int32_t on_signals(int32_t h, const SignalValue *values, uint32_t count)
{
    if (!get(h)) return INVALID_HANDLE;
    return count && !values ? NULL_POINTER : OK;
}
