/*
 * Stand-in for the parts of Windows' user32 and winmm that Lansarel calls, so that the tray
 * program runs under Mono on Linux. stubs/env.sh builds it into libuser32.so and libwinmm.so.
 *
 * Keyboard: SetWindowsHookEx keeps the low-level keyboard hook procedure and calls it, as Windows
 * does for a real key, for each line "down VK" or "up VK" (decimal virtual-key codes) written to
 * the FIFO named by LANSAREL_STUB_KEYS.
 *
 * Microphone: waveIn* with a function callback. From each waveInStart, the queued buffers are
 * filled at real-time pace with the 16 kHz mono 16-bit WAV named by LANSAREL_STUB_MIC, then
 * with silence, and handed back with WIM_DATA.
 */
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

/* ---- user32: the low-level keyboard hook ---- */

enum { WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, LLKHF_UP = 0x80 };

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KbdLLHookStruct;
typedef intptr_t (*HookProc)(int code, uintptr_t wParam, KbdLLHookStruct *lParam);

static HookProc volatile hook;
static int keys = -1;
static pthread_t keys_reader;

static void *read_keys(void *unused)
{
    FILE *in = fdopen(keys, "r");
    char line[64];
    int vk;
    while (fgets(line, sizeof line, in) && hook) {
        KbdLLHookStruct k = { 0 };
        k.time = (uint32_t)clock();
        if (sscanf(line, "down %d", &vk) == 1) {
            k.vkCode = vk;
            hook(0, WM_KEYDOWN, &k);
        } else if (sscanf(line, "up %d", &vk) == 1) {
            k.vkCode = vk;
            k.flags = LLKHF_UP;
            hook(0, WM_KEYUP, &k);
        }
    }
    fclose(in);
    return unused;
}

void *SetWindowsHookEx(int id, HookProc proc, void *module, uint32_t thread)
{
    const char *fifo = getenv("LANSAREL_STUB_KEYS");
    /* Read and write, so that the reader never sees an end when a writer closes. */
    if (hook || !fifo || (keys = open(fifo, O_RDWR)) < 0) return NULL;
    hook = proc;
    pthread_create(&keys_reader, NULL, read_keys, NULL);
    return (void *)&hook;
}

int UnhookWindowsHookEx(void *handle)
{
    if (!hook) return 0;
    hook = NULL;
    /* Wakes the reader, which then stops. */
    if (write(keys, "\n", 1) != 1) return 0;
    pthread_join(keys_reader, NULL);
    return 1;
}

intptr_t CallNextHookEx(void *handle, int code, uintptr_t wParam, void *lParam) { return 0; }

/* ---- winmm: waveIn with a function callback ---- */

enum { WIM_DATA = 0x3C0, WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10, SAMPLE_RATE = 16000, QUEUE = 64 };

typedef struct WaveHdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct WaveHdr *lpNext;
    uintptr_t reserved;
} WaveHdr;

typedef void (*WaveProc)(void *hwi, uint32_t msg, uintptr_t instance, WaveHdr *hdr, uintptr_t reserved);

typedef struct {
    WaveProc proc;
    uintptr_t instance;
    WaveHdr *queue[QUEUE];
    int head, count, running;
    FILE *wav;
    uint32_t left;
    pthread_mutex_t lock;
    pthread_t feeder;
} WaveIn;

/* The WAV's samples, positioned at the start of its data chunk. */
static FILE *open_wav(const char *path, uint32_t *size)
{
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    char id[4];
    if (!f) return NULL;
    fseek(f, 12, SEEK_SET);
    while (fread(id, 1, 4, f) == 4 && fread(size, 4, 1, f) == 1) {
        if (!memcmp(id, "data", 4)) return f;
        fseek(f, *size + (*size & 1), SEEK_CUR);
    }
    fclose(f);
    return NULL;
}

static void *feed(void *arg)
{
    WaveIn *w = arg;
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    for (;;) {
        pthread_mutex_lock(&w->lock);
        int running = w->running;
        WaveHdr *h = running && w->count ? w->queue[w->head] : NULL;
        if (h) { w->head = (w->head + 1) % QUEUE; w->count--; }
        pthread_mutex_unlock(&w->lock);
        if (!running) return NULL;
        if (!h) { usleep(2000); continue; }

        uint32_t n = h->dwBufferLength < w->left ? h->dwBufferLength : w->left;
        n = w->wav ? (uint32_t)fread(h->lpData, 1, n, w->wav) : 0;
        w->left -= n;
        memset(h->lpData + n, 0, h->dwBufferLength - n);
        /* A buffer comes back once the time it holds has passed. */
        due.tv_nsec += (long)(h->dwBufferLength / 2) * (1000000000L / SAMPLE_RATE);
        due.tv_sec += due.tv_nsec / 1000000000L;
        due.tv_nsec %= 1000000000L;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
        h->dwBytesRecorded = h->dwBufferLength;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        /* Stopped meanwhile: the buffer is done, and waveInStop's caller collects it. */
        if (w->running) w->proc(w, WIM_DATA, w->instance, h, 0);
    }
}

int waveInOpen(WaveIn **hwi, uintptr_t device, void *format, WaveProc proc, uintptr_t instance, uint32_t flags)
{
    WaveIn *w = calloc(1, sizeof *w);
    w->proc = proc;
    w->instance = instance;
    pthread_mutex_init(&w->lock, NULL);
    *hwi = w;
    return 0;
}

int waveInPrepareHeader(WaveIn *w, WaveHdr *h, uint32_t size) { h->dwFlags |= WHDR_PREPARED; return 0; }

int waveInUnprepareHeader(WaveIn *w, WaveHdr *h, uint32_t size) { h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveInAddBuffer(WaveIn *w, WaveHdr *h, uint32_t size)
{
    pthread_mutex_lock(&w->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    w->queue[(w->head + w->count++) % QUEUE] = h;
    pthread_mutex_unlock(&w->lock);
    return 0;
}

int waveInStart(WaveIn *w)
{
    if (w->running) return 0;
    w->wav = open_wav(getenv("LANSAREL_STUB_MIC"), &w->left);
    w->running = 1;
    pthread_create(&w->feeder, NULL, feed, w);
    return 0;
}

int waveInStop(WaveIn *w)
{
    pthread_mutex_lock(&w->lock);
    int running = w->running;
    w->running = 0;
    pthread_mutex_unlock(&w->lock);
    if (!running) return 0;
    pthread_join(w->feeder, NULL);
    if (w->wav) fclose(w->wav);
    w->wav = NULL;
    return 0;
}

/* Stops, and hands back every queued buffer as done. */
int waveInReset(WaveIn *w)
{
    waveInStop(w);
    for (; w->count; w->count--, w->head = (w->head + 1) % QUEUE) {
        WaveHdr *h = w->queue[w->head];
        h->dwBytesRecorded = 0;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        w->proc(w, WIM_DATA, w->instance, h, 0);
    }
    return 0;
}

int waveInClose(WaveIn *w)
{
    waveInReset(w);
    pthread_mutex_destroy(&w->lock);
    free(w);
    return 0;
}
