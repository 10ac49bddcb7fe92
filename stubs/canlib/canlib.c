/* Stand-in for the native canlib32 interface library: CAN, CAN FD, CAN XL and LIN interface channels on simulated buses. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { OK = 0, ERR_PARAM = -1, ERR_NOMSG = -2, ERR_NOTFOUND = -3, ERR_NOMEM = -4, ERR_NOHANDLES = -5,
       ERR_NOACCESS = -6, ERR_TIMEOUT = -7, ERR_NOT_BUSON = -8, ERR_INVHANDLE = -10, ERR_BUFFER_TOO_SMALL = -11 };
enum { LIN_OK = 0, LIN_NOMSG = -1, LIN_NOTRUNNING = -3, LIN_MASTERONLY = -5, LIN_PARAM = -7, LIN_NOTFOUND = -8,
       LIN_NOACCESS = -9, LIN_INVHANDLE = -13 };

/* Frame flags (canMSG_*), LIN flags and channel capabilities as the managed callers define them. */
#define M_RTR 0x1u
#define M_STD 0x2u
#define M_EXT 0x4u
#define M_TXACK 0x40u
#define M_SW_OVERRUN 0x400u
#define M_FDF 0x10000u
#define M_BRS 0x20000u
#define M_ESI 0x40000u
#define M_XLF 0x100000u
#define M_VCID 0x200000u
#define M_SINGLE_SHOT 0x1000000u
#define M_LOCAL_TXACK 0x10000000u
#define L_TX 1u
#define L_RX 2u
#define L_WAKEUP 4u
#define L_NODATA 8u

#define O_EXCLUSIVE 0x8
#define O_ACCEPT_VIRTUAL 0x20
#define O_OVERRIDE_EXCLUSIVE 0x40
#define O_REQUIRE_INIT_ACCESS 0x80
#define O_NO_INIT_ACCESS 0x100
#define O_CAN_FD 0x400
#define O_CAN_FD_NONISO 0x800
#define O_CAN_XL 0x2000

#define STAT_ERROR_PASSIVE 0x1ul
#define STAT_BUS_OFF 0x2ul
#define STAT_ERROR_WARNING 0x4ul
#define STAT_ERROR_ACTIVE 0x8ul
#define STAT_RX_PENDING 0x20ul

#define MAX_CH 32
#define MAX_H 128
#define QMAX 4096
#define DRIVER_SILENT 1
#define HWTYPE_STANDIN 0x30

typedef struct msg { struct msg *next; int64_t t; long id; unsigned flags, dlc, len; uint8_t data[]; } msg_t;
typedef struct { int64_t base; } domain_t;
typedef struct { char kind; int bus, card, on_card; } chan_t;
typedef struct { int silent, tx_err; long nominal, data, xl; unsigned st[5], load; int64_t busy, stat_t, last_t, lin_t; } chst_t;
typedef struct {
    int used, ch, bus, flags, init, buson, lin, lin_opts, local_txack, auto_reset, timer_scale, overrun;
    unsigned overruns, lin_bitrate;
    uint64_t brlimit;
    int64_t buson_t;
    domain_t *dom;
    msg_t *head, *tail;
    int count;
    struct { int set; unsigned len; uint8_t d[8]; } resp[64];
} hnd_t;

typedef struct { uint32_t size, flags; char *msg; } ext_head_t;
typedef struct { uint32_t prop_seg, phase_seg1, phase_seg2, sjw, brp, tseg1, tseg2; long bitrate; uint32_t sample_point; } bit_time_t;
typedef struct { uint32_t size, flags; char *msg; bit_time_t nominal, fd, xl; int fd_tdc, xl_tdc; uint32_t pwms, pwml, pwmo; } bus_params_ext_t;
typedef struct { uint8_t tag; uint16_t flags; uint64_t timestamp; uint32_t id; uint16_t len; uint8_t sdt; uint32_t af; uint64_t reserved0; } event_t;
typedef struct { int tq, phase1, phase2, sjw, prop, prescaler; } params_tq_t;
typedef struct { uint32_t std_data, std_remote, ext_data, ext_remote, err_frame, bus_load, overruns; } bus_stats_t;
typedef struct { uint32_t timestamp, synch_break_length, frame_length, bitrate; uint8_t check_sum, id_par; uint16_t reserved; uint32_t byte_time[8], synch_edge_time[4]; } lin_info_t;

static pthread_mutex_t mu;
static pthread_cond_t cv[MAX_H];
static chan_t chans[MAX_CH];
static chst_t cs[MAX_CH];
static hnd_t hs[MAX_H];
static int nchans = -1;
static int64_t t0;

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
}

__attribute__((constructor)) static void init(void)
{
    pthread_mutexattr_t ma;
    pthread_condattr_t ca;
    pthread_mutexattr_init(&ma);
    pthread_mutexattr_settype(&ma, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&mu, &ma);
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    for (int i = 0; i < MAX_H; i++)
        pthread_cond_init(&cv[i], &ca);
    for (int i = 0; i < MAX_CH; i++)
        cs[i] = (chst_t){ .nominal = 500000, .data = 2000000, .xl = 10000000 };
    t0 = now_ns();
}

/* The channel set: VCAN_CHANNELS (or, for "@path", that file) lists devices as channel kinds and a bus,
   e.g. "xx@0,hh@1": c = CAN, f = CAN FD, x = CAN FD + CAN XL, h = CAN FD + LIN. */
static void load_channels(void)
{
    char buf[512];
    const char *spec = getenv("VCAN_CHANNELS");
    if (spec && spec[0] == '@') {
        FILE *f = fopen(spec + 1, "r");
        size_t n = f ? fread(buf, 1, sizeof buf - 1, f) : 0;
        if (f)
            fclose(f);
        buf[n] = 0;
        spec = buf;
    } else if (!spec || !*spec)
        spec = "xx@0,hh@1";
    nchans = 0;
    for (const char *p = spec, *k; *p;) {
        int card = nchans ? chans[nchans - 1].card + 1 : 0, bus = 0, n = 0;
        for (k = p; *p && strchr("cfxh", *p); p++)
            ;
        if (*p == '@')
            bus = (int)strtol(p + 1, (char **)&p, 10);
        for (; k + n < p && strchr("cfxh", k[n]) && nchans < MAX_CH; n++)
            chans[nchans++] = (chan_t){ k[n], bus, card, n };
        while (*p && !strchr("cfxh", *p))
            p++;
    }
}

static hnd_t *H(int h) { return h >= 0 && h < MAX_H && hs[h].used ? &hs[h] : NULL; }
static int is_fd_len(unsigned n) { return n <= 8 || n == 12 || n == 16 || n == 20 || n == 24 || n == 32 || n == 48 || n == 64; }
static long clock_hz(int ch) { return chans[ch].kind == 'c' ? 16000000 : 80000000; }
static int64_t base_of(hnd_t *h) { return h->dom ? h->dom->base : h->auto_reset ? h->buson_t : t0; }

static int chan_on(int ch, int bus)
{
    for (int i = 0; i < MAX_H; i++)
        if (hs[i].used && hs[i].buson && hs[i].ch == ch && hs[i].bus == bus)
            return 1;
    return 0;
}

static void enqueue(int i, const msg_t *m, unsigned extra)
{
    hnd_t *h = &hs[i];
    if (h->count >= QMAX) {
        h->overrun = 1;
        h->overruns++;
        return;
    }
    msg_t *c = malloc(sizeof *c + m->len);
    if (!c)
        return;
    memcpy(c, m, sizeof *c + m->len);
    c->next = NULL;
    c->flags |= extra | (h->overrun && !h->lin ? M_SW_OVERRUN : 0);
    h->overrun = 0;
    if (h->tail)
        h->tail->next = c;
    else
        h->head = c;
    h->tail = c;
    h->count++;
    pthread_cond_broadcast(&cv[i]);
}

static msg_t *pop(hnd_t *h)
{
    msg_t *m = h->head;
    if (m && !(h->head = m->next))
        h->tail = NULL;
    if (m)
        h->count--;
    return m;
}

static void clear_queue(hnd_t *h)
{
    for (msg_t *m; (m = pop(h));)
        free(m);
}

static int wait_msg(int hnd, unsigned long timeout_ms)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    ts.tv_sec += timeout_ms / 1000;
    ts.tv_nsec += (long)(timeout_ms % 1000) * 1000000;
    if (ts.tv_nsec >= 1000000000) {
        ts.tv_sec++;
        ts.tv_nsec -= 1000000000;
    }
    while (H(hnd) && !hs[hnd].head)
        if (pthread_cond_timedwait(&cv[hnd], &mu, &ts))
            break;
    return !H(hnd) ? ERR_INVHANDLE : hs[hnd].head ? OK : ERR_TIMEOUT;
}

/* Bus time of one frame in ns, from the bit rates of the sending channel. */
static int64_t frame_ns(int ch, const msg_t *m)
{
    int ext = (m->flags & M_EXT) != 0;
    if (m->flags & M_XLF)
        return (int64_t)40 * 1000000000 / cs[ch].nominal + (int64_t)(8 * m->len + 60) * 1000000000 / cs[ch].xl;
    if (m->flags & M_FDF)
        return (int64_t)(ext ? 50 : 30) * 1000000000 / cs[ch].nominal
             + (int64_t)(8 * m->len + 28) * 1000000000 / (m->flags & M_BRS ? cs[ch].data : cs[ch].nominal);
    return (int64_t)((ext ? 67 : 47) + 8 * m->len) * 1000000000 / cs[ch].nominal;
}

static int accepts(const hnd_t *g, const msg_t *m)
{
    if (g->lin)
        return 0;
    if (m->flags & M_XLF)
        return (g->flags & O_CAN_XL) != 0;
    if ((g->flags & O_CAN_XL) && !(g->flags & O_CAN_FD))
        return 0;
    return !(m->flags & M_FDF) || (g->flags & (O_CAN_FD | O_CAN_FD_NONISO));
}

/* Puts a CAN frame on the bus: acked by any other active, non-silent channel, counted by every
   active channel of the bus, received by the other channels and, as a local TX ack, by handles of the
   sending channel that asked for it. Without an ack the sender's transmit error counter rises. */
static int transmit(hnd_t *h, msg_t *m)
{
    int acked = 0;
    chst_t *s = &cs[h->ch];
    if (!h->buson)
        return ERR_NOT_BUSON;
    if (s->silent)
        return OK;
    for (int i = 0; i < MAX_H; i++)
        if (hs[i].used && hs[i].buson && !hs[i].lin && hs[i].bus == h->bus && hs[i].ch != h->ch && !cs[hs[i].ch].silent)
            acked = 1;
    if (!acked) {
        s->tx_err = s->tx_err + 8 > 128 ? 128 : s->tx_err + 8;
        return OK;
    }
    if (s->tx_err)
        s->tx_err--;
    /* A frame ends no earlier than one frame time after the one before it on the bus ended. */
    m->t = now_ns();
    for (int c = 0; c < nchans; c++)
        if (chans[c].bus == h->bus && m->t < cs[c].last_t + frame_ns(h->ch, m))
            m->t = cs[c].last_t + frame_ns(h->ch, m);
    for (int c = 0; c < nchans; c++)
        if (chans[c].bus == h->bus)
            cs[c].last_t = m->t;
    for (int c = 0; c < nchans; c++)
        if (chan_on(c, h->bus)) {
            cs[c].st[(m->flags & M_EXT ? 2 : 0) + (m->flags & M_RTR ? 1 : 0)]++;
            cs[c].busy += frame_ns(h->ch, m);
        }
    for (int i = 0; i < MAX_H; i++) {
        hnd_t *g = &hs[i];
        if (!g->used || !g->buson || g->bus != h->bus || !accepts(g, m))
            continue;
        if (g->ch != h->ch)
            enqueue(i, m, 0);
        else if (g->local_txack)
            enqueue(i, m, M_LOCAL_TXACK);
    }
    return OK;
}

static msg_t *new_msg(long id, unsigned flags, unsigned dlc, unsigned len, const void *data)
{
    msg_t *m = calloc(1, sizeof *m + len);
    if (m) {
        *m = (msg_t){ .id = id, .flags = flags, .dlc = dlc, .len = len };
        if (len && data)
            memcpy(m->data, data, len);
    }
    return m;
}

void canInitializeLibrary(void) {}

int canGetVersionEx(unsigned item) { return item == 6 ? 0x00010000 : 0; }

int canGetErrorText(int err, char *buf, unsigned size)
{
    static const char *texts[] = { "No error", "Error in parameter", "No messages available", "Specified device not found",
                                   "Out of memory", "No free handles", "Access denied", "Timeout occurred", "Channel is off bus",
                                   "Unknown error", "Handle is invalid", "Buffer too small" };
    if (!buf || !size)
        return ERR_PARAM;
    snprintf(buf, size, "%s", err <= 0 && err >= ERR_BUFFER_TOO_SMALL ? texts[-err] : "Unknown error");
    return OK;
}

int canGetNumberOfChannels(int *n)
{
    pthread_mutex_lock(&mu);
    load_channels();
    *n = nchans;
    pthread_mutex_unlock(&mu);
    return OK;
}

int canGetChannelData(int ch, int item, void *buf, size_t size)
{
    int r = OK;
    pthread_mutex_lock(&mu);
    if (nchans < 0)
        load_channels();
    if (ch < 0 || ch >= nchans || !buf) {
        pthread_mutex_unlock(&mu);
        return ERR_NOTFOUND;
    }
    chan_t c = chans[ch];
    char kinds[MAX_CH + 1] = { 0 };
    for (int i = 0, n = 0; i < nchans; i++)
        if (chans[i].card == c.card)
            kinds[n++] = (char)(chans[i].kind - 32);
    pthread_mutex_unlock(&mu);
    uint32_t caps = 0x1 | 0x2 | 0x4 | 0x40 | 0x80 | 0x200000 | 0x400000;
    uint64_t u[2] = { 0, 0 };
    if (c.kind != 'c')
        caps |= 0x80000 | 0x100000;
    if (c.kind == 'h')
        caps |= 0x4000000;
    switch (item) {
    case 1: u[0] = caps; break;
    case 2: u[0] = 1; break;
    case 3: u[0] = HWTYPE_STANDIN; break;
    case 4: u[0] = (uint64_t)c.card; break;
    case 5: u[0] = (uint64_t)c.on_card; break;
    case 6: u[0] = (uint64_t)c.card + 1; break;
    case 7: snprintf(buf, size, "VIF-%s", kinds); return OK;
    case 8: snprintf(buf, size, "Virtual interface %d", c.card + 1); return OK;
    case 9: snprintf(buf, size, "Virtual interface %d (channel %d)", c.card + 1, ch); return OK;
    case 10: u[0] = c.kind == 'c' ? 1000000 : c.kind == 'x' ? 20000000 : 8000000; break;
    case 11: u[0] = (uint64_t)clock_hz(ch); u[1] = 50; break;
    case 12: {
        /* Bus parameter limits: version, then arbitration min/max and data min/max as tq, phase1, phase2, sjw, prop, prescaler. */
        int fd = c.kind != 'c', lim[25] = { 1, 0, 1, 1, 1, 0, 1, 0, fd ? 128 : 8, fd ? 64 : 8, fd ? 64 : 4, fd ? 128 : 8, fd ? 256 : 64 };
        if (fd)
            memcpy(lim + 13, (int[]){ 0, 1, 1, 1, 0, 1, 0, 32, 16, 16, 0, 32 }, 12 * sizeof(int));
        memcpy(buf, lim, size < sizeof lim ? size : sizeof lim);
        return OK;
    }
    default: r = ERR_PARAM;
    }
    if (r == OK)
        memcpy(buf, u, size < sizeof u ? size : sizeof u);
    return r;
}

static int open_handle(int ch, int flags, int lin)
{
    int slot = -1, others = 0, init_taken = 0, excl = 0;
    if (nchans < 0)
        load_channels();
    if (ch < 0 || ch >= nchans)
        return ERR_NOTFOUND;
    if ((lin && chans[ch].kind != 'h') || ((flags & (O_CAN_FD | O_CAN_FD_NONISO)) && chans[ch].kind == 'c')
        || ((flags & O_CAN_XL) && chans[ch].kind != 'x'))
        return ERR_NOTFOUND;
    for (int i = 0; i < MAX_H; i++) {
        if (!hs[i].used) {
            if (slot < 0)
                slot = i;
        } else if (hs[i].ch == ch && hs[i].bus == chans[ch].bus) {
            others++;
            init_taken |= hs[i].init;
            excl |= hs[i].flags & O_EXCLUSIVE;
            if (hs[i].lin)
                return ERR_NOACCESS;
        }
    }
    if ((lin && others) || (excl && !(flags & O_OVERRIDE_EXCLUSIVE)) || ((flags & O_EXCLUSIVE) && others))
        return ERR_NOACCESS;
    int init = !(flags & O_NO_INIT_ACCESS) && !init_taken;
    if ((flags & O_REQUIRE_INIT_ACCESS) && !init)
        return ERR_NOACCESS;
    if (slot < 0)
        return ERR_NOHANDLES;
    if (!others)
        cs[ch].silent = 0;
    hs[slot] = (hnd_t){ .used = 1, .ch = ch, .bus = chans[ch].bus, .flags = flags, .init = init, .lin = lin,
                        .timer_scale = 1000, .lin_bitrate = 19200 };
    return slot;
}

int canOpenChannel(int ch, int flags)
{
    pthread_mutex_lock(&mu);
    int r = open_handle(ch, flags, 0);
    pthread_mutex_unlock(&mu);
    return r;
}

#define LOCKED(h)                        \
    pthread_mutex_lock(&mu);             \
    hnd_t *h = H(hnd);                   \
    if (!h) {                            \
        pthread_mutex_unlock(&mu);       \
        return ERR_INVHANDLE;            \
    }
#define DONE(r)                          \
    do {                                 \
        int r_ = (r);                    \
        pthread_mutex_unlock(&mu);       \
        return r_;                       \
    } while (0)

int canClose(int hnd)
{
    LOCKED(h);
    clear_queue(h);
    h->used = 0;
    pthread_cond_broadcast(&cv[hnd]);
    DONE(OK);
}

int canBusOn(int hnd)
{
    LOCKED(h);
    if (!h->buson) {
        if (!chan_on(h->ch, h->bus))
            cs[h->ch].stat_t = now_ns();
        h->buson = 1;
        h->buson_t = now_ns();
    }
    DONE(OK);
}

int canBusOff(int hnd)
{
    LOCKED(h);
    h->buson = 0;
    DONE(OK);
}

int canFlushReceiveQueue(int hnd)
{
    LOCKED(h);
    clear_queue(h);
    DONE(OK);
}

int canSetBusOutputControl(int hnd, unsigned driver)
{
    LOCKED(h);
    if (!h->init)
        DONE(ERR_NOACCESS);
    cs[h->ch].silent = driver == DRIVER_SILENT;
    DONE(OK);
}

int canIoCtl(int hnd, unsigned func, void *buf, unsigned size)
{
    LOCKED(h);
    uint64_t v = !buf ? 0 : size >= 8 ? *(uint64_t *)buf : *(uint32_t *)buf;
    switch (func) {
    case 6: h->timer_scale = v ? (int)v : 1; break;
    case 30: h->auto_reset = v != 0; break;
    case 43: h->brlimit = v; break;
    case 46: h->local_txack = v != 0; break;
    default: DONE(ERR_PARAM);
    }
    DONE(OK);
}

static int set_rates(hnd_t *h, long nominal, long data, long xl)
{
    long max = chans[h->ch].kind == 'c' ? 1000000 : 8000000;
    if (!h->init)
        return ERR_NOACCESS;
    if (nominal <= 0 || nominal > 1000000 || (data && (data < nominal || data > max))
        || (xl && (xl < nominal || xl > 20000000 || (h->brlimit && (uint64_t)xl > h->brlimit))))
        return ERR_PARAM;
    cs[h->ch].nominal = nominal;
    if (data)
        cs[h->ch].data = data;
    if (xl)
        cs[h->ch].xl = xl;
    return OK;
}

static long tq_rate(int ch, params_tq_t p)
{
    if (p.prescaler < 1 || p.tq != 1 + p.prop + p.phase1 + p.phase2 || p.phase1 < 1 || p.phase2 < 1 || p.sjw < 1 || p.sjw > p.phase2)
        return -1;
    return clock_hz(ch) / ((long)p.prescaler * p.tq);
}

static long classic_rate(long freq)
{
    static const long rates[] = { 1000000, 500000, 250000, 125000, 100000, 62000, 50000, 83000, 10000 };
    return freq < 0 && freq >= -9 ? rates[-freq - 1] : freq;
}

int canSetBusParams(int hnd, long freq, unsigned tseg1, unsigned tseg2, unsigned sjw, unsigned samples)
{
    LOCKED(h);
    freq = classic_rate(freq);
    if (!tseg1 || tseg2 < 1 || sjw < 1 || !samples)
        DONE(ERR_PARAM);
    DONE(set_rates(h, freq, 0, 0));
}

int canSetBusParamsFd(int hnd, long freq, unsigned tseg1, unsigned tseg2, unsigned sjw)
{
    LOCKED(h);
    if (!(h->flags & (O_CAN_FD | O_CAN_FD_NONISO)) || !tseg1 || !tseg2 || !sjw)
        DONE(ERR_PARAM);
    DONE(set_rates(h, cs[h->ch].nominal, freq, 0));
}

int canSetBusParamsTq(int hnd, params_tq_t nominal)
{
    LOCKED(h);
    DONE(set_rates(h, tq_rate(h->ch, nominal), 0, 0));
}

int canSetBusParamsFdTq(int hnd, params_tq_t nominal, params_tq_t data)
{
    LOCKED(h);
    if (!(h->flags & (O_CAN_FD | O_CAN_FD_NONISO)))
        DONE(ERR_PARAM);
    DONE(set_rates(h, tq_rate(h->ch, nominal), tq_rate(h->ch, data), 0));
}

static long bit_time_rate(int ch, const bit_time_t *b)
{
    uint32_t q = 1 + (b->tseg1 ? b->tseg1 + b->tseg2 : b->prop_seg + b->phase_seg1 + b->phase_seg2);
    return b->brp ? clock_hz(ch) / ((long)b->brp * q) : b->bitrate;
}

int canSetBusParamsExt(int hnd, bus_params_ext_t *p)
{
    LOCKED(h);
    int r = !(h->flags & O_CAN_XL) ? ERR_PARAM
          : set_rates(h, bit_time_rate(h->ch, &p->nominal), bit_time_rate(h->ch, &p->fd), bit_time_rate(h->ch, &p->xl));
    if (r && p->msg)
        snprintf(p->msg, 256, "Bus parameters rejected: nominal %ld, data %ld, XL %ld bit/s (XL limit %llu)",
                 bit_time_rate(h->ch, &p->nominal), bit_time_rate(h->ch, &p->fd), bit_time_rate(h->ch, &p->xl),
                 (unsigned long long)h->brlimit);
    DONE(r);
}

int canWrite(int hnd, long id, const void *data, unsigned dlc, unsigned flags)
{
    LOCKED(h);
    unsigned len = flags & M_FDF ? dlc : dlc > 8 ? 8 : dlc;
    if (!(flags & M_EXT))
        flags |= M_STD;
    if (h->lin || (flags & M_XLF) || id < 0 || id > (flags & M_EXT ? 0x1FFFFFFF : 0x7FF) || (!(flags & M_FDF) && dlc > 15)
        || ((flags & M_FDF) && (!(h->flags & (O_CAN_FD | O_CAN_FD_NONISO)) || !is_fd_len(dlc) || (flags & M_RTR))))
        DONE(ERR_PARAM);
    msg_t *m = new_msg(id, flags & ~(M_TXACK | M_LOCAL_TXACK | M_SW_OVERRUN), dlc, flags & M_RTR ? 0 : len, data);
    if (!m)
        DONE(ERR_NOMEM);
    int r = transmit(h, m);
    free(m);
    DONE(r);
}

int canWriteXL(int hnd, const event_t *e)
{
    LOCKED(h);
    unsigned f = e->flags, flags = e->id & 0x80000000u ? M_EXT : M_STD;
    flags |= (f & (1 << 4) ? M_RTR : 0) | (f & (1 << 5) ? M_FDF : 0) | (f & (1 << 8) ? M_BRS : 0) | (f & (1 << 9) ? M_ESI : 0)
           | (f & (1 << 10) ? M_SINGLE_SHOT : 0) | (f & (1 << 14) ? M_XLF : 0) | ((e->id & 0xFF0000u) == 0xFF0000u ? M_VCID : 0);
    long id = e->id & ~(0x80000000u | 0x40000000u | 0xFF0000u);
    if (!(h->flags & O_CAN_XL) || (flags & M_XLF ? e->len < 1 || e->len > 2048 : flags & M_FDF ? !is_fd_len(e->len) : e->len > 8))
        DONE(ERR_PARAM);
    msg_t *m = new_msg(id, flags, e->len, flags & M_RTR ? 0 : e->len, (const uint8_t *)e + 40);
    if (!m)
        DONE(ERR_NOMEM);
    int r = transmit(h, m);
    free(m);
    DONE(r);
}

int canPollEvent(int hnd, size_t *size, event_t *e)
{
    LOCKED(h);
    msg_t *m = h->head;
    if (!m)
        DONE(ERR_NOMSG);
    if (*size < 40 + m->len) {
        *size = 40 + m->len;
        DONE(ERR_BUFFER_TOO_SMALL);
    }
    pop(h);
    unsigned f = m->flags;
    memset(e, 0, 40);
    e->tag = f & (M_TXACK | M_LOCAL_TXACK) ? 38 : 32;
    e->flags = (uint16_t)((f & M_RTR ? 1 << 4 : 0) | (f & M_FDF ? 1 << 5 : 0) | (f & M_TXACK ? 1 << 6 : 0) | (f & M_BRS ? 1 << 8 : 0)
                          | (f & M_ESI ? 1 << 9 : 0) | (f & M_SINGLE_SHOT ? 1 << 10 : 0) | (f & M_LOCAL_TXACK ? 1 << 13 : 0)
                          | (f & M_XLF ? 1 << 14 : 0));
    e->timestamp = (uint64_t)(m->t - base_of(h));
    e->id = (uint32_t)m->id | (f & M_EXT ? 0x80000000u : 0) | (f & M_VCID ? 0xFF0000u : 0);
    e->len = (uint16_t)m->len;
    memcpy((uint8_t *)e + 40, m->data, m->len);
    free(m);
    DONE(OK);
}

static int take(hnd_t *h, long *id, void *data, unsigned *dlc, unsigned *flags, unsigned long *time)
{
    msg_t *m = pop(h);
    if (!m)
        return ERR_NOMSG;
    *id = m->id;
    *dlc = m->dlc;
    *flags = m->flags;
    *time = (unsigned long)((m->t - base_of(h)) / 1000 / h->timer_scale);
    if (data)
        memcpy(data, m->data, m->len > 64 ? 64 : m->len);
    free(m);
    return OK;
}

int canRead(int hnd, long *id, void *data, unsigned *dlc, unsigned *flags, unsigned long *time)
{
    LOCKED(h);
    DONE(h->lin ? ERR_PARAM : take(h, id, data, dlc, flags, time));
}

int canReadWait(int hnd, long *id, void *data, unsigned *dlc, unsigned *flags, unsigned long *time, unsigned long timeout)
{
    LOCKED(h);
    int r = h->lin ? ERR_PARAM : wait_msg(hnd, timeout);
    DONE(r == OK ? take(h, id, data, dlc, flags, time) : r == ERR_TIMEOUT ? ERR_NOMSG : r);
}

int canWaitForEvent(int hnd, unsigned long timeout)
{
    LOCKED(h);
    DONE(wait_msg(hnd, timeout));
}

int canReadStatus(int hnd, unsigned long *flags)
{
    LOCKED(h);
    int te = cs[h->ch].tx_err;
    *flags = (!h->buson ? STAT_BUS_OFF : te >= 128 ? STAT_ERROR_PASSIVE : te >= 96 ? STAT_ERROR_WARNING : STAT_ERROR_ACTIVE)
           | (h->head ? STAT_RX_PENDING : 0);
    DONE(OK);
}

int canReadErrorCounters(int hnd, unsigned *tx, unsigned *rx, unsigned *overrun)
{
    LOCKED(h);
    *tx = (unsigned)cs[h->ch].tx_err;
    *rx = 0;
    *overrun = h->overruns;
    DONE(OK);
}

int canRequestChipStatus(int hnd)
{
    LOCKED(h);
    DONE(OK);
}

int canRequestBusStatistics(int hnd)
{
    LOCKED(h);
    chst_t *s = &cs[h->ch];
    int64_t now = now_ns(), span = now - s->stat_t;
    s->load = span > 0 ? (unsigned)(s->busy * 10000 / span > 10000 ? 10000 : s->busy * 10000 / span) : 0;
    s->busy = 0;
    s->stat_t = now;
    DONE(OK);
}

int canGetBusStatistics(int hnd, bus_stats_t *st, size_t size)
{
    LOCKED(h);
    chst_t *s = &cs[h->ch];
    bus_stats_t v = { s->st[0], s->st[1], s->st[2], s->st[3], s->st[4], s->load, h->overruns };
    memcpy(st, &v, size < sizeof v ? size : sizeof v);
    DONE(OK);
}

int kvTimeDomainCreate(domain_t **d)
{
    *d = malloc(sizeof **d);
    if (!*d)
        return ERR_NOMEM;
    (*d)->base = now_ns();
    return OK;
}

int kvTimeDomainDelete(domain_t *d)
{
    pthread_mutex_lock(&mu);
    for (int i = 0; i < MAX_H; i++)
        if (hs[i].dom == d)
            hs[i].dom = NULL;
    free(d);
    DONE(OK);
}

int kvTimeDomainResetTime(domain_t *d)
{
    pthread_mutex_lock(&mu);
    d->base = now_ns();
    DONE(OK);
}

int kvTimeDomainAddHandle(domain_t *d, int hnd)
{
    LOCKED(h);
    h->dom = d;
    DONE(OK);
}

int kvTimeDomainRemoveHandle(domain_t *d, int hnd)
{
    LOCKED(h);
    if (h->dom != d)
        DONE(ERR_PARAM);
    h->dom = NULL;
    DONE(OK);
}

/* LIN on hybrid channels: the LIN handle is also the channel's CAN handle. */
static int lin_status(int r) { return r >= 0 ? r : r == ERR_NOTFOUND ? LIN_NOTFOUND : r == ERR_NOACCESS ? LIN_NOACCESS : r == ERR_INVHANDLE ? LIN_INVHANDLE : LIN_PARAM; }

#define LIN_LOCKED(h)                    \
    pthread_mutex_lock(&mu);             \
    hnd_t *h = H(hnd);                   \
    if (!h || !h->lin) {                 \
        pthread_mutex_unlock(&mu);       \
        return LIN_INVHANDLE;            \
    }

static uint8_t lin_pid(unsigned id)
{
    unsigned b = id & 0x3F, p0 = (b ^ b >> 1 ^ b >> 2 ^ b >> 4) & 1, p1 = ~(b >> 1 ^ b >> 3 ^ b >> 4 ^ b >> 5) & 1;
    return (uint8_t)(b | p0 << 6 | p1 << 7);
}

/* One LIN frame on the bus: the responder sees it as sent, every other active LIN handle as received.
   It ends no earlier than one LIN frame time after the LIN frame before it on the bus ended. */
static void lin_frame(hnd_t *from, const hnd_t *responder, unsigned id, const uint8_t *data, unsigned len, unsigned flags)
{
    msg_t *m = new_msg(id, flags, len, len, data);
    if (!m)
        return;
    int64_t lin_ns = (int64_t)(34 + 10 * (len ? len + 1 : 0)) * 1000000000 / from->lin_bitrate;
    m->t = now_ns();
    for (int c = 0; c < nchans; c++)
        if (chans[c].bus == from->bus && m->t < cs[c].lin_t + lin_ns)
            m->t = cs[c].lin_t + lin_ns;
    for (int c = 0; c < nchans; c++)
        if (chans[c].bus == from->bus)
            cs[c].lin_t = m->t;
    for (int c = 0; c < nchans; c++)
        if (chan_on(c, from->bus))
            cs[c].st[0]++;
    for (int i = 0; i < MAX_H; i++)
        if (hs[i].used && hs[i].lin && hs[i].buson && hs[i].bus == from->bus)
            enqueue(i, m, flags & L_NODATA ? 0 : &hs[i] == responder ? L_TX : L_RX);
    free(m);
}

int linOpenChannel(int ch, int flags)
{
    pthread_mutex_lock(&mu);
    int r = flags == 1 || flags == 2 ? open_handle(ch, O_ACCEPT_VIRTUAL, flags) : ERR_PARAM;
    pthread_mutex_unlock(&mu);
    return lin_status(r);
}

int linClose(int hnd) { return H(hnd) && hs[hnd].lin ? lin_status(canClose(hnd)) : LIN_INVHANDLE; }
int linBusOn(int hnd) { return H(hnd) && hs[hnd].lin ? lin_status(canBusOn(hnd)) : LIN_INVHANDLE; }
int linBusOff(int hnd) { return H(hnd) && hs[hnd].lin ? lin_status(canBusOff(hnd)) : LIN_INVHANDLE; }

int linGetCanHandle(int hnd, unsigned *can)
{
    LIN_LOCKED(h);
    *can = (unsigned)hnd;
    DONE(LIN_OK);
}

int linSetBitrate(int hnd, unsigned bps)
{
    LIN_LOCKED(h);
    if (bps < 1000 || bps > 20000)
        DONE(LIN_PARAM);
    h->lin_bitrate = bps;
    DONE(LIN_OK);
}

int linSetupLIN(int hnd, unsigned char flags, unsigned bps)
{
    LIN_LOCKED(h);
    if (bps && (bps < 1000 || bps > 20000))
        DONE(LIN_PARAM);
    h->lin_opts = flags;
    if (bps)
        h->lin_bitrate = bps;
    DONE(LIN_OK);
}

int linWriteMessage(int hnd, unsigned id, const void *data, unsigned dlc)
{
    LIN_LOCKED(h);
    if (h->lin != 1)
        DONE(LIN_MASTERONLY);
    if (id > 63 || dlc > 8)
        DONE(LIN_PARAM);
    if (!h->buson)
        DONE(LIN_NOTRUNNING);
    lin_frame(h, h, id, data, dlc, 0);
    DONE(LIN_OK);
}

int linRequestMessage(int hnd, unsigned id)
{
    LIN_LOCKED(h);
    if (h->lin != 1)
        DONE(LIN_MASTERONLY);
    if (id > 63)
        DONE(LIN_PARAM);
    if (!h->buson)
        DONE(LIN_NOTRUNNING);
    for (int i = 0; i < MAX_H; i++)
        if (hs[i].used && hs[i].lin && hs[i].buson && hs[i].bus == h->bus && hs[i].resp[id].set) {
            lin_frame(h, &hs[i], id, hs[i].resp[id].d, hs[i].resp[id].len, 0);
            DONE(LIN_OK);
        }
    lin_frame(h, NULL, id, NULL, 0, L_NODATA);
    DONE(LIN_OK);
}

int linUpdateMessage(int hnd, unsigned id, const void *data, unsigned dlc)
{
    LIN_LOCKED(h);
    if (id > 63 || dlc > 8)
        DONE(LIN_PARAM);
    h->resp[id].set = 1;
    h->resp[id].len = dlc;
    memcpy(h->resp[id].d, data, dlc);
    DONE(LIN_OK);
}

int linClearMessage(int hnd, unsigned id)
{
    LIN_LOCKED(h);
    if (id > 63)
        DONE(LIN_PARAM);
    h->resp[id].set = 0;
    DONE(LIN_OK);
}

int linWriteWakeup(int hnd, unsigned count, unsigned interval)
{
    LIN_LOCKED(h);
    if (!h->buson)
        DONE(LIN_NOTRUNNING);
    /* The wakeups follow each other at the interval (at least 1 ms), so each gets its own timestamp. */
    unsigned ms = interval ? interval : 1;
    for (unsigned i = 0, n = count ? count : 1; i < n && h->buson; i++) {
        lin_frame(h, h, 0, NULL, 0, L_WAKEUP);
        if (i + 1 < n) {
            pthread_mutex_unlock(&mu);
            nanosleep(&(struct timespec){ ms / 1000, (long)(ms % 1000) * 1000000 }, NULL);
            pthread_mutex_lock(&mu);
        }
    }
    DONE(LIN_OK);
}

int linReadMessage(int hnd, unsigned *id, void *data, unsigned *dlc, unsigned *flags, lin_info_t *info)
{
    LIN_LOCKED(h);
    msg_t *m = pop(h);
    if (!m)
        DONE(LIN_NOMSG);
    uint32_t bit_us = 1000000 / h->lin_bitrate, sum = 0;
    uint8_t pid = lin_pid((unsigned)m->id);
    int enhanced = (h->lin_opts & 1) && m->id < 60;
    for (unsigned i = 0; i < m->len; i++)
        sum += m->data[i];
    if (enhanced)
        sum += pid;
    while (sum > 0xFF)
        sum = (sum & 0xFF) + (sum >> 8);
    *id = (unsigned)m->id;
    *dlc = m->dlc;
    *flags = m->flags;
    memcpy(data, m->data, m->len);
    if (info) {
        memset(info, 0, sizeof *info);
        info->timestamp = (uint32_t)((m->t - base_of(h)) / 1000000);
        info->bitrate = h->lin_bitrate;
        info->synch_break_length = 13 * bit_us;
        info->frame_length = (34 + 10 * (m->len ? m->len + 1 : 0)) * bit_us;
        info->check_sum = m->len ? (uint8_t)~sum : 0;
        info->id_par = pid;
        for (unsigned i = 0; i < m->len; i++)
            info->byte_time[i] = (34 + 10 * i) * bit_us;
        for (int k = 0; k < 4; k++)
            info->synch_edge_time[k] = (15 + 2 * k) * bit_us;
    }
    free(m);
    DONE(LIN_OK);
}
