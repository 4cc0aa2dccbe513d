/* Stand-in for the Windows audio device API (winmm's waveOut* calls): a sound card that plays
 * nothing. It takes the PCM format, accepts each buffer, appends its samples to the WAV file named
 * by the environment variable WAVEOUT_CAPTURE (nothing is written when it is unset) and gives the
 * buffer back (WHDR_DONE) once its play time has passed, at the real-time pace of the format.
 * The completion event of CALLBACK_EVENT is not rung: callers that poll WHDR_DONE still work. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALFLAG 10
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10
#define WAVE_FORMAT_QUERY 0x1
#define CALLBACK_TYPEMASK 0x70000
#define CALLBACK_NULL 0x0
#define CALLBACK_EVENT 0x50000

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    WAVEFORMATEX fmt;
    FILE *capture;           /* NULL when not capturing */
    uint32_t dataBytes;      /* PCM bytes written to the capture so far */
    WAVEHDR *head, *tail;    /* queued buffers, oldest first (linked by lpNext) */
    double headDue;          /* when the head buffer has finished playing (monotonic seconds) */
    int closing;
    pthread_t player;
    pthread_mutex_t lock;
    pthread_cond_t wake;
} Device;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static double duration(Device *d, WAVEHDR *h)
{
    return (double)h->dwBufferLength / d->fmt.nAvgBytesPerSec;
}

static void put32(FILE *f, long at, uint32_t v)
{
    unsigned char b[4] = { v, v >> 8, v >> 16, v >> 24 };
    fseek(f, at, SEEK_SET);
    fwrite(b, 1, 4, f);
}

/* A 44-byte canonical header: RIFF, "fmt " (PCM, the device's format), "data". */
static void write_header(Device *d)
{
    WAVEFORMATEX *w = &d->fmt;
    unsigned char h[44] = { 'R','I','F','F', 0,0,0,0, 'W','A','V','E', 'f','m','t',' ', 16,0,0,0,
        1, 0, w->nChannels, w->nChannels >> 8,
        w->nSamplesPerSec, w->nSamplesPerSec >> 8, w->nSamplesPerSec >> 16, w->nSamplesPerSec >> 24,
        w->nAvgBytesPerSec, w->nAvgBytesPerSec >> 8, w->nAvgBytesPerSec >> 16, w->nAvgBytesPerSec >> 24,
        w->nBlockAlign, w->nBlockAlign >> 8, w->wBitsPerSample, w->wBitsPerSample >> 8,
        'd','a','t','a', 0,0,0,0 };
    fwrite(h, 1, sizeof h, d->capture);
    put32(d->capture, 4, 36);
}

/* Appends PCM and keeps both RIFF sizes right after every write, so the file is whole even if
 * the process ends without waveOutClose. */
static void capture(Device *d, const char *pcm, uint32_t n)
{
    if (!d->capture || n == 0) return;
    fseek(d->capture, 0, SEEK_END);
    fwrite(pcm, 1, n, d->capture);
    d->dataBytes += n;
    put32(d->capture, 4, 36 + d->dataBytes);
    put32(d->capture, 40, d->dataBytes);
    fflush(d->capture);
}

/* Gives the head buffer back to the caller. Called with the lock held. */
static void finish_head(Device *d)
{
    WAVEHDR *h = d->head;
    d->head = h->lpNext;
    if (!d->head) d->tail = NULL;
    h->lpNext = NULL;
    h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
}

/* The play head: returns each queued buffer when its play time has passed. */
static void *play(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (!d->head) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        double wait = d->headDue - now();
        if (wait > 0) {
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            double t = until.tv_sec + until.tv_nsec / 1e9 + wait;
            until.tv_sec = (time_t)t;
            until.tv_nsec = (long)((t - until.tv_sec) * 1e9);
            pthread_cond_timedwait(&d->wake, &d->lock, &until);
            continue;
        }
        finish_head(d);
        if (d->head) d->headDue += duration(d, d->head);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

int waveOutOpen(Device **phwo, uint32_t deviceId, const WAVEFORMATEX *fmt, uintptr_t callback,
                uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance;
    if (deviceId != 0 && deviceId != 0xFFFFFFFFu) return MMSYSERR_BADDEVICEID; /* 0 or WAVE_MAPPER */
    if (!fmt) return MMSYSERR_INVALPARAM;
    uint32_t kind = flags & CALLBACK_TYPEMASK;
    if (kind != CALLBACK_NULL && kind != CALLBACK_EVENT) return MMSYSERR_INVALFLAG;
    /* One device format: PCM, 8 or 16 bits, 1 or 2 channels, consistent block size and rate. */
    if (fmt->wFormatTag != 1 || (fmt->wBitsPerSample != 8 && fmt->wBitsPerSample != 16)
        || fmt->nChannels < 1 || fmt->nChannels > 2 || fmt->nSamplesPerSec == 0
        || fmt->nBlockAlign != fmt->nChannels * fmt->wBitsPerSample / 8
        || fmt->nAvgBytesPerSec != fmt->nSamplesPerSec * fmt->nBlockAlign)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    if (!phwo) return MMSYSERR_INVALPARAM;

    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->fmt = *fmt;
    d->fmt.cbSize = 0;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    if (pthread_create(&d->player, NULL, play, d) != 0) { free(d); return MMSYSERR_NOMEM; }
    const char *path = getenv("WAVEOUT_CAPTURE");
    if (path && *path) {
        d->capture = fopen(path, "w+b");
        if (d->capture) write_header(d);
        else fprintf(stderr, "winmm stand-in: cannot write %s - not capturing\n", path);
    }
    *phwo = d;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof(WAVEHDR) || !h->lpData) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    h->dwFlags |= WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(Device *d, WAVEHDR *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    int r = (h->dwFlags & WHDR_INQUEUE) ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
    if (r == MMSYSERR_NOERROR) h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return r;
}

int waveOutWrite(Device *d, WAVEHDR *h, int size)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < (int)sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    int r = !(h->dwFlags & WHDR_PREPARED) ? WAVERR_UNPREPARED
          : (h->dwFlags & WHDR_INQUEUE) ? WAVERR_STILLPLAYING : MMSYSERR_NOERROR;
    if (r == MMSYSERR_NOERROR) {
        /* Whole blocks only are played, as a device does. */
        capture(d, h->lpData, h->dwBufferLength - h->dwBufferLength % d->fmt.nBlockAlign);
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        h->lpNext = NULL;
        if (d->tail) d->tail->lpNext = h;
        else { d->head = h; d->headDue = now() + duration(d, h); }
        d->tail = h;
        pthread_cond_signal(&d->wake);
    }
    pthread_mutex_unlock(&d->lock);
    return r;
}

int waveOutReset(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    while (d->head) finish_head(d);
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

int waveOutClose(Device *d)
{
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; }
    d->closing = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->player, NULL);
    if (d->capture) {
        /* RIFF chunks are word aligned: an odd data size gets one pad byte at the end. */
        if (d->dataBytes & 1) {
            fseek(d->capture, 0, SEEK_END);
            fputc(0, d->capture);
            put32(d->capture, 4, 36 + d->dataBytes + 1);
        }
        fclose(d->capture);
    }
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return MMSYSERR_NOERROR;
}
