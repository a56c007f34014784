/* Stand-in for the MARS card unit's device API RIC250R_API.dll, for the tests and the example on
 * Linux only (not the maker's library): just the functions MarsComm calls, over one simulated unit.
 * The unit is present while the environment variable MARS_STANDIN_DIR names a folder. A card waits
 * at the slot while the file "slot" is in that folder; inserting takes it in. prn_print1 writes the
 * received graphic (the BMP bytes as sent) to card.bmp and the texts, areas and settings to card.txt.
 * Codes as MarsComm reads them: 1 success, -1 bad handle, -4 process error, -13 receive timeout
 * (no card offered), -101 argument fault, -103 no card in the unit.
 * Card position: steps of its leading edge past the entry sensor; the inner sensor sits at INNER.
 * unit_sensor byte 0: bit 0 = entry sensor free, bit 1 = inner sensor free. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define OK 1
#define PROC_ERROR -4
#define RECV_TIMEOUT -13
#define PARAM_ERROR -101
#define NO_CARD -103
#define MAX_ITEMS 16
#define CARD_LEN 675 /* card length in steps (200 dpi) */
#define INNER 700
#define CHECK(h) if ((intptr_t)(h) == 0 || (intptr_t)(h) != handle) return -1

static intptr_t handle, last_handle = 0x1A0; /* small values, as Windows handles; 0 = closed */
static int card, rotate;
static long pos;
static uint32_t density, rf_offset, tph, adjust, card_type, erase_mode;
static unsigned char *img;
static uint32_t img_size, img_len, img_x, img_y;
static struct { int set; uint32_t dir, x, y, xz, yz, pitch; char text[256]; } texts[MAX_ITEMS];
static struct { int set; uint32_t xs, xe, ys, ye; } areas[MAX_ITEMS];

static const char *path(const char *name)
{
    static char buf[4096];
    snprintf(buf, sizeof buf, "%s/%s", getenv("MARS_STANDIN_DIR"), name);
    return buf;
}

static void clear_image(void)
{
    free(img);
    img = NULL;
    img_size = img_len = 0;
    rotate = 0;
    memset(texts, 0, sizeof texts);
}

void *OpenDevice(uint32_t type, const char *name, uint32_t bps, uint32_t parity)
{
    if (getenv("MARS_STANDIN_DIR") == NULL || handle != 0)
        return (void *)(intptr_t)-1; /* INVALID_HANDLE_VALUE: no unit, or its port is open */
    handle = ++last_handle;
    return (void *)handle;
}

int CloseDevice(void *h) { CHECK(h); handle = 0; return OK; }

int prn_initialization(void *h)
{
    CHECK(h);
    clear_image();
    memset(areas, 0, sizeof areas);
    return OK;
}

int prn_insert_rf(void *h, uint32_t mode)
{
    CHECK(h);
    if (card)
        return PROC_ERROR;
    if (unlink(path("slot")) != 0)
        return RECV_TIMEOUT;
    card = 1;
    pos = INNER + 100;
    return OK;
}

int prn_card_cancel(void *h) { CHECK(h); card = 0; return OK; }

int prn_exhaust(void *h)
{
    CHECK(h);
    if (!card)
        return NO_CARD;
    card = 0;
    return OK;
}

int unit_sensor(void *h, unsigned char *data)
{
    CHECK(h);
    data[0] = (card && pos < CARD_LEN ? 0 : 1) | (card && pos >= INNER && pos < INNER + CARD_LEN ? 0 : 2);
    data[1] = data[2] = 0;
    return OK;
}

/* direction 0 forward (into the unit), 1 backward (to the slot); the card may not leave the track */
int prn_transport(void *h, uint32_t dir, uint32_t steps)
{
    long to;
    CHECK(h);
    if (!card)
        return NO_CARD;
    to = dir == 0 ? pos + (long)steps : pos - (long)steps;
    if (to < CARD_LEN / 2 || to >= INNER + CARD_LEN)
        return PROC_ERROR;
    pos = to;
    return OK;
}

int prn_position_rf(void *h, uint32_t v) { CHECK(h); rf_offset = v; return OK; }
int prn_density(void *h, uint32_t v) { CHECK(h); density = v; return OK; }
int unit_tph_resist_set(void *h, uint32_t r, uint32_t a) { CHECK(h); tph = r; adjust = a; return OK; }
int unit_e_mode(void *h, uint32_t t, uint32_t m) { CHECK(h); card_type = t; erase_mode = m; return OK; }
int prn_imgbuf_180deg(void *h) { CHECK(h); rotate = !rotate; return OK; }
int prn_imgbuf_clr(void *h) { CHECK(h); clear_image(); return OK; }
int prn_print_area_init(void *h) { CHECK(h); memset(areas, 0, sizeof areas); return OK; }

int prn_graphic_format(void *h, uint32_t index, uint32_t size, uint32_t x, uint32_t y)
{
    CHECK(h);
    free(img);
    img = malloc(size ? size : 1);
    img_size = size;
    img_len = 0;
    img_x = x;
    img_y = y;
    return OK;
}

/* count 0 starts the data, any other value appends to it */
int prn_graphic_data(void *h, uint32_t index, uint32_t count, const unsigned char *data, uint32_t size)
{
    CHECK(h);
    if (count == 0)
        img_len = 0;
    if (img == NULL || img_len + size > img_size)
        return PARAM_ERROR;
    memcpy(img + img_len, data, size);
    img_len += size;
    return OK;
}

int prn_character_format(void *h, uint32_t i, uint32_t dir, uint32_t x, uint32_t y, uint32_t xz, uint32_t yz, uint32_t pitch)
{
    CHECK(h);
    if (i >= MAX_ITEMS)
        return PARAM_ERROR;
    texts[i].set = 1;
    texts[i].dir = dir; texts[i].x = x; texts[i].y = y;
    texts[i].xz = xz; texts[i].yz = yz; texts[i].pitch = pitch;
    texts[i].text[0] = 0;
    return OK;
}

/* takes size bytes of the text, as the unit would, but stops at its end */
int prn_character_data(void *h, uint32_t i, const char *data, uint32_t size)
{
    CHECK(h);
    if (i >= MAX_ITEMS || !texts[i].set)
        return PARAM_ERROR;
    snprintf(texts[i].text, sizeof texts[i].text, "%.*s", (int)size, data);
    return OK;
}

int prn_print_area_format(void *h, uint32_t i, uint32_t xs, uint32_t xe, uint32_t ys, uint32_t ye)
{
    CHECK(h);
    if (i >= MAX_ITEMS)
        return PARAM_ERROR;
    areas[i].set = 1;
    areas[i].xs = xs; areas[i].xe = xe; areas[i].ys = ys; areas[i].ye = ye;
    return OK;
}

int prn_print1(void *h, uint32_t mode)
{
    FILE *f;
    int i;
    CHECK(h);
    if (!card)
        return NO_CARD;
    if (img && (f = fopen(path("card.bmp"), "wb")) != NULL) {
        fwrite(img, 1, img_len, f);
        fclose(f);
    }
    if ((f = fopen(path("card.txt"), "w")) == NULL)
        return PROC_ERROR;
    fprintf(f, "graphic %u %u %u\nrotate %d\ndensity %u\ntph %u %u\nemode %u %u\nrf %u\n",
            img_x, img_y, img_len, rotate ? 180 : 0, density, tph, adjust, card_type, erase_mode, rf_offset);
    for (i = 0; i < MAX_ITEMS; i++)
        if (areas[i].set)
            fprintf(f, "area %d %u %u %u %u\n", i, areas[i].xs, areas[i].xe, areas[i].ys, areas[i].ye);
    for (i = 0; i < MAX_ITEMS; i++)
        if (texts[i].set)
            fprintf(f, "text %d %u %u %u %u %u %u %s\n", i, texts[i].dir, texts[i].x, texts[i].y,
                    texts[i].xz, texts[i].yz, texts[i].pitch, texts[i].text);
    fclose(f);
    return OK;
}
