/* Vervanger van winmm.dll (alleen de waveIn-functies die Opname gebruikt) voor Mono
   buiten Windows. Eén microfoon, "Vervanger-microfoon", die in echte tijd de samples
   levert van het WAV-bestand in SNT_MICROFOON_WAV (16 kHz, mono, 16 bits), en stilte
   zonder dat bestand of als het op is. SNT_GEEN_MICROFOON=1: helemaal geen microfoon.
   Alleen CALLBACK_NULL: de buffers krijgen WHDR_DONE als ze vol zijn, in tempo.
   Een waveInStart na waveInReset loopt door waar het bestand was. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct wavehdr
{
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} __attribute__((packed)) WAVEFORMATEX;

typedef struct
{
    uint16_t wMid, wPid;
    uint32_t vDriverVersion;
    uint16_t szPname[32];
    uint32_t dwFormats;
    uint16_t wChannels, wReserved1;
} WAVEINCAPSW;

enum { MMSYSERR_ERROR = 1, MMSYSERR_BADDEVICEID = 2, MMSYSERR_NOTSUPPORTED = 8,
       WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 0x10 };
#define WAVE_MAPPER 0xFFFFFFFFu
#define DRVM_MAPPER_PREFERRED_GET 0x2015

typedef struct
{
    pthread_mutex_t slot;
    pthread_t draad;
    int loopt, stoppen;
    WAVEHDR *rij;            /* eerste buffer in de rij */
    char *pcm;               /* de samples van het bestand */
    size_t lengte, plek;
    double begin;            /* tijd van waveInStart */
    uint64_t geleverd;       /* bytes sinds waveInStart */
} Apparaat;

static int geen_microfoon(void)
{
    const char *g = getenv("SNT_GEEN_MICROFOON");
    return g && *g && strcmp(g, "0") != 0;
}

static int bestaat(uintptr_t id)
{
    return !geen_microfoon() && (id == 0 || (uint32_t)id == WAVE_MAPPER);
}

static double nu(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

unsigned waveInGetNumDevs(void)
{
    return geen_microfoon() ? 0 : 1;
}

unsigned waveInGetDevCapsW(uintptr_t id, WAVEINCAPSW *caps, unsigned grootte)
{
    const char *naam = "Vervanger-microfoon";
    if (!bestaat(id)) return MMSYSERR_BADDEVICEID;
    WAVEINCAPSW c;
    memset(&c, 0, sizeof c);
    for (int i = 0; naam[i]; i++) c.szPname[i] = (uint16_t)naam[i];
    c.wChannels = 1;
    memcpy(caps, &c, grootte < sizeof c ? grootte : sizeof c);
    return 0;
}

unsigned waveInMessage(uintptr_t h, unsigned bericht, uintptr_t p1, uintptr_t p2)
{
    if (bericht != DRVM_MAPPER_PREFERRED_GET || (uint32_t)h != WAVE_MAPPER) return MMSYSERR_NOTSUPPORTED;
    if (geen_microfoon()) return MMSYSERR_BADDEVICEID;
    *(uint32_t *)p1 = 0;
    *(uint32_t *)p2 = 0;
    return 0;
}

/* Leest de PCM-gegevens van een WAV-bestand van 16 kHz, mono, 16 bits. */
static int lees_wav(const char *pad, char **pcm, size_t *lengte)
{
    FILE *f = fopen(pad, "rb");
    if (!f) { fprintf(stderr, "winmm-vervanger: %s niet te lezen\n", pad); return 0; }
    char kop[12], stuk[8];
    int goed = 0;
    if (fread(kop, 1, 12, f) == 12 && !memcmp(kop, "RIFF", 4) && !memcmp(kop + 8, "WAVE", 4))
        while (fread(stuk, 1, 8, f) == 8)
        {
            uint32_t n;
            memcpy(&n, stuk + 4, 4);
            if (!memcmp(stuk, "fmt ", 4))
            {
                WAVEFORMATEX w;
                if (n < 16 || fread(&w, 1, 16, f) != 16) break;
                goed = w.wFormatTag == 1 && w.nChannels == 1 && w.nSamplesPerSec == 16000 && w.wBitsPerSample == 16;
                fseek(f, n - 16 + (n & 1), SEEK_CUR);
            }
            else if (!memcmp(stuk, "data", 4) && goed)
            {
                *pcm = malloc(n ? n : 1);
                *lengte = fread(*pcm, 1, n, f) & ~(size_t)1;
                fclose(f);
                return 1;
            }
            else
                fseek(f, n + (n & 1), SEEK_CUR);
        }
    fclose(f);
    fprintf(stderr, "winmm-vervanger: %s is geen WAV van 16 kHz, mono, 16 bits\n", pad);
    return 0;
}

/* Vult de buffers in de rij zo ver als de klok is gekomen. */
static void *leveren(void *arg)
{
    Apparaat *a = arg;
    for (;;)
    {
        pthread_mutex_lock(&a->slot);
        if (a->stoppen) { pthread_mutex_unlock(&a->slot); break; }
        uint64_t tot = (uint64_t)((nu() - a->begin) * 16000) * 2;
        while (a->loopt && a->geleverd < tot)
        {
            WAVEHDR *b = a->rij;
            size_t n = tot - a->geleverd;
            if (b && n > b->dwBufferLength - b->dwBytesRecorded) n = b->dwBufferLength - b->dwBytesRecorded;
            if (b)
            {
                char *doel = b->lpData + b->dwBytesRecorded;
                size_t uitBestand = a->plek < a->lengte ? a->lengte - a->plek : 0;
                if (uitBestand > n) uitBestand = n;
                memcpy(doel, a->pcm + a->plek, uitBestand);
                memset(doel + uitBestand, 0, n - uitBestand);
                b->dwBytesRecorded += n;
                if (b->dwBytesRecorded == b->dwBufferLength)
                {
                    a->rij = b->lpNext;
                    __atomic_store_n(&b->dwFlags, (b->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
                }
            }
            /* zonder buffer in de rij gaat het geluid verloren, zoals bij Windows */
            a->plek += n;
            a->geleverd += n;
        }
        pthread_mutex_unlock(&a->slot);
        usleep(5000);
    }
    return NULL;
}

unsigned waveInOpen(Apparaat **h, unsigned id, const WAVEFORMATEX *formaat, uintptr_t terugroep,
                    uintptr_t gebruiker, unsigned vlaggen)
{
    if (!bestaat(id)) return MMSYSERR_BADDEVICEID;
    if (vlaggen != 0) return MMSYSERR_NOTSUPPORTED;     /* alleen CALLBACK_NULL */
    if (formaat->wFormatTag != 1 || formaat->nChannels != 1 || formaat->nSamplesPerSec != 16000
        || formaat->wBitsPerSample != 16)
        return WAVERR_BADFORMAT;
    Apparaat *a = calloc(1, sizeof *a);
    const char *pad = getenv("SNT_MICROFOON_WAV");
    if (pad && *pad && !lees_wav(pad, &a->pcm, &a->lengte))
    {
        free(a);
        return MMSYSERR_ERROR;
    }
    pthread_mutex_init(&a->slot, NULL);
    pthread_create(&a->draad, NULL, leveren, a);
    *h = a;
    return 0;
}

unsigned waveInPrepareHeader(Apparaat *a, WAVEHDR *b, unsigned grootte)
{
    b->dwFlags |= WHDR_PREPARED;
    return 0;
}

unsigned waveInUnprepareHeader(Apparaat *a, WAVEHDR *b, unsigned grootte)
{
    if (b->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    b->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

unsigned waveInAddBuffer(Apparaat *a, WAVEHDR *b, unsigned grootte)
{
    if (!(b->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&a->slot);
    b->dwFlags = (b->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    b->dwBytesRecorded = 0;
    b->lpNext = NULL;
    WAVEHDR **staart = &a->rij;
    while (*staart) staart = &(*staart)->lpNext;
    *staart = b;
    pthread_mutex_unlock(&a->slot);
    return 0;
}

unsigned waveInStart(Apparaat *a)
{
    pthread_mutex_lock(&a->slot);
    if (!a->loopt)
    {
        a->loopt = 1;
        a->begin = nu() - a->geleverd / 32000.0;
    }
    pthread_mutex_unlock(&a->slot);
    return 0;
}

/* Stopt en geeft alle buffers terug, de lopende half gevuld. */
unsigned waveInReset(Apparaat *a)
{
    pthread_mutex_lock(&a->slot);
    a->loopt = 0;
    while (a->rij)
    {
        WAVEHDR *b = a->rij;
        a->rij = b->lpNext;
        __atomic_store_n(&b->dwFlags, (b->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
    }
    pthread_mutex_unlock(&a->slot);
    return 0;
}

unsigned waveInClose(Apparaat *a)
{
    if (a->rij) return WAVERR_STILLPLAYING;
    pthread_mutex_lock(&a->slot);
    a->stoppen = 1;
    pthread_mutex_unlock(&a->slot);
    pthread_join(a->draad, NULL);
    pthread_mutex_destroy(&a->slot);
    free(a->pcm);
    free(a);
    return 0;
}
