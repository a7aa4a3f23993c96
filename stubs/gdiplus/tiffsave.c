/* Stand-in for the page-by-page TIFF saving of GDI+, which libgdiplus lacks: there GdipSaveAdd and
 * GdipSaveAddImage return NotImplemented, and its TIFF encoder saves every frame of an image.
 * Here a TIFF save writes only the image's active frame, as the first page of a new file that
 * stays open as the image's document; GdipSaveAddImage appends a page and GdipSaveAdd ends it.
 * Pages are written with libtiff. Every other export, and saving to every other encoder, is
 * libgdiplus's own. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <tiffio.h>

typedef int GpStatus;
typedef void GpImage;
typedef struct { int X, Y, Width, Height; } GpRect;
/* GDI+'s BitmapData, with room for the fields that libgdiplus keeps after it. */
typedef struct { unsigned int Width, Height; int Stride, PixelFormat; unsigned char *Scan0; uintptr_t Reserved; char more[64]; } BitmapData;

enum { Ok = 0, InvalidParameter = 2, OutOfMemory = 3, Win32Error = 7, WrongState = 8 };
enum { ImageLockModeRead = 1, PixelFormat32bppARGB = 0x26200A };

GpStatus GdipGetImageWidth(GpImage *image, unsigned int *width);
GpStatus GdipGetImageHeight(GpImage *image, unsigned int *height);
GpStatus GdipBitmapLockBits(GpImage *bitmap, const GpRect *rect, unsigned int flags, int format, BitmapData *data);
GpStatus GdipBitmapUnlockBits(GpImage *bitmap, BitmapData *data);

/* 557cf405-1a04-11d3-9a73-0000f81ef32e, as laid out in memory */
static const unsigned char tiff_encoder[16] = {0x05, 0xf4, 0x7c, 0x55, 0x04, 0x1a, 0xd3, 0x11,
                                               0x9a, 0x73, 0x00, 0x00, 0xf8, 0x1e, 0xf3, 0x2e};

struct document { GpImage *image; TIFF *tiff; struct document *next; };
static struct document *documents;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static struct document **find(GpImage *image)
{
    struct document **document = &documents;
    while (*document && (*document)->image != image)
        document = &(*document)->next;
    return document;
}

/* Closes the image's document, if it has one; the caller holds the lock. */
static int end_document(GpImage *image)
{
    struct document **link = find(image), *document = *link;
    if (!document)
        return 0;
    TIFFClose(document->tiff);
    *link = document->next;
    free(document);
    return 1;
}

/* Writes the active frame of image as the next page of tiff, RGBA with unassociated alpha. */
static GpStatus write_page(TIFF *tiff, GpImage *image)
{
    unsigned int width, height, x, y;
    uint16_t extra = EXTRASAMPLE_UNASSALPHA;
    BitmapData data = {0};
    GpStatus status;
    unsigned char *row;

    if ((status = GdipGetImageWidth(image, &width)) != Ok || (status = GdipGetImageHeight(image, &height)) != Ok)
        return status;
    GpRect rect = {0, 0, (int)width, (int)height};
    if ((status = GdipBitmapLockBits(image, &rect, ImageLockModeRead, PixelFormat32bppARGB, &data)) != Ok)
        return status;
    if (!(row = malloc(width * 4))) {
        GdipBitmapUnlockBits(image, &data);
        return OutOfMemory;
    }

    TIFFSetField(tiff, TIFFTAG_IMAGEWIDTH, width);
    TIFFSetField(tiff, TIFFTAG_IMAGELENGTH, height);
    TIFFSetField(tiff, TIFFTAG_BITSPERSAMPLE, 8);
    TIFFSetField(tiff, TIFFTAG_SAMPLESPERPIXEL, 4);
    TIFFSetField(tiff, TIFFTAG_EXTRASAMPLES, 1, &extra);
    TIFFSetField(tiff, TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_RGB);
    TIFFSetField(tiff, TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
    TIFFSetField(tiff, TIFFTAG_COMPRESSION, COMPRESSION_LZW);
    TIFFSetField(tiff, TIFFTAG_ROWSPERSTRIP, TIFFDefaultStripSize(tiff, 0));
    for (y = 0; y < height && status == Ok; y++) {
        const unsigned char *bgra = data.Scan0 + (long)y * data.Stride;
        for (x = 0; x < width; x++) {
            row[4 * x] = bgra[4 * x + 2];
            row[4 * x + 1] = bgra[4 * x + 1];
            row[4 * x + 2] = bgra[4 * x];
            row[4 * x + 3] = bgra[4 * x + 3];
        }
        if (TIFFWriteScanline(tiff, row, y, 0) < 0)
            status = Win32Error;
    }
    free(row);
    GdipBitmapUnlockBits(image, &data);
    if (status == Ok && !TIFFWriteDirectory(tiff))
        status = Win32Error;
    return status;
}

/* GDI+ file names are UTF-16; libtiff takes UTF-8. */
static char *utf8(const uint16_t *name)
{
    size_t length = 0, i = 0;
    while (name[length])
        length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out)
        return NULL;
    for (; i < length; i++) {
        uint32_t c = name[i];
        if (c >= 0xd800 && c < 0xdc00 && name[i + 1] >= 0xdc00 && name[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (name[++i] - 0xdc00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xc0 | c >> 6;
            *p++ = 0x80 | (c & 0x3f);
        } else if (c < 0x10000) {
            *p++ = 0xe0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3f);
            *p++ = 0x80 | (c & 0x3f);
        } else {
            *p++ = 0xf0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3f);
            *p++ = 0x80 | (c >> 6 & 0x3f);
            *p++ = 0x80 | (c & 0x3f);
        }
    }
    *p = 0;
    return out;
}

GpStatus GdipSaveImageToFile(GpImage *image, const uint16_t *filename, const unsigned char *encoder, const void *params)
{
    if (!image || !filename || !encoder)
        return InvalidParameter;
    if (memcmp(encoder, tiff_encoder, sizeof tiff_encoder) != 0) {
        GpStatus (*save)(GpImage *, const uint16_t *, const unsigned char *, const void *) =
            (GpStatus (*)(GpImage *, const uint16_t *, const unsigned char *, const void *))dlsym(RTLD_NEXT, "GdipSaveImageToFile");
        return save(image, filename, encoder, params);
    }

    char *path = utf8(filename);
    struct document *document = malloc(sizeof *document);
    TIFF *tiff = path && document ? TIFFOpen(path, "w") : NULL;
    free(path);
    GpStatus status = tiff ? write_page(tiff, image) : Win32Error;
    if (status != Ok) {
        if (tiff)
            TIFFClose(tiff);
        free(document);
        return status;
    }

    pthread_mutex_lock(&lock);
    end_document(image);
    document->image = image;
    document->tiff = tiff;
    document->next = documents;
    documents = document;
    pthread_mutex_unlock(&lock);
    return Ok;
}

GpStatus GdipSaveAddImage(GpImage *image, GpImage *newImage, const void *params)
{
    (void)params;
    if (!image || !newImage)
        return InvalidParameter;
    pthread_mutex_lock(&lock);
    struct document *document = *find(image);
    GpStatus status = document ? write_page(document->tiff, newImage) : WrongState;
    pthread_mutex_unlock(&lock);
    return status;
}

GpStatus GdipSaveAdd(GpImage *image, const void *params)
{
    (void)params;
    if (!image)
        return InvalidParameter;
    pthread_mutex_lock(&lock);
    int ended = end_document(image);
    pthread_mutex_unlock(&lock);
    return ended ? Ok : WrongState;
}
