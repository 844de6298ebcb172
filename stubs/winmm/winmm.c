/*
 * Stand-in for Windows' winmm.dll under Mono on Linux (not Windows): microphone from the WAV
 * named by SOTTOVOX_MIC, speaker into the WAV named by SOTTOVOX_SPEAKER, so that
 * NAudio.WinMM 2.2.1's WaveInEvent and WaveOutEvent run without a sound card.
 *
 * Built as libwinmm.so; Mono maps DllImport("winmm.dll") to it when it is on LD_LIBRARY_PATH.
 *
 * Input: one device (0 / WAVE_MAPPER) when SOTTOVOX_MIC names a readable PCM WAV, none otherwise.
 *   waveInOpen accepts only the file's own rate/channels/bits (else WAVERR_BADFORMAT). Queued
 *   buffers are filled at the format's real-time pace from the file's data chunk, then silence.
 *   Every open starts again at the beginning of the file.
 * Output: one device (0 / WAVE_MAPPER). Written buffers are consumed at real-time pace and
 *   appended to the WAV named by SOTTOVOX_SPEAKER (unset: discarded). The first open in a process
 *   truncates the file; later opens with the same format append to it (a new format starts it
 *   afresh). The RIFF sizes are rewritten after every append, so the file is always valid.
 *   On pause/reset only the part already "played" is written.
 * Only CALLBACK_EVENT (0x50000) and CALLBACK_NULL are supported. The event handle from a Mono
 *   AutoResetEvent is signalled from this library's worker threads through Mono's embedding API
 *   (System.Threading.NativeEventCalls.SetEvent_internal), with each call wrapped in
 *   mono_threads_attach_coop/detach_coop so the thread stays GC-safe between signals.
 * One worker thread per open handle; a handle is a pointer to its struct dev.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t MMRESULT;
enum {
    MMSYSERR_NOERROR = 0, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7,
    MMSYSERR_NOTSUPPORTED = 8, MMSYSERR_INVALPARAM = 11,
    WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34
};
#define WHDR_DONE 0x1u
#define WHDR_PREPARED 0x2u
#define WHDR_INQUEUE 0x10u
#define CALLBACK_TYPEMASK 0x70000u
#define CALLBACK_EVENT 0x50000u
#define WAVE_FORMAT_QUERY 0x1u
#define TIME_MS 1u
#define TIME_SAMPLES 2u
#define TIME_BYTES 4u

typedef struct WAVEHDR {           /* 48 bytes on x64 */
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WAVEHDR *lpNext;        /* used here as the queue link, as the driver may */
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, avg; uint16_t align, bits, cb; } WFX;
#pragma pack(pop)

/* ---- Mono embedding: signal a Mono wait handle ------------------------------------------ */
static struct {
    void *(*root)(void);
    void *(*corlib)(void);
    void *(*cls)(void *image, const char *ns, const char *name);
    void *(*meth)(void *klass, const char *name, int nargs);
    void *(*invoke)(void *method, void *obj, void **params, void **exc);
    void *(*attach)(void *domain, void **dummy);
    void (*detach)(void *cookie, void **dummy);
} mono;
static pthread_once_t mono_once = PTHREAD_ONCE_INIT;
static void *set_event_method;

static void mono_init(void)
{
    *(void **)&mono.root = dlsym(RTLD_DEFAULT, "mono_get_root_domain");
    *(void **)&mono.corlib = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    *(void **)&mono.cls = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    *(void **)&mono.meth = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    *(void **)&mono.invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    *(void **)&mono.attach = dlsym(RTLD_DEFAULT, "mono_threads_attach_coop");
    *(void **)&mono.detach = dlsym(RTLD_DEFAULT, "mono_threads_detach_coop");
    if (!mono.root || !mono.corlib || !mono.cls || !mono.meth || !mono.invoke || !mono.attach || !mono.detach) {
        mono.attach = NULL;
        fprintf(stderr, "winmm stand-in: Mono embedding API not found; events are not signalled\n");
    }
}

static void set_mono_event(uintptr_t handle)
{
    pthread_once(&mono_once, mono_init);
    if (!mono.attach || !handle) return;
    void *dummy = NULL;
    void *cookie = mono.attach(mono.root(), &dummy);
    void *m = __atomic_load_n(&set_event_method, __ATOMIC_ACQUIRE);
    if (!m) {
        void *k = mono.cls(mono.corlib(), "System.Threading", "NativeEventCalls");
        m = k ? mono.meth(k, "SetEvent_internal", 1) : NULL;
        __atomic_store_n(&set_event_method, m, __ATOMIC_RELEASE);
    }
    if (m) {
        intptr_t h = (intptr_t)handle;
        void *args[1] = { &h };
        void *exc = NULL;
        mono.invoke(m, NULL, args, &exc);
    }
    mono.detach(cookie, &dummy);
}

/* ---- devices ------------------------------------------------------------------------------ */
typedef struct dev {
    struct dev *next_dev;
    int out;
    WFX fmt;
    uint32_t byte_rate, align;
    uintptr_t callback;
    uint32_t flags;
    pthread_t thread;
    pthread_mutex_t mu;
    pthread_cond_t cv, sig_cv;
    int quit, running;             /* in: started; out: not paused */
    WAVEHDR *head, *tail;
    uint32_t head_off;             /* bytes of the head buffer already filled / played */
    uint64_t t0, clock_bytes;      /* real-time clock: bytes moved since t0 */
    uint64_t pos;                  /* bytes moved since open or reset */
    unsigned long sig_req, sig_done;
    uint32_t volume;
    int fd;                        /* in: the WAV */
    uint64_t data_off, data_len, src_pos;
} dev;

static dev *devs;
static pthread_mutex_t devs_mu = PTHREAD_MUTEX_INITIALIZER;
static uint32_t global_volume = 0xFFFFFFFFu;

static dev *find_dev(uintptr_t h, int out)
{
    pthread_mutex_lock(&devs_mu);
    dev *d = devs;
    while (d && (uintptr_t)d != h) d = d->next_dev;
    pthread_mutex_unlock(&devs_mu);
    return d && d->out == out ? d : NULL;
}

static uint64_t now_ns(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint64_t)t.tv_sec * 1000000000ull + (uint64_t)t.tv_nsec;
}

static uint32_t buf_len(dev *d, WAVEHDR *h)
{
    return h->dwBufferLength - h->dwBufferLength % d->align;
}

/* Bytes of the head buffer the real-time clock has covered but not yet moved. */
static uint32_t due_bytes(dev *d)
{
    if (!d->running || !d->head) return 0;
    uint64_t e = (now_ns() - d->t0) / 1000 * d->byte_rate / 1000000;
    e = e > d->clock_bytes ? e - d->clock_bytes : 0;
    e -= e % d->align;
    uint32_t left = buf_len(d, d->head) - d->head_off;
    return e < left ? (uint32_t)e : left;
}

/* ---- speaker WAV (shared by all output handles of the process) ---------------------------- */
static pthread_mutex_t spk_mu = PTHREAD_MUTEX_INITIALIZER;
static FILE *spk;
static int spk_users, spk_started;
static unsigned char spk_hdr[28 + 40];
static uint32_t spk_hdr_len, spk_data;

static void spk_write_sizes(void)
{
    uint32_t riff = spk_hdr_len - 8 + spk_data;
    fseek(spk, 4, SEEK_SET);
    fwrite(&riff, 4, 1, spk);
    fseek(spk, spk_hdr_len - 4, SEEK_SET);
    fwrite(&spk_data, 4, 1, spk);
    fseek(spk, 0, SEEK_END);
    fflush(spk);
}

static int spk_open(const WFX *f)
{
    const char *path = getenv("SOTTOVOX_SPEAKER");
    if (!path || !*path) return 0;
    unsigned char h[sizeof spk_hdr];
    uint32_t fl = f->tag == 1 ? 16 : 18 + (f->cb > 22 ? 22 : f->cb), z = 0;
    memcpy(h, "RIFF", 4); memcpy(h + 4, &z, 4); memcpy(h + 8, "WAVEfmt ", 8);
    memcpy(h + 16, &fl, 4); memcpy(h + 20, f, fl);
    if (fl > 16) memcpy(h + 36, &(uint16_t){ (uint16_t)(fl - 18) }, 2);
    memcpy(h + 20 + fl, "data", 4); memcpy(h + 24 + fl, &z, 4);
    uint32_t hl = 28 + fl;

    pthread_mutex_lock(&spk_mu);
    int same = spk_started && hl == spk_hdr_len && !memcmp(h + 8, spk_hdr + 8, hl - 12);
    if (spk && same) { spk_users++; pthread_mutex_unlock(&spk_mu); return 1; }
    if (spk) fclose(spk);
    spk = NULL;
    if (same && (spk = fopen(path, "r+b"))) {     /* append to what this process wrote */
        unsigned char o[sizeof spk_hdr];
        struct stat st;
        if (fread(o, 1, hl, spk) != hl || memcmp(o, "RIFF", 4) || memcmp(o + 8, h + 8, hl - 12) ||
            fstat(fileno(spk), &st) || (uint64_t)st.st_size < hl) {
            fclose(spk);
            spk = NULL;
        } else {
            spk_data = (uint32_t)(st.st_size - hl);
        }
    }
    if (!spk && (spk = fopen(path, "w+b"))) {
        fwrite(h, 1, hl, spk);
        spk_data = 0;
    }
    if (spk) {
        memcpy(spk_hdr, h, hl);
        spk_hdr_len = hl;
        spk_started = 1;
        spk_users++;
        spk_write_sizes();
    } else {
        fprintf(stderr, "winmm stand-in: cannot write SOTTOVOX_SPEAKER %s\n", path);
    }
    pthread_mutex_unlock(&spk_mu);
    return spk != NULL;
}

static void spk_append(const void *p, uint32_t n)
{
    pthread_mutex_lock(&spk_mu);
    if (spk && n) {
        fseek(spk, 0, SEEK_END);
        spk_data += (uint32_t)fwrite(p, 1, n, spk);
        spk_write_sizes();
    }
    pthread_mutex_unlock(&spk_mu);
}

static void spk_close(void)
{
    pthread_mutex_lock(&spk_mu);
    if (spk_users > 0 && --spk_users == 0 && spk) { fclose(spk); spk = NULL; }
    pthread_mutex_unlock(&spk_mu);
}

/* ---- microphone WAV ------------------------------------------------------------------------ */
/* Opens SOTTOVOX_MIC and finds its PCM format and data chunk; returns the fd or -1. */
static int mic_probe(WFX *f, uint64_t *off, uint64_t *len)
{
    const char *path = getenv("SOTTOVOX_MIC");
    if (!path || !*path) return -1;
    int fd = open(path, O_RDONLY | O_CLOEXEC);
    if (fd < 0) return -1;
    struct stat st;
    unsigned char b[40];
    uint64_t pos = 12, size;
    int have_fmt = 0;
    if (fstat(fd, &st) || pread(fd, b, 12, 0) != 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4))
        goto bad;
    size = (uint64_t)st.st_size;
    for (;;) {
        if (pos + 8 > size || pread(fd, b, 8, (off_t)pos) != 8) goto bad;
        uint32_t cl;
        memcpy(&cl, b + 4, 4);
        if (!memcmp(b, "fmt ", 4)) {
            uint32_t n = cl < sizeof b ? cl : sizeof b;
            if (cl < 16 || pread(fd, b, n, (off_t)pos + 8) != (ssize_t)n) goto bad;
            memset(f, 0, sizeof *f);
            memcpy(f, b, 16);
            if (f->tag == 0xFFFE && n >= 26) memcpy(&f->tag, b + 24, 2);   /* extensible: subformat */
            have_fmt = 1;
        } else if (!memcmp(b, "data", 4)) {
            if (!have_fmt) goto bad;
            *off = pos + 8;
            *len = cl;
            if (*off + *len > size) *len = size - *off;       /* streamed or truncated file */
            break;
        }
        pos += 8 + (uint64_t)cl + (cl & 1);
    }
    if (f->tag != 1 || !f->channels || !f->rate || (f->bits != 8 && f->bits != 16 && f->bits != 24 && f->bits != 32))
        goto bad;
    f->align = (uint16_t)(f->channels * f->bits / 8);
    f->avg = f->rate * f->align;
    f->cb = 0;
    *len -= *len % f->align;
    return fd;
bad:
    close(fd);
    return -1;
}

/* ---- moving data (called with d->mu held) ------------------------------------------------- */
static void move_bytes(dev *d, uint32_t n)
{
    WAVEHDR *h = d->head;
    char *p = h->lpData + d->head_off;
    if (!n) return;
    if (d->out) {
        spk_append(p, n);
    } else {
        uint64_t avail = d->data_len - d->src_pos, k = n < avail ? n : avail;
        ssize_t r = k ? pread(d->fd, p, k, (off_t)(d->data_off + d->src_pos)) : 0;
        if (r < 0) r = 0;
        d->src_pos += (uint64_t)r;
        memset(p + r, d->fmt.bits == 8 ? 0x80 : 0, n - (uint32_t)r);
    }
    d->head_off += n;
    d->clock_bytes += n;
    d->pos += n;
}

/* Hands the head buffer back as done; the header is not touched after its flags are set. */
static void finish_head(dev *d)
{
    WAVEHDR *h = d->head;
    d->head = h->lpNext;
    if (!d->head) d->tail = NULL;
    h->lpNext = NULL;
    if (!d->out) h->dwBytesRecorded = d->head_off;
    d->head_off = 0;
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
}

/* Asks the worker to signal the event and waits until it has. */
static void signal_and_wait(dev *d)
{
    unsigned long want = ++d->sig_req;
    pthread_cond_broadcast(&d->cv);
    while ((long)(d->sig_done - want) < 0 && !d->quit) pthread_cond_wait(&d->sig_cv, &d->mu);
}

static void *worker(void *arg)
{
    dev *d = arg;
    pthread_mutex_lock(&d->mu);
    while (!d->quit) {
        if (d->sig_done != d->sig_req) {
            unsigned long r = d->sig_req;
            pthread_mutex_unlock(&d->mu);
            if ((d->flags & CALLBACK_TYPEMASK) == CALLBACK_EVENT) set_mono_event(d->callback);
            pthread_mutex_lock(&d->mu);
            d->sig_done = r;
            pthread_cond_broadcast(&d->sig_cv);
            continue;
        }
        if (!d->running || !d->head) {
            pthread_cond_wait(&d->cv, &d->mu);
            continue;
        }
        uint32_t left = buf_len(d, d->head) - d->head_off;
        uint64_t due = d->t0 + (d->clock_bytes + left) * 1000000000ull / d->byte_rate;
        if (now_ns() < due) {
            struct timespec ts = { (time_t)(due / 1000000000ull), (long)(due % 1000000000ull) };
            pthread_cond_timedwait(&d->cv, &d->mu, &ts);
            continue;
        }
        move_bytes(d, left);
        finish_head(d);
        d->sig_req++;
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

static MMRESULT dev_open(uintptr_t *ph, int out, const WFX *f, uintptr_t cb, uint32_t flags,
                         int fd, uint64_t off, uint64_t len)
{
    uint32_t ct = flags & CALLBACK_TYPEMASK;
    MMRESULT r = MMSYSERR_NOERROR;
    dev *d = NULL;
    if (flags & WAVE_FORMAT_QUERY) goto done;
    if (ct != 0 && ct != CALLBACK_EVENT) { r = MMSYSERR_NOTSUPPORTED; goto done; }
    if (!ph) { r = MMSYSERR_INVALPARAM; goto done; }
    if (!(d = calloc(1, sizeof *d))) { r = MMSYSERR_NOMEM; goto done; }
    d->out = out;
    d->fmt = *f;
    d->align = f->align;
    d->byte_rate = f->rate * f->align;
    d->callback = cb;
    d->flags = flags;
    d->running = out;              /* output plays until paused; input waits for waveInStart */
    d->volume = 0xFFFFFFFFu;
    d->fd = fd;
    d->data_off = off;
    d->data_len = len;
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_cond_init(&d->sig_cv, NULL);
    pthread_condattr_destroy(&ca);
    pthread_mutex_init(&d->mu, NULL);
    if (out) spk_open(f);
    if (pthread_create(&d->thread, NULL, worker, d)) {
        if (out) spk_close();
        free(d);
        r = MMSYSERR_NOMEM;
        goto done;
    }
    pthread_mutex_lock(&devs_mu);
    d->next_dev = devs;
    devs = d;
    pthread_mutex_unlock(&devs_mu);
    *ph = (uintptr_t)d;
    return r;
done:
    if (fd >= 0) close(fd);
    return r;
}

static MMRESULT dev_close(uintptr_t h, int out)
{
    dev *d = find_dev(h, out);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    if (d->head) { pthread_mutex_unlock(&d->mu); return WAVERR_STILLPLAYING; }
    d->quit = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_cond_broadcast(&d->sig_cv);
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thread, NULL);
    pthread_mutex_lock(&devs_mu);
    dev **pp = &devs;
    while (*pp != d) pp = &(*pp)->next_dev;
    *pp = d->next_dev;
    pthread_mutex_unlock(&devs_mu);
    if (out) spk_close();
    if (d->fd >= 0) close(d->fd);
    pthread_mutex_destroy(&d->mu);
    pthread_cond_destroy(&d->cv);
    pthread_cond_destroy(&d->sig_cv);
    free(d);
    return MMSYSERR_NOERROR;
}

static MMRESULT hdr_prepare(uintptr_t h, WAVEHDR *w, uint32_t size, int out, int prepare)
{
    dev *d = find_dev(h, out);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!w || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    MMRESULT r = MMSYSERR_NOERROR;
    pthread_mutex_lock(&d->mu);
    if (prepare) {
        w->dwFlags |= WHDR_PREPARED;
    } else if (w->dwFlags & WHDR_INQUEUE) {
        /* Still queued: refuse as Windows does, but drop it so it is never written after free. */
        WAVEHDR **pp = &d->head, *prev = NULL;
        while (*pp && *pp != w) { prev = *pp; pp = &(*pp)->lpNext; }
        if (*pp) {
            if (w == d->head) d->head_off = 0;
            *pp = w->lpNext;
            if (d->tail == w) d->tail = prev;
            w->lpNext = NULL;
        }
        r = WAVERR_STILLPLAYING;
    } else {
        w->dwFlags &= ~WHDR_PREPARED;
    }
    pthread_mutex_unlock(&d->mu);
    return r;
}

static MMRESULT hdr_queue(uintptr_t h, WAVEHDR *w, uint32_t size, int out)
{
    dev *d = find_dev(h, out);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!w || size < sizeof(WAVEHDR) || !w->lpData) return MMSYSERR_INVALPARAM;
    if (!(w->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    if (w->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->mu);
    if (!out) w->dwBytesRecorded = 0;
    w->lpNext = NULL;
    w->dwFlags = (w->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (d->tail) {
        d->tail->lpNext = w;
    } else {
        d->head = w;
        d->head_off = 0;
        if (out && d->running) { d->t0 = now_ns(); d->clock_bytes = 0; }   /* after an underrun */
    }
    d->tail = w;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

/* Moves what the clock has covered, stops the clock, and returns the head (all: all buffers). */
static MMRESULT dev_halt(uintptr_t h, int out, int all, int keep_running)
{
    dev *d = find_dev(h, out);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    int returned = 0;
    if (d->head) move_bytes(d, due_bytes(d));
    d->running = keep_running;
    d->t0 = now_ns();
    d->clock_bytes = 0;
    while (d->head && (all || !returned)) { finish_head(d); returned = 1; }
    if (all) d->pos = 0;
    if (returned) signal_and_wait(d);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

static MMRESULT dev_run(uintptr_t h, int out, int run)
{
    dev *d = find_dev(h, out);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    if (run && !d->running) {
        d->running = 1;
        d->t0 = now_ns();
        d->clock_bytes = 0;
        pthread_cond_broadcast(&d->cv);
    } else if (!run && d->running) {
        if (d->head) move_bytes(d, due_bytes(d));
        d->running = 0;
    }
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

static MMRESULT dev_position(uintptr_t h, int out, uint32_t *mmt, uint32_t size)
{
    dev *d = find_dev(h, out);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!mmt || size < 8) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->mu);
    uint64_t b = d->pos + due_bytes(d);
    pthread_mutex_unlock(&d->mu);
    if (mmt[0] == TIME_SAMPLES) mmt[1] = (uint32_t)(b / d->align);
    else if (mmt[0] == TIME_MS) mmt[1] = (uint32_t)(b * 1000 / d->byte_rate);
    else { mmt[0] = TIME_BYTES; mmt[1] = (uint32_t)b; }
    return MMSYSERR_NOERROR;
}

/* WAVEINCAPS / WAVEOUTCAPS (optionally the "2" forms with three GUIDs), ANSI or wide name. */
static MMRESULT fill_caps(unsigned char *c, uint32_t size, int out, const char *name, uint16_t ch,
                          const WFX *f)
{
    if (!c) return MMSYSERR_INVALPARAM;
    memset(c, 0, size);
    int cw = out ? (size == 84 || size == 132) + 1 : (size == 80 || size == 128) + 1;
    unsigned char t[132] = { 0 };
    uint16_t ver = 0x0100;
    uint32_t formats = 0, support = 0x2C;   /* WAVECAPS_VOLUME | LRVOLUME | SAMPLEACCURATE */
    static const uint32_t rates[] = { 11025, 22050, 44100, 48000, 96000 };
    for (int i = 0; f && i < 5; i++)
        if (f->rate == rates[i] && (f->bits == 8 || f->bits == 16) && f->channels <= 2)
            formats = 1u << (i * 4 + (f->bits == 16) * 2 + (f->channels == 2));
    if (!f) formats = 0xFFFFF;
    memcpy(t + 4, &ver, 2);
    for (int i = 0; name[i] && i < 31; i++) t[8 + i * cw] = (unsigned char)name[i];
    uint32_t o = 8 + 32 * cw;
    memcpy(t + o, &formats, 4);
    memcpy(t + o + 4, &ch, 2);
    if (out) memcpy(t + o + 8, &support, 4);
    memcpy(c, t, size < sizeof t ? size : sizeof t);
    return MMSYSERR_NOERROR;
}

static int is_mapper_or_0(uintptr_t id) { return id == 0 || id == (uintptr_t)-1 || id == 0xFFFFFFFFu; }

/* ---- waveIn ------------------------------------------------------------------------------- */
uint32_t waveInGetNumDevs(void)
{
    WFX f;
    uint64_t o, l;
    int fd = mic_probe(&f, &o, &l);
    if (fd < 0) return 0;
    close(fd);
    return 1;
}

MMRESULT waveInGetDevCaps(uintptr_t id, void *caps, uint32_t size)
{
    WFX f;
    uint64_t o, l;
    int fd = mic_probe(&f, &o, &l);
    if (fd < 0 || !is_mapper_or_0(id)) { if (fd >= 0) close(fd); return MMSYSERR_BADDEVICEID; }
    close(fd);
    return fill_caps(caps, size, 0, "SOTTOVOX_MIC microphone (wav)", f.channels, &f);
}

MMRESULT waveInOpen(uintptr_t *ph, uintptr_t id, const WFX *req, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    WFX f;
    uint64_t off, len;
    (void)inst;
    if (!req) return MMSYSERR_INVALPARAM;
    if (!is_mapper_or_0(id)) return MMSYSERR_BADDEVICEID;
    int fd = mic_probe(&f, &off, &len);
    if (fd < 0) return MMSYSERR_BADDEVICEID;
    if ((req->tag != 1 && req->tag != 0xFFFE) || req->channels != f.channels || req->rate != f.rate ||
        req->bits != f.bits) {
        close(fd);
        return WAVERR_BADFORMAT;
    }
    return dev_open(ph, 0, &f, cb, flags, fd, off, len);
}

MMRESULT waveInClose(uintptr_t h) { return dev_close(h, 0); }
MMRESULT waveInPrepareHeader(uintptr_t h, WAVEHDR *w, uint32_t n) { return hdr_prepare(h, w, n, 0, 1); }
MMRESULT waveInUnprepareHeader(uintptr_t h, WAVEHDR *w, uint32_t n) { return hdr_prepare(h, w, n, 0, 0); }
MMRESULT waveInAddBuffer(uintptr_t h, WAVEHDR *w, uint32_t n) { return hdr_queue(h, w, n, 0); }
MMRESULT waveInStart(uintptr_t h) { return dev_run(h, 0, 1); }
MMRESULT waveInStop(uintptr_t h) { return dev_halt(h, 0, 0, 0); }
MMRESULT waveInReset(uintptr_t h) { return dev_halt(h, 0, 1, 0); }
MMRESULT waveInGetPosition(uintptr_t h, uint32_t *t, uint32_t n) { return dev_position(h, 0, t, n); }

/* ---- waveOut ------------------------------------------------------------------------------ */
uint32_t waveOutGetNumDevs(void) { return 1; }

MMRESULT waveOutGetDevCaps(uintptr_t id, void *caps, uint32_t size)
{
    if (!is_mapper_or_0(id) && !find_dev(id, 1)) return MMSYSERR_BADDEVICEID;
    return fill_caps(caps, size, 1, "SOTTOVOX_SPEAKER (wav file)", 2, NULL);
}

MMRESULT waveOutOpen(uintptr_t *ph, uintptr_t id, const WFX *f, uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    (void)inst;
    if (!f) return MMSYSERR_INVALPARAM;
    if (!is_mapper_or_0(id)) return MMSYSERR_BADDEVICEID;
    if ((f->tag != 1 && f->tag != 3 && f->tag != 0xFFFE) || !f->channels || !f->rate || !f->align ||
        !f->bits || (f->tag == 1 && f->align != f->channels * f->bits / 8))
        return WAVERR_BADFORMAT;
    return dev_open(ph, 1, f, cb, flags, -1, 0, 0);
}

MMRESULT waveOutClose(uintptr_t h) { return dev_close(h, 1); }
MMRESULT waveOutPrepareHeader(uintptr_t h, WAVEHDR *w, uint32_t n) { return hdr_prepare(h, w, n, 1, 1); }
MMRESULT waveOutUnprepareHeader(uintptr_t h, WAVEHDR *w, uint32_t n) { return hdr_prepare(h, w, n, 1, 0); }
MMRESULT waveOutWrite(uintptr_t h, WAVEHDR *w, uint32_t n) { return hdr_queue(h, w, n, 1); }
MMRESULT waveOutPause(uintptr_t h) { return dev_run(h, 1, 0); }
MMRESULT waveOutRestart(uintptr_t h) { return dev_run(h, 1, 1); }
MMRESULT waveOutReset(uintptr_t h) { return dev_halt(h, 1, 1, 1); }
MMRESULT waveOutGetPosition(uintptr_t h, uint32_t *t, uint32_t n) { return dev_position(h, 1, t, n); }

MMRESULT waveOutSetVolume(uintptr_t h, uint32_t v)
{
    dev *d = find_dev(h, 1);
    if (d) d->volume = v;
    else global_volume = v;        /* a device id rather than a handle */
    return MMSYSERR_NOERROR;
}

MMRESULT waveOutGetVolume(uintptr_t h, uint32_t *v)
{
    if (!v) return MMSYSERR_INVALPARAM;
    dev *d = find_dev(h, 1);
    *v = d ? d->volume : global_volume;
    return MMSYSERR_NOERROR;
}
