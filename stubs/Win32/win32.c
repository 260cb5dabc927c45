/*
 * Stands in for the Windows DLL calls that the project and NAudio make (user32.dll,
 * kernel32.dll, urlmon.dll, Msacm32.dll), which Mono has not: built by Win32.targets into
 * libuser32.so, libkernel32.so, liburlmon.so and libMsacm32.so beside the assemblies,
 * where Mono's DllImport finds them.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* user32: there is no foreground window to name here. */
void *GetForegroundWindow(void)
{
    return NULL;
}

/* kernel32: a module handle for shell32.dll (whose animations SetAnimation names), else NULL.
   Mono passes the LPTStr name as UTF-8. */
static char shell32;

void *LoadLibraryEx(const char *name, void *file, uint32_t flags)
{
    return name != NULL && strcasecmp(name, "shell32.dll") == 0 ? &shell32 : NULL;
}

/* kernel32: releases a handle of LoadLibraryEx; nonzero for the one it gives. */
int FreeLibrary(void *module)
{
    return module == &shell32;
}

/* urlmon: the MIME type the first bytes show, as a malloc'd UTF-16 string. */
static const char *sniff(const unsigned char *b, uint32_t n)
{
    uint32_t i = 0;
    if (n >= 4 && memcmp(b, "%PDF", 4) == 0) return "application/pdf";
    if (n >= 4 && memcmp(b, "\x89PNG", 4) == 0) return "image/png";
    if (n >= 4 && memcmp(b, "GIF8", 4) == 0) return "image/gif";
    if (n >= 3 && memcmp(b, "\xff\xd8\xff", 3) == 0) return "image/jpeg";
    if (n >= 4 && memcmp(b, "PK\x03\x04", 4) == 0) return "application/x-zip-compressed";
    /* printable text, then only the zeros that pad a short file */
    while (i < n && (b[i] >= 0x20 || b[i] == '\t' || b[i] == '\n' || b[i] == '\r'))
        i++;
    if (i == 0) return "application/octet-stream";
    while (i < n && b[i] == 0)
        i++;
    return i == n ? "text/plain" : "application/octet-stream";
}

uint32_t FindMimeFromData(uint32_t bc, const char *url, const unsigned char *buffer, uint32_t size,
                          const char *proposed, uint32_t flags, uint16_t **mimeOut, uint32_t reserved)
{
    const char *mime = buffer != NULL ? sniff(buffer, size) : "application/octet-stream";
    size_t i, len = strlen(mime);
    uint16_t *out = malloc((len + 1) * sizeof(uint16_t));
    for (i = 0; i <= len; i++)
        out[i] = (uint16_t)mime[i];
    *mimeOut = out;
    return 0;
}

/* Msacm32: a PCM format and a stream that only sizes buffers; nothing is decoded. */
#pragma pack(push, 2)
typedef struct
{
    uint16_t formatTag, channels;
    uint32_t samplesPerSec, avgBytesPerSec;
    uint16_t blockAlign, bitsPerSample, size;
} WaveFormat;
#pragma pack(pop)

typedef struct
{
    uint32_t sourceBytesPerSec, destBytesPerSec;
} AcmStream;

uint32_t acmFormatSuggest(void *driver, const WaveFormat *source, WaveFormat *dest, int32_t destSize, uint32_t flags)
{
    dest->formatTag = 1;
    dest->channels = source->channels;
    dest->samplesPerSec = source->samplesPerSec;
    dest->bitsPerSample = 16;
    dest->blockAlign = source->channels * 2;
    dest->avgBytesPerSec = source->samplesPerSec * dest->blockAlign;
    dest->size = 0;
    return 0;
}

uint32_t acmStreamOpen(void **stream, void *driver, const WaveFormat *source, const WaveFormat *dest,
                       void *filter, void *callback, void *instance, uint32_t flags)
{
    AcmStream *s = malloc(sizeof(AcmStream));
    s->sourceBytesPerSec = source->avgBytesPerSec;
    s->destBytesPerSec = dest->avgBytesPerSec;
    *stream = s;
    return 0;
}

/* flags 0: input is a source size, 1: input is a destination size */
uint32_t acmStreamSize(AcmStream *s, int32_t input, int32_t *output, uint32_t flags)
{
    if (flags == 0)
        *output = (int32_t)((int64_t)input * s->destBytesPerSec / s->sourceBytesPerSec);
    else
        *output = (int32_t)((int64_t)input * s->sourceBytesPerSec / s->destBytesPerSec);
    return 0;
}

uint32_t acmStreamPrepareHeader(AcmStream *s, void *header, uint32_t flags)
{
    return 0;
}

uint32_t acmStreamUnprepareHeader(AcmStream *s, void *header, uint32_t flags)
{
    return 0;
}

uint32_t acmStreamClose(AcmStream *s, uint32_t flags)
{
    free(s);
    return 0;
}
