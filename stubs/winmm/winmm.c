/*
 * A stand-in for the Windows sound card at the winmm level, for running and testing Bleeps
 * under Mono. Built as libwinmm.so and found through LD_LIBRARY_PATH when the program
 * P/Invokes "winmm.dll", so its own waveIn/waveOut code runs unchanged. It has only the
 * functions that code calls, one input and one output device, 48 kHz mono 16-bit, and
 * marks each buffer done (WHDR_DONE) when its time has passed, as a real card does.
 *
 *   BLEEPS_WAV_IN    the line input: a 48 kHz mono 16-bit WAV, delivered in real time, then
 *                    silence (unset: silence)
 *   BLEEPS_WAV_OUT   the line output: what is played is appended to this WAV, in real time
 *                    (unset: played to nowhere)
 *   BLEEPS_LOOPBACK  1: the output is also heard on the input (a full-duplex radio hearing itself)
 *
 * The variables are read when a device is opened (waveInOpen / waveOutOpen).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define RATE 48000
#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 0x10
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;                 /* the driver's own: links the device's queue */
    uintptr_t reserved;
} WAVEHDR;

typedef struct __attribute__((packed)) {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

/* WAVEOUTCAPSW; WAVEINCAPSW is the same without dwSupport, so only cbSize bytes are written. */
typedef struct {
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];                   /* UTF-16, as on Windows */
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
    uint32_t dwSupport;
} WAVECAPS;

/* One open device: its queue of buffers and the thread that records or plays them. */
typedef struct {
    int input, started, loopback;
    volatile int quit;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    WAVEHDR *head, *tail;
    FILE *wav;                              /* input: read from; output: appended to */
    uint32_t left;                          /* input: bytes of samples still in the file */
} DEV;

/* The loopback: what the output plays, waiting to be heard on the input. The input takes from
 * it only once 200 ms are there, so the two threads' timing never cuts gaps into the signal. */
#define LOOP (RATE * 4)
static int16_t loop_buf[LOOP];
static size_t loop_r, loop_w;
static int loop_on, loop_run;
static pthread_mutex_t loop_lock = PTHREAD_MUTEX_INITIALIZER;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static FILE *open_in(const char *path, uint32_t *left)
{
    FILE *f = fopen(path, "rb");
    char id[4];
    uint32_t size;
    WAVEFORMATEX fmt = { 0 };
    if (!f || fseek(f, 12, SEEK_SET)) goto bad;
    while (fread(id, 1, 4, f) == 4 && fread(&size, 4, 1, f) == 1) {
        if (!memcmp(id, "fmt ", 4) && fread(&fmt, 1, 16, f) == 16) fseek(f, size - 16 + (size & 1), SEEK_CUR);
        else if (!memcmp(id, "data", 4)) {
            if (fmt.wFormatTag != 1 || fmt.nChannels != 1 || fmt.nSamplesPerSec != RATE || fmt.wBitsPerSample != 16) break;
            *left = size;
            return f;
        }
        else fseek(f, size + (size & 1), SEEK_CUR);
    }
bad:
    fprintf(stderr, "winmm stand-in: BLEEPS_WAV_IN %s cannot be read as a 48 kHz mono 16-bit WAV\n", path);
    if (f) fclose(f);
    return NULL;
}

static FILE *open_out(const char *path)
{
    static const uint8_t header[44] = { 'R','I','F','F', 36,0,0,0, 'W','A','V','E', 'f','m','t',' ',
        16,0,0,0, 1,0, 1,0, 0x80,0xBB,0,0, 0,0x77,1,0, 2,0, 16,0, 'd','a','t','a', 0,0,0,0 };
    FILE *f = fopen(path, "r+b");
    if (!f) f = fopen(path, "w+b");
    if (!f) { fprintf(stderr, "winmm stand-in: cannot write BLEEPS_WAV_OUT %s\n", path); return NULL; }
    fseek(f, 0, SEEK_END);
    if (ftell(f) < 44) { fseek(f, 0, SEEK_SET); fwrite(header, 1, 44, f); fflush(f); }
    return f;
}

/* Output: append the buffer to the WAV, keeping its sizes right, and to the loopback. */
static void play(DEV *d, WAVEHDR *h)
{
    uint32_t n = h->dwBufferLength / 2;
    if (d->wav) {
        fseek(d->wav, 0, SEEK_END);
        fwrite(h->lpData, 2, n, d->wav);
        uint32_t size = (uint32_t)ftell(d->wav), riff = size - 8, data = size - 44;
        fseek(d->wav, 4, SEEK_SET);
        fwrite(&riff, 4, 1, d->wav);
        fseek(d->wav, 40, SEEK_SET);
        fwrite(&data, 4, 1, d->wav);
        fflush(d->wav);
    }
    pthread_mutex_lock(&loop_lock);
    for (uint32_t i = 0; loop_on && i < n && (loop_w + 1) % LOOP != loop_r; i++, loop_w = (loop_w + 1) % LOOP)
        loop_buf[loop_w] = ((int16_t *)h->lpData)[i];
    pthread_mutex_unlock(&loop_lock);
}

/* Input: the file's next samples (silence after its end), plus the loopback. */
static void record(DEV *d, WAVEHDR *h)
{
    int16_t *s = (int16_t *)h->lpData;
    uint32_t n = h->dwBufferLength / 2, got = 0;
    if (d->wav && d->left >= 2) got = (uint32_t)fread(s, 2, n < d->left / 2 ? n : d->left / 2, d->wav);
    d->left -= got * 2;
    memset(s + got, 0, (n - got) * 2);
    if (d->loopback) {
        pthread_mutex_lock(&loop_lock);
        size_t have = (loop_w + LOOP - loop_r) % LOOP;
        if (have >= RATE / 5) loop_run = 1;
        for (uint32_t i = 0; loop_run && i < n && loop_r != loop_w; i++, loop_r = (loop_r + 1) % LOOP) {
            int v = s[i] + loop_buf[loop_r];
            s[i] = (int16_t)(v > 32767 ? 32767 : v < -32768 ? -32768 : v);
        }
        if (loop_r == loop_w) loop_run = 0;
        pthread_mutex_unlock(&loop_lock);
    }
    h->dwBytesRecorded = n * 2;
}

/* The device's thread: the buffer at the head of the queue is done when its time has passed. */
static void *run(void *arg)
{
    DEV *d = arg;
    double t0 = 0;
    long samples = 0;                       /* since t0 */
    pthread_mutex_lock(&d->lock);
    while (!d->quit) {
        WAVEHDR *h = d->head;
        if (!h || !d->started) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        if (now() > t0 + (double)samples / RATE) { t0 = now(); samples = 0; }   /* after a pause */
        uint32_t n = h->dwBufferLength / 2;
        if (!d->input) play(d, h);
        double due = t0 + (double)(samples + n) / RATE;
        pthread_mutex_unlock(&d->lock);
        for (double t; !d->quit && (t = now()) < due; ) usleep(due - t > 0.01 ? 10000 : (useconds_t)((due - t) * 1e6));
        pthread_mutex_lock(&d->lock);
        samples += n;
        if (d->head != h) continue;         /* reset meanwhile */
        if (d->input) record(d, h);
        d->head = h->lpNext;
        if (!d->head) d->tail = NULL;
        __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static uint32_t open_dev(DEV **ph, uint32_t id, const WAVEFORMATEX *f, int input)
{
    if (id != 0) return MMSYSERR_BADDEVICEID;
    if (f->wFormatTag != 1 || f->nChannels != 1 || f->nSamplesPerSec != RATE || f->wBitsPerSample != 16)
        return WAVERR_BADFORMAT;
    DEV *d = calloc(1, sizeof *d);
    const char *path = getenv(input ? "BLEEPS_WAV_IN" : "BLEEPS_WAV_OUT");
    if (path && *path && !(d->wav = input ? open_in(path, &d->left) : open_out(path))) { free(d); return MMSYSERR_ERROR; }
    const char *loop = getenv("BLEEPS_LOOPBACK");
    d->input = input;
    d->started = !input;
    d->loopback = input && loop && !strcmp(loop, "1");
    if (d->loopback) { pthread_mutex_lock(&loop_lock); loop_on = 1; loop_run = 0; loop_r = loop_w = 0; pthread_mutex_unlock(&loop_lock); }
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    pthread_create(&d->thread, NULL, run, d);
    *ph = d;
    return 0;
}

static uint32_t enqueue(DEV *d, WAVEHDR *h)
{
    if (!(h->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&d->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->dwBytesRecorded = 0;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* Every queued buffer comes back done; the input stops. */
static uint32_t reset(DEV *d)
{
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->head; h; h = h->lpNext) h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    d->head = d->tail = NULL;
    if (d->input) d->started = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static uint32_t close_dev(DEV *d)
{
    if (d->head) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&d->lock);
    d->quit = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->loopback) { pthread_mutex_lock(&loop_lock); loop_on = 0; pthread_mutex_unlock(&loop_lock); }
    if (d->wav) fclose(d->wav);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return 0;
}

static uint32_t prepare(WAVEHDR *h) { h->dwFlags |= WHDR_PREPARED; return 0; }

static uint32_t unprepare(WAVEHDR *h)
{
    if (h->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    h->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

static uint32_t caps(WAVECAPS *c, uint32_t size, const char *name)
{
    WAVECAPS w = { 0 };
    for (int i = 0; name[i] && i < 31; i++) w.szPname[i] = (uint16_t)name[i];
    w.wChannels = 1;
    memcpy(c, &w, size < sizeof w ? size : sizeof w);
    return 0;
}

uint32_t waveInGetNumDevs(void) { return 1; }
uint32_t waveInGetDevCapsW(uintptr_t id, WAVECAPS *c, uint32_t size) { return id ? MMSYSERR_BADDEVICEID : caps(c, size, "Stand-in line input"); }
uint32_t waveInOpen(DEV **h, uint32_t id, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t inst, uint32_t flags) { return open_dev(h, id, f, 1); }
uint32_t waveInPrepareHeader(DEV *d, WAVEHDR *h, uint32_t size) { return prepare(h); }
uint32_t waveInUnprepareHeader(DEV *d, WAVEHDR *h, uint32_t size) { return unprepare(h); }
uint32_t waveInAddBuffer(DEV *d, WAVEHDR *h, uint32_t size) { return enqueue(d, h); }
uint32_t waveInReset(DEV *d) { return reset(d); }
uint32_t waveInClose(DEV *d) { return close_dev(d); }

uint32_t waveInStart(DEV *d)
{
    pthread_mutex_lock(&d->lock);
    d->started = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return 0;
}

uint32_t waveOutGetNumDevs(void) { return 1; }
uint32_t waveOutGetDevCapsW(uintptr_t id, WAVECAPS *c, uint32_t size) { return id ? MMSYSERR_BADDEVICEID : caps(c, size, "Stand-in line output"); }
uint32_t waveOutOpen(DEV **h, uint32_t id, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t inst, uint32_t flags) { return open_dev(h, id, f, 0); }
uint32_t waveOutPrepareHeader(DEV *d, WAVEHDR *h, uint32_t size) { return prepare(h); }
uint32_t waveOutUnprepareHeader(DEV *d, WAVEHDR *h, uint32_t size) { return unprepare(h); }
uint32_t waveOutWrite(DEV *d, WAVEHDR *h, uint32_t size) { return enqueue(d, h); }
uint32_t waveOutReset(DEV *d) { return reset(d); }
uint32_t waveOutClose(DEV *d) { return close_dev(d); }
