/* Stand-in for the sound card behind winmm.dll (Mono loads it as libwinmm.so).
 * One input and one output device; -1 (WAVE_MAPPER) is the default one.
 * Input: raw 16-bit mono PCM from the file named by WINMM_IN, looped; silence when unset.
 * Output: each written buffer's samples are appended to the file named by WINMM_OUT.
 * Buffers finish at the pace of the opened rate. The callback event is not signalled:
 * the caller's loops poll the headers every 100 ms. */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_BADDEVICEID 2
#define WHDR_DONE 1
#define MAXQ 64

typedef struct {
    int16_t wFormatTag, nChannels;
    int32_t nSamplesPerSec, nAvgBytesPerSec;
    int16_t nBlockAlign, wBitsPerSample, cbSize;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct {
    char *lpData;
    int32_t dwBufferLength, dwBytesRecorded;
    intptr_t dwUser;
    int32_t dwFlags, dwLoops;
    void *lpNext;
    intptr_t reserved;
} WAVEHDR;

typedef struct {
    int16_t wMid, wPid;
    int32_t vDriverVersion;
    char szPname[32];
    int32_t dwFormats;
    int16_t wChannels, wReserved1;
    int32_t dwSupport; /* output caps only */
} WAVECAPS;

typedef struct {
    int input, rate, started, quit;
    FILE *file;
    WAVEHDR *queue[MAXQ];
    int count;
    pthread_mutex_t lock;
    pthread_t thread;
} Device;

static void *run(void *p)
{
    Device *d = p;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    for (;;) {
        pthread_mutex_lock(&d->lock);
        if (d->quit) { pthread_mutex_unlock(&d->lock); return NULL; }
        WAVEHDR *h = d->count > 0 && d->started ? d->queue[0] : NULL;
        pthread_mutex_unlock(&d->lock);
        if (!h) {
            struct timespec nap = { 0, 5000000 };
            nanosleep(&nap, NULL);
            clock_gettime(CLOCK_MONOTONIC, &next);
            continue;
        }
        /* Wait as long as the buffer takes to play or record at the opened rate. */
        long long ns = (long long)h->dwBufferLength / 2 * 1000000000LL / d->rate;
        next.tv_sec += (next.tv_nsec + ns) / 1000000000LL;
        next.tv_nsec = (next.tv_nsec + ns) % 1000000000LL;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        pthread_mutex_lock(&d->lock);
        if (d->count > 0 && d->queue[0] == h && d->started) {
            if (d->input) {
                int got = 0;
                while (d->file && got < h->dwBufferLength) {
                    size_t n = fread(h->lpData + got, 1, h->dwBufferLength - got, d->file);
                    if (n == 0) {
                        if (ftell(d->file) == 0) break;
                        rewind(d->file);
                    }
                    got += (int)n;
                }
                memset(h->lpData + got, 0, h->dwBufferLength - got);
                h->dwBytesRecorded = h->dwBufferLength;
            } else if (d->file) {
                fwrite(h->lpData, 1, h->dwBufferLength, d->file);
                fflush(d->file);
            }
            __sync_synchronize();
            h->dwFlags |= WHDR_DONE;
            memmove(d->queue, d->queue + 1, --d->count * sizeof(WAVEHDR *));
        }
        pthread_mutex_unlock(&d->lock);
    }
}

static int open_dev(Device **out, int input, int dev, const WAVEFORMATEX *fmt)
{
    if (dev != 0 && dev != -1) return MMSYSERR_BADDEVICEID;
    Device *d = calloc(1, sizeof *d);
    d->input = input;
    d->rate = fmt->nSamplesPerSec;
    d->started = !input; /* output plays as soon as a buffer is written */
    const char *path = getenv(input ? "WINMM_IN" : "WINMM_OUT");
    if (path && *path) d->file = fopen(path, input ? "rb" : "ab");
    pthread_mutex_init(&d->lock, NULL);
    pthread_create(&d->thread, NULL, run, d);
    *out = d;
    return 0;
}

static int add(Device *d, WAVEHDR *h)
{
    pthread_mutex_lock(&d->lock);
    h->dwFlags &= ~WHDR_DONE;
    if (d->count < MAXQ) d->queue[d->count++] = h;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static int reset(Device *d)
{
    pthread_mutex_lock(&d->lock);
    for (int i = 0; i < d->count; i++) d->queue[i]->dwFlags |= WHDR_DONE;
    d->count = 0;
    if (d->input) d->started = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

static int close_dev(Device *d)
{
    pthread_mutex_lock(&d->lock);
    d->quit = 1;
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    if (d->file) fclose(d->file);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}

static int caps(intptr_t id, WAVECAPS *c, int size, const char *name)
{
    if (id != 0 && id != -1) return MMSYSERR_BADDEVICEID;
    WAVECAPS all = { 0 };
    snprintf(all.szPname, sizeof all.szPname, "%s", name);
    all.wChannels = 1;
    memcpy(c, &all, (size_t)size < sizeof all ? (size_t)size : sizeof all);
    return 0;
}

int waveInGetNumDevs(void) { return 1; }
int waveInGetDevCaps(intptr_t id, WAVECAPS *c, int size) { return caps(id, c, size, "Stub Line In (WINMM_IN)"); }
int waveInOpen(Device **h, int dev, WAVEFORMATEX *fmt, void *cb, void *inst, int flags) { return open_dev(h, 1, dev, fmt); }
int waveInPrepareHeader(Device *d, WAVEHDR *h, int size) { return 0; }
int waveInUnprepareHeader(Device *d, WAVEHDR *h, int size) { return 0; }
int waveInAddBuffer(Device *d, WAVEHDR *h, int size) { return add(d, h); }
int waveInStart(Device *d) { pthread_mutex_lock(&d->lock); d->started = 1; pthread_mutex_unlock(&d->lock); return 0; }
int waveInReset(Device *d) { return reset(d); }
int waveInClose(Device *d) { return close_dev(d); }

int waveOutGetNumDevs(void) { return 1; }
int waveOutGetDevCaps(intptr_t id, WAVECAPS *c, int size) { return caps(id, c, size, "Stub Speakers (WINMM_OUT)"); }
int waveOutOpen(Device **h, int dev, WAVEFORMATEX *fmt, void *cb, void *inst, int flags) { return open_dev(h, 0, dev, fmt); }
int waveOutPrepareHeader(Device *d, WAVEHDR *h, int size) { return 0; }
int waveOutUnprepareHeader(Device *d, WAVEHDR *h, int size) { return 0; }
int waveOutWrite(Device *d, WAVEHDR *h, int size) { return add(d, h); }
int waveOutReset(Device *d) { return reset(d); }
int waveOutClose(Device *d) { return close_dev(d); }
