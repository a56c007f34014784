/* STAND-IN: gdi32.dll and user32.dll for Mono on Linux, for the tests and the example only (on
 * Windows the real DLLs are used). Only the calls the library makes: the bitmap copy of
 * SmartComm/EasyPrinterComm CopyToBpp over libgdiplus (a bitmap handle is a libgdiplus GpBitmap,
 * as Mono's Bitmap.GetHbitmap/Image.FromHbitmap use them) and the printer DC of WindriverInterface
 * (CreateDC/ExtEscape/DeleteDC, printers named in VELSATO_PRINTERS, see gdi32.h).
 * Build: gcc -shared -fPIC -o libgdi32.so gdi32.c -lgdiplus */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "gdi32.h"

/* the few libgdiplus calls used (it ships no headers) */
typedef struct { int X, Y, Width, Height; } GpRect;
/* libgdiplus keeps more fields behind the GDI+ ones of BitmapData: room for them */
typedef struct { unsigned Width, Height; int Stride, PixelFormat; uint8_t *Scan0; uintptr_t Reserved; uint8_t libgdiplus[128]; } BitmapData;
typedef struct { unsigned Flags, Count; uint32_t Entries[256]; } ColorPalette;
int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, uint8_t *scan0, void **bitmap);
int GdipSetImagePalette(void *image, const ColorPalette *palette);
int GdipGetImagePalette(void *image, ColorPalette *palette, int size);
int GdipGetImagePaletteSize(void *image, int *size);
int GdipGetImageWidth(void *image, unsigned *w);
int GdipGetImageHeight(void *image, unsigned *h);
int GdipGetImagePixelFormat(void *image, int *format);
int GdipBitmapLockBits(void *bitmap, const GpRect *rect, unsigned flags, int format, BitmapData *data);
int GdipBitmapUnlockBits(void *bitmap, BitmapData *data);
int GdipDisposeImage(void *image);

#define PF_1BPP 0x00030101
#define PF_8BPP 0x00030803
#define PF_ARGB 0x0026200A
#define SRCCOPY 0x00CC0020
#define QUERYESCSUPPORT 8
#define ESC_IS_API_CAPABLE 9001

/* BITMAPINFO as the callers pass it: the 40-byte header, then the RGBQUADs (blue in the low byte,
 * then green and red: the layout of a GDI+ ARGB without alpha) */
typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight; int16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant, cols[256];
} BITMAPINFO;

/* user32: the screen DC is a DC without a bitmap */
void *GetDC(void *hwnd) { return calloc(1, sizeof(GdiDC)); }
int ReleaseDC(void *hwnd, void *hdc) { free(hdc); return hdc != NULL; }

void *CreateCompatibleDC(void *hdc) { return calloc(1, sizeof(GdiDC)); }
int DeleteDC(void *hdc) { free(hdc); return hdc != NULL; }
int DeleteObject(void *obj) { return obj != NULL && GdipDisposeImage(obj) == 0; }

/* Returns the bitmap selected before (NULL for a new DC). */
void *SelectObject(void *hdc, void *obj)
{
    GdiDC *dc = hdc;
    void *old;
    if (dc == NULL || obj == NULL)
        return NULL;
    old = dc->bitmap;
    dc->bitmap = obj;
    return old;
}

/* A 1 or 8 bpp bitmap with the BITMAPINFO's palette. *bits is NULL: the pixels are reached
 * through BitBlt and Image.FromHbitmap only. */
void *CreateDIBSection(void *hdc, const BITMAPINFO *bmi, unsigned usage, void **bits, void *section, unsigned offset)
{
    ColorPalette pal;
    void *bmp = NULL;
    unsigned i, n = bmi->biClrUsed ? bmi->biClrUsed : 1u << bmi->biBitCount;
    int format = bmi->biBitCount == 1 ? PF_1BPP : bmi->biBitCount == 8 ? PF_8BPP : 0;
    if (bits != NULL)
        *bits = NULL;
    if (format == 0 || usage != 0 || bmi->biWidth <= 0 || bmi->biHeight == 0 || n > 1u << bmi->biBitCount)
        return NULL;
    pal.Flags = 0;
    pal.Count = n;
    for (i = 0; i < n; i++)
        pal.Entries[i] = 0xFF000000u | bmi->cols[i];
    if (GdipCreateBitmapFromScan0(bmi->biWidth, abs(bmi->biHeight), 0, format, NULL, &bmp) != 0)
        return NULL;
    GdipSetImagePalette(bmp, &pal);
    return bmp;
}

/* SRCCOPY into a 1 or 8 bpp bitmap: each source pixel becomes the nearest palette entry.
 * Returns 0 on failure. */
int BitBlt(void *hdcDst, int xd, int yd, int w, int h, void *hdcSrc, int xs, int ys, unsigned rop)
{
    GdiDC *d = hdcDst, *s = hdcSrc;
    unsigned dw, dh, sw, sh, i, best, dist, bestDist;
    int format, size, x, y, dr, dg, db;
    ColorPalette pal;
    GpRect rs, rd;
    BitmapData bs, bd;
    if (d == NULL || s == NULL || d->bitmap == NULL || s->bitmap == NULL || rop != SRCCOPY || xd < 0 || yd < 0 || xs < 0 || ys < 0)
        return 0;
    GdipGetImageWidth(d->bitmap, &dw); GdipGetImageHeight(d->bitmap, &dh);
    GdipGetImageWidth(s->bitmap, &sw); GdipGetImageHeight(s->bitmap, &sh);
    if (w > (int)dw - xd) w = (int)dw - xd;
    if (w > (int)sw - xs) w = (int)sw - xs;
    if (h > (int)dh - yd) h = (int)dh - yd;
    if (h > (int)sh - ys) h = (int)sh - ys;
    GdipGetImagePixelFormat(d->bitmap, &format);
    if (w <= 0 || h <= 0 || (format != PF_1BPP && format != PF_8BPP) || GdipGetImagePaletteSize(d->bitmap, &size) != 0
        || size > (int)sizeof pal || GdipGetImagePalette(d->bitmap, &pal, size) != 0)
        return 0;
    rs.X = xs; rs.Y = ys; rd.X = xd; rd.Y = yd; rs.Width = rd.Width = w; rs.Height = rd.Height = h;
    if (GdipBitmapLockBits(s->bitmap, &rs, 1, PF_ARGB, &bs) != 0)
        return 0;
    if (GdipBitmapLockBits(d->bitmap, &rd, 3, format, &bd) != 0)
    {
        GdipBitmapUnlockBits(s->bitmap, &bs);
        return 0;
    }
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++)
        {
            uint32_t c = ((uint32_t *)(bs.Scan0 + y * bs.Stride))[x];
            uint8_t *row = bd.Scan0 + y * bd.Stride;
            best = 0; bestDist = ~0u;
            for (i = 0; i < pal.Count; i++)
            {
                dr = (int)((c >> 16) & 255) - (int)((pal.Entries[i] >> 16) & 255);
                dg = (int)((c >> 8) & 255) - (int)((pal.Entries[i] >> 8) & 255);
                db = (int)(c & 255) - (int)(pal.Entries[i] & 255);
                dist = (unsigned)(dr * dr + dg * dg + db * db);
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            if (format == PF_8BPP)
                row[x] = (uint8_t)best;
            else if (best)
                row[x >> 3] |= (uint8_t)(0x80 >> (x & 7));
            else
                row[x >> 3] &= (uint8_t)~(0x80 >> (x & 7));
        }
    GdipBitmapUnlockBits(d->bitmap, &bd);
    GdipBitmapUnlockBits(s->bitmap, &bs);
    return 1;
}

/* A DC for a printer named in VELSATO_PRINTERS; NULL for any other name. */
void *CreateDC(const char *driver, const char *device, const char *output, const void *init)
{
    GdiDC *dc;
    if (device == NULL || strlen(device) >= sizeof dc->device || gdi_printer_port(device) < 0)
        return NULL;
    dc = calloc(1, sizeof *dc);
    strcpy(dc->device, device);
    return dc;
}

/* Only QUERYESCSUPPORT: > 0 when the printer's driver handles the escape asked for (only the
 * driver API printers, those with a port, handle ESC_IS_API_CAPABLE); 0 when not, -1 without DC. */
int ExtEscape(void *hdc, int escape, int cbInput, const int *in, int cbOutput, void *out)
{
    GdiDC *dc = hdc;
    if (dc == NULL)
        return -1;
    if (escape != QUERYESCSUPPORT || cbInput < (int)sizeof(int) || in == NULL)
        return 0;
    return *in == ESC_IS_API_CAPABLE && gdi_printer_port(dc->device) > 0;
}
