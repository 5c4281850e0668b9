/* Stand-in for Windows Raw Input (user32.dll) and the HID parser (hid.dll), with a stand-in
 * keyboard and joysticks. Only the calls the program makes are here, with the Windows signatures
 * and 64-bit struct layouts. Input comes as text lines from the FIFO named by CALTANO_INPUT_FIFO:
 *   key F10 down | key F10 up          a key (A-Z, 0-9, F1-F24, SPACE, ENTER, ESC, TAB, arrows)
 *   joy 044F:B10A 3 7                  that joystick now has buttons 3 and 7 down (1..32)
 *   joy 044F:B10A                      that joystick with every button released
 *   joy 044F:B10A #2                   a report with ID 2, which holds no buttons (as a device's
 *                                      other reports, such as axes or status, do)
 * Each line becomes one raw input, posted to the registered window as WM_INPUT. */
#include <ctype.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "x11post.h"

#define WM_INPUT 0x00FF
#define RID_INPUT 0x10000003u
#define RIDI_PREPARSEDDATA 0x20000005u
#define RIDI_DEVICENAME 0x20000007u
#define RIM_TYPEKEYBOARD 1
#define RIM_TYPEHID 2
#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_USAGE_NOT_FOUND ((int)0xC0110004)
#define HIDP_STATUS_BUFFER_TOO_SMALL ((int)0xC0110007)
#define HIDP_STATUS_INCOMPATIBLE_REPORT_ID ((int)0xC011000A)

#define BUTTONS 32
#define REPORT_LEN (1 + BUTTONS / 8)   /* report id (0 for buttons), then the button bits */
#define KEYBOARD_HANDLE 0x100
#define JOY_HANDLE_BASE 0x200
#define MAX_JOYS 16
#define RING 1024
#define MAX_INPUT 64

typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; uintptr_t hwndTarget; } RAWINPUTDEVICE;
typedef struct { uint32_t dwType, dwSize; uintptr_t hDevice, wParam; } RAWINPUTHEADER;
typedef struct { uint16_t MakeCode, Flags, Reserved, VKey; uint32_t Message, ExtraInformation; } RAWKEYBOARD;

/* What RIDI_PREPARSEDDATA hands out: enough for the HidP_ calls below. */
typedef struct { char magic[4]; uint16_t buttons, reportLength; } PREPARSED;

typedef struct { uint64_t seq; uint32_t size; unsigned char data[MAX_INPUT]; } ENTRY;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uintptr_t target;
static int reader_started;
static ENTRY ring[RING];
static uint64_t next_seq;
static struct { unsigned vid, pid; } joys[MAX_JOYS];
static int joy_count;

static int vkey_of(const char *name)
{
    static const struct { const char *name; int vk; } named[] = {
        {"SPACE", 0x20}, {"ENTER", 0x0D}, {"RETURN", 0x0D}, {"ESC", 0x1B}, {"ESCAPE", 0x1B},
        {"TAB", 0x09}, {"LEFT", 0x25}, {"UP", 0x26}, {"RIGHT", 0x27}, {"DOWN", 0x28},
    };
    size_t n = strlen(name);
    if (n == 1 && (isupper((unsigned char)name[0]) || isdigit((unsigned char)name[0])))
        return name[0];
    if (n >= 2 && name[0] == 'F' && isdigit((unsigned char)name[1])) {
        int f = atoi(name + 1);
        if (f >= 1 && f <= 24)
            return 0x70 + f - 1;
    }
    for (size_t i = 0; i < sizeof named / sizeof named[0]; i++)
        if (strcmp(name, named[i].name) == 0)
            return named[i].vk;
    return 0;
}

/* Stores one RAWINPUT and returns its handle (0 when the ring is not yet in use). */
static uintptr_t store(const void *data, uint32_t size)
{
    pthread_mutex_lock(&lock);
    uint64_t seq = next_seq++;
    ENTRY *e = &ring[seq % RING];
    e->seq = seq;
    e->size = size;
    memcpy(e->data, data, size);
    pthread_mutex_unlock(&lock);
    return (uintptr_t)(seq + 1);
}

static uintptr_t key_input(const char *name, const char *state)
{
    int vk = vkey_of(name);
    if (vk == 0)
        return 0;
    int up = strcmp(state, "up") == 0;
    unsigned char buf[sizeof(RAWINPUTHEADER) + sizeof(RAWKEYBOARD)];
    RAWINPUTHEADER h = { RIM_TYPEKEYBOARD, sizeof buf, KEYBOARD_HANDLE, 0 };
    RAWKEYBOARD k = { 0, (uint16_t)(up ? 1 : 0), 0, (uint16_t)vk, up ? 0x0101u : 0x0100u, 0 };
    memcpy(buf, &h, sizeof h);
    memcpy(buf + sizeof h, &k, sizeof k);
    return store(buf, sizeof buf);
}

static uintptr_t joy_input(const char *id, char *buttons)
{
    unsigned vid, pid;
    if (sscanf(id, "%x:%x", &vid, &pid) != 2)
        return 0;

    int index = -1;
    for (int i = 0; i < joy_count; i++)
        if (joys[i].vid == vid && joys[i].pid == pid)
            index = i;
    if (index < 0) {
        if (joy_count == MAX_JOYS)
            return 0;
        index = joy_count++;
        joys[index].vid = vid;
        joys[index].pid = pid;
    }

    unsigned char report[REPORT_LEN] = {0};
    for (char *b = strtok(buttons, " \t\r\n"); b != NULL; b = strtok(NULL, " \t\r\n")) {
        int n = atoi(b);
        if (b[0] == '#')
            report[0] = (unsigned char)atoi(b + 1);
        else if (n >= 1 && n <= BUTTONS)
            report[1 + (n - 1) / 8] |= (unsigned char)(1 << ((n - 1) % 8));
    }

    unsigned char buf[sizeof(RAWINPUTHEADER) + 8 + REPORT_LEN];
    RAWINPUTHEADER h = { RIM_TYPEHID, sizeof buf, (uintptr_t)(JOY_HANDLE_BASE + index), 0 };
    uint32_t hid[2] = { REPORT_LEN, 1 };   /* dwSizeHid, dwCount */
    memcpy(buf, &h, sizeof h);
    memcpy(buf + sizeof h, hid, sizeof hid);
    memcpy(buf + sizeof h + sizeof hid, report, REPORT_LEN);
    return store(buf, sizeof buf);
}

static void *reader(void *arg)
{
    const char *path = arg;
    Display *dpy = NULL;
    /* Read-write, so the FIFO stays open between writers. */
    FILE *f = fopen(path, "r+");
    if (f == NULL) {
        perror(path);
        return NULL;
    }

    char line[256];
    while (fgets(line, sizeof line, f) != NULL) {
        char kind[8] = "", a[32] = "", b[8] = "";
        int off = 0;
        if (sscanf(line, "%7s %31s%n", kind, a, &off) < 2)
            continue;
        uintptr_t handle = 0;
        if (strcmp(kind, "key") == 0 && sscanf(line + off, "%7s", b) == 1) {
            for (char *c = a; *c; c++)
                *c = (char)toupper((unsigned char)*c);
            handle = key_input(a, b);
        } else if (strcmp(kind, "joy") == 0) {
            handle = joy_input(a, line + off);
        }
        if (handle == 0) {
            fprintf(stderr, "stand-in input: ignored line: %s", line);
            continue;
        }
        pthread_mutex_lock(&lock);
        uintptr_t hwnd = target;
        pthread_mutex_unlock(&lock);
        stub_post_message(&dpy, hwnd, WM_INPUT, 0, (long)handle);
    }
    return NULL;
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, uint32_t count, uint32_t cbSize)
{
    (void)cbSize;
    pthread_mutex_lock(&lock);
    if (count > 0)
        target = devices[0].hwndTarget;
    int start = !reader_started;
    reader_started = 1;
    pthread_mutex_unlock(&lock);

    const char *path = getenv("CALTANO_INPUT_FIFO");
    if (start && path != NULL && *path) {
        pthread_t t;
        pthread_create(&t, NULL, reader, (void *)path);
        pthread_detach(t);
    }
    return 1;
}

uint32_t GetRawInputData(uintptr_t hRawInput, uint32_t command, void *data, uint32_t *size, uint32_t cbHeader)
{
    (void)cbHeader;
    if (command != RID_INPUT || hRawInput == 0)
        return (uint32_t)-1;

    pthread_mutex_lock(&lock);
    ENTRY *e = &ring[(hRawInput - 1) % RING];
    uint32_t result = (uint32_t)-1;
    if (e->seq == hRawInput - 1 && e->size > 0) {
        if (data == NULL) {
            *size = e->size;
            result = 0;
        } else if (*size >= e->size) {
            memcpy(data, e->data, e->size);
            result = e->size;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t GetRawInputDeviceInfo(uintptr_t device, uint32_t command, void *data, uint32_t *size)
{
    int index = (int)device - JOY_HANDLE_BASE;
    if (index < 0 || index >= joy_count)
        return (uint32_t)-1;

    if (command == RIDI_DEVICENAME) {
        char name[128];
        int len = snprintf(name, sizeof name,
            "\\\\?\\HID#VID_%04X&PID_%04X#7&%08x&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}",
            joys[index].vid, joys[index].pid, 0x1a2b0000u + (unsigned)index);
        uint32_t chars = (uint32_t)len + 1;   /* sizes count UTF-16 characters */
        if (data == NULL || *size < chars) {
            *size = chars;
            return data == NULL ? 0 : (uint32_t)-1;
        }
        uint16_t *out = data;
        for (uint32_t i = 0; i < chars; i++)
            out[i] = (unsigned char)name[i];
        return chars;
    }

    if (command == RIDI_PREPARSEDDATA) {
        PREPARSED p = { {'S', 'T', 'U', 'B'}, BUTTONS, REPORT_LEN };
        if (data == NULL || *size < sizeof p) {
            *size = sizeof p;
            return data == NULL ? 0 : (uint32_t)-1;
        }
        memcpy(data, &p, sizeof p);
        return sizeof p;
    }

    return (uint32_t)-1;
}

static const PREPARSED *preparsed(const void *p)
{
    return (p != NULL && memcmp(p, "STUB", 4) == 0) ? p : NULL;
}

/* HIDP_CAPS: 64 bytes of USHORTs. */
int HidP_GetCaps(const void *pre, uint16_t *caps)
{
    const PREPARSED *p = preparsed(pre);
    if (p == NULL)
        return HIDP_STATUS_USAGE_NOT_FOUND;
    memset(caps, 0, 64);
    caps[0] = 0x04;                 /* Usage: joystick */
    caps[1] = 0x01;                 /* UsagePage: generic desktop */
    caps[2] = p->reportLength;      /* InputReportByteLength */
    caps[23] = 1;                   /* NumberInputButtonCaps */
    caps[25] = p->buttons;          /* NumberInputDataIndices */
    return HIDP_STATUS_SUCCESS;
}

/* HIDP_BUTTON_CAPS: 72 bytes; one Button-page range cap, usages 1..buttons. */
int HidP_GetButtonCaps(uint16_t reportType, unsigned char *caps, uint16_t *length, const void *pre)
{
    const PREPARSED *p = preparsed(pre);
    if (p == NULL || reportType != 0)
        return HIDP_STATUS_USAGE_NOT_FOUND;
    if (*length < 1) {
        *length = 1;
        return HIDP_STATUS_BUFFER_TOO_SMALL;
    }
    memset(caps, 0, 72);
    uint16_t page = 0x09, min = 1, max = p->buttons, dmin = 0, dmax = (uint16_t)(p->buttons - 1);
    memcpy(caps + 0, &page, 2);     /* UsagePage */
    caps[12] = 1;                   /* IsRange */
    caps[15] = 1;                   /* IsAbsolute */
    memcpy(caps + 56, &min, 2);     /* Range.UsageMin */
    memcpy(caps + 58, &max, 2);     /* Range.UsageMax */
    memcpy(caps + 68, &dmin, 2);    /* Range.DataIndexMin */
    memcpy(caps + 70, &dmax, 2);    /* Range.DataIndexMax */
    *length = 1;
    return HIDP_STATUS_SUCCESS;
}

int HidP_GetUsages(uint16_t reportType, uint16_t usagePage, uint16_t linkCollection, uint16_t *usages,
                   uint32_t *length, const void *pre, const unsigned char *report, uint32_t reportLength)
{
    (void)linkCollection;
    const PREPARSED *p = preparsed(pre);
    if (p == NULL || reportType != 0 || usagePage != 0x09 || reportLength < p->reportLength)
        return HIDP_STATUS_USAGE_NOT_FOUND;
    if (report[0] != 0)
        return HIDP_STATUS_INCOMPATIBLE_REPORT_ID;

    uint32_t count = 0;
    for (int b = 0; b < p->buttons; b++)
        if (report[1 + b / 8] & (1 << (b % 8)))
            count++;
    if (count > *length) {
        *length = count;
        return HIDP_STATUS_BUFFER_TOO_SMALL;
    }

    count = 0;
    for (int b = 0; b < p->buttons; b++)
        if (report[1 + b / 8] & (1 << (b % 8)))
            usages[count++] = (uint16_t)(b + 1);
    *length = count;
    return HIDP_STATUS_SUCCESS;
}
