/* STAND-IN: device context of the gdi32.dll stand-in (gdi32.c), shared with the dralefen-uapi.dll
 * stand-in (../uapi/uapi.c), which reads the printer a DC was created for. Tests only. */
#ifndef GDI32_STANDIN_H
#define GDI32_STANDIN_H
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct {
    void *bitmap;        /* selected GpBitmap (a memory DC), or NULL */
    char device[256];    /* printer name (a printer DC), or "" */
} GdiDC;

/* The installed printers: VELSATO_PRINTERS="NAME=PORT;NAME;..." A printer with a port has the
 * card printer driver (it answers the driver API escape) and its stand-in printer listens on
 * 127.0.0.1:PORT; one without is a printer of another driver. Returns the port, 0 for a printer
 * without one, -1 for a name not installed. Names compare without case, as on Windows. */
static int gdi_printer_port(const char *name)
{
    const char *list = getenv("VELSATO_PRINTERS");
    char buf[4096], *save = NULL, *item, *eq;
    if (list == NULL || strlen(list) >= sizeof buf)
        return -1;
    strcpy(buf, list);
    for (item = strtok_r(buf, ";", &save); item != NULL; item = strtok_r(NULL, ";", &save))
    {
        eq = strchr(item, '=');
        if (eq != NULL)
            *eq = 0;
        if (strcasecmp(item, name) == 0)
            return eq != NULL ? atoi(eq + 1) : 0;
    }
    return -1;
}

#endif
