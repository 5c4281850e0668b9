/* Stand-in for the simulator's native client library SimConnect.dll, with a tiny simulator behind
 * it. The simulator runs while the file named by CALTANO_SIM_CONTROL exists; its first line is the
 * loaded aircraft's title, re-read each second. Each variable written is kept, and each write is
 * appended as "L:NAME=VALUE" to the file named by CALTANO_SIM_LOG. When the control file goes away,
 * every open client gets a QUIT. Whenever a client has something waiting, its window is sent the
 * user message it gave to SimConnect_Open. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "x11post.h"

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define RECV_ID_QUIT 3
#define RECV_ID_SIMOBJECT_DATA 8
#define TITLE_LEN 256   /* SIMCONNECT_DATATYPE_STRING256 */
#define MAX_DEFS 128
#define MAX_QUEUE 16
#define MAX_VARS 256

typedef struct { uint32_t dwSize, dwVersion, dwID; } RECV;
typedef struct {
    RECV recv;
    uint32_t dwRequestID, dwObjectID, dwDefineID, dwFlags, dwentrynumber, dwoutof, dwDefineCount;
    char title[TITLE_LEN];
} RECV_TITLE;

typedef struct { uint32_t id; char name[128]; } DEF;

typedef struct CLIENT {
    struct CLIENT *next;
    uintptr_t hwnd;
    uint32_t message;
    DEF defs[MAX_DEFS];
    int def_count;
    int title_requested;
    uint32_t title_request, title_define;
    char title_sent[TITLE_LEN];
    RECV_TITLE queue[MAX_QUEUE];   /* a QUIT uses only the header */
    int head, count;
    RECV_TITLE current;            /* what GetNextDispatch handed out last */
} CLIENT;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static CLIENT *clients;
static int monitor_started;
static Display *dpy;
static struct { char name[128]; double value; } vars[MAX_VARS];
static int var_count;

/* The loaded title, or -1 when the simulator is not running. */
static int read_control(char *title)
{
    const char *path = getenv("CALTANO_SIM_CONTROL");
    FILE *f = (path && *path) ? fopen(path, "r") : NULL;
    if (f == NULL)
        return -1;
    title[0] = '\0';
    if (fgets(title, TITLE_LEN, f) != NULL)
        title[strcspn(title, "\r\n")] = '\0';
    fclose(f);
    return 0;
}

static void enqueue(CLIENT *c, uint32_t id, const char *title)
{
    if (c->count == MAX_QUEUE)
        return;
    RECV_TITLE *m = &c->queue[(c->head + c->count++) % MAX_QUEUE];
    memset(m, 0, sizeof *m);
    m->recv.dwID = id;
    m->recv.dwVersion = 1;
    m->recv.dwSize = id == RECV_ID_QUIT ? sizeof(RECV) : sizeof(RECV_TITLE);
    if (id == RECV_ID_SIMOBJECT_DATA) {
        m->dwRequestID = c->title_request;
        m->dwDefineID = c->title_define;
        m->dwoutof = 1;
        m->dwDefineCount = 1;
        strncpy(m->title, title, TITLE_LEN - 1);
        strncpy(c->title_sent, title, TITLE_LEN - 1);
    }
    stub_post_message(&dpy, c->hwnd, c->message, 0, 0);
}

static void *monitor(void *arg)
{
    (void)arg;
    for (;;) {
        sleep(1);
        char title[TITLE_LEN];
        int running = read_control(title) == 0;
        pthread_mutex_lock(&lock);
        for (CLIENT *c = clients; c != NULL; c = c->next) {
            if (!running)
                enqueue(c, RECV_ID_QUIT, NULL);
            else if (c->title_requested && strcmp(title, c->title_sent) != 0)
                enqueue(c, RECV_ID_SIMOBJECT_DATA, title);
        }
        if (!running)
            clients = NULL;   /* each one is freed by its own SimConnect_Close */
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

int32_t SimConnect_Open(CLIENT **handle, const char *name, uintptr_t hwnd, uint32_t message, void *event, uint32_t config)
{
    (void)name; (void)event; (void)config;
    char title[TITLE_LEN];
    *handle = NULL;
    if (read_control(title) != 0)
        return E_FAIL;

    CLIENT *c = calloc(1, sizeof *c);
    c->hwnd = hwnd;
    c->message = message;
    pthread_mutex_lock(&lock);
    c->next = clients;
    clients = c;
    if (!monitor_started) {
        monitor_started = 1;
        pthread_t t;
        pthread_create(&t, NULL, monitor, NULL);
        pthread_detach(t);
    }
    pthread_mutex_unlock(&lock);
    *handle = c;
    return S_OK;
}

int32_t SimConnect_Close(CLIENT *c)
{
    if (c == NULL)
        return E_FAIL;
    pthread_mutex_lock(&lock);
    for (CLIENT **p = &clients; *p != NULL; p = &(*p)->next) {
        if (*p == c) {
            *p = c->next;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    free(c);
    return S_OK;
}

static const DEF *find_def(CLIENT *c, uint32_t id)
{
    for (int i = 0; i < c->def_count; i++)
        if (c->defs[i].id == id)
            return &c->defs[i];
    return NULL;
}

int32_t SimConnect_AddToDataDefinition(CLIENT *c, uint32_t define, const char *datum, const char *units,
                                       uint32_t type, float epsilon, uint32_t datumId)
{
    (void)units; (void)type; (void)epsilon; (void)datumId;
    pthread_mutex_lock(&lock);
    int32_t hr = E_FAIL;
    if (c != NULL && datum != NULL && c->def_count < MAX_DEFS && find_def(c, define) == NULL) {
        DEF *d = &c->defs[c->def_count++];
        d->id = define;
        strncpy(d->name, datum, sizeof d->name - 1);
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

/* Only the TITLE is answered: now, and again whenever it changes. */
int32_t SimConnect_RequestDataOnSimObject(CLIENT *c, uint32_t request, uint32_t define, uint32_t object,
                                          uint32_t period, uint32_t flags, uint32_t origin, uint32_t interval, uint32_t limit)
{
    (void)object; (void)period; (void)flags; (void)origin; (void)interval; (void)limit;
    char title[TITLE_LEN];
    pthread_mutex_lock(&lock);
    const DEF *d = c ? find_def(c, define) : NULL;
    int32_t hr = E_FAIL;
    if (d != NULL && strcmp(d->name, "TITLE") == 0 && read_control(title) == 0) {
        c->title_requested = 1;
        c->title_request = request;
        c->title_define = define;
        enqueue(c, RECV_ID_SIMOBJECT_DATA, title);
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

int32_t SimConnect_SetDataOnSimObject(CLIENT *c, uint32_t define, uint32_t object, uint32_t flags,
                                      uint32_t count, uint32_t unitSize, const void *data)
{
    (void)object; (void)flags; (void)count;
    pthread_mutex_lock(&lock);
    const DEF *d = c ? find_def(c, define) : NULL;
    int32_t hr = E_FAIL;
    if (d != NULL && unitSize == sizeof(double)) {
        double value;
        memcpy(&value, data, sizeof value);
        int i = 0;
        while (i < var_count && strcmp(vars[i].name, d->name) != 0)
            i++;
        if (i == var_count && var_count < MAX_VARS)
            strcpy(vars[var_count++].name, d->name);
        if (i < var_count)
            vars[i].value = value;
        const char *path = getenv("CALTANO_SIM_LOG");
        FILE *log = (path && *path) ? fopen(path, "a") : NULL;
        if (log != NULL) {
            fprintf(log, "%s=%g\n", d->name, value);
            fclose(log);
        }
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}

int32_t SimConnect_GetNextDispatch(CLIENT *c, RECV **data, uint32_t *size)
{
    pthread_mutex_lock(&lock);
    int32_t hr = E_FAIL;
    if (c != NULL && c->count > 0) {
        c->current = c->queue[c->head];
        c->head = (c->head + 1) % MAX_QUEUE;
        c->count--;
        *data = &c->current.recv;
        *size = c->current.recv.dwSize;
        hr = S_OK;
    }
    pthread_mutex_unlock(&lock);
    return hr;
}
