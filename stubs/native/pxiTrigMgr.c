/* Stand-in for a PXI chassis trigger-manager library (the vendor DLL part 001 loads by the path registered under
   HKLM\SOFTWARE\PXISA\Services\Trigger Managers\<vendor>[\<model>] and calls through its eight PXISA_ChassisTrig_*
   functions). It keeps, per chassis, each trigger line's reservation (with the reserving client's label) and route
   (source bus and line) for the life of the process that loads it: the discovery server is its only caller, and a
   new server process starts with no reservations, as a machine does after a restart. Buses 1..16, lines 0..31; a
   route drives a line of one bus from the same line of another bus. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

#define SUCCESS 0
#define ERROR_UNSUPPORTED -2
#define ERROR_INVALID_PARAMETER -3
#define ERROR_LINE_NOT_RESERVED -4
#define ERROR_LINE_ALREADY_RESERVED -5
#define ERROR_CONFLICTING_ROUTE -6
#define ERROR_INVALID_CLIENT -7

#define MAX_BUS 16
#define MAX_LINES 32
#define LABEL_SIZE 256
#define SESSION_MAGIC 0x54524947

struct line {
    char owner[LABEL_SIZE];     /* empty: not reserved */
    int src_bus;                /* 0: not routed */
    int src_line;
};

struct chassis {
    int number;
    struct line lines[MAX_BUS + 1][MAX_LINES];
    struct chassis *next;
};

struct session {
    int magic;
    struct chassis *chassis;
    char label[LABEL_SIZE];
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct chassis *chassis_list;

/* The caller loads and frees the library for every job: it stays in memory so the lines keep their state. */
__attribute__((constructor)) static void keep_loaded(void)
{
    Dl_info info;
    if (dladdr((void *)keep_loaded, &info) && info.dli_fname != 0)
        dlopen(info.dli_fname, RTLD_NOW | RTLD_NOLOAD | RTLD_NODELETE);
}

static struct chassis *find_chassis(int number)
{
    struct chassis *c;
    for (c = chassis_list; c != 0; c = c->next)
        if (c->number == number)
            return c;
    c = calloc(1, sizeof(*c));
    if (c == 0)
        return 0;
    c->number = number;
    c->next = chassis_list;
    chassis_list = c;
    return c;
}

static int valid(struct session *s, int bus, int line)
{
    return s != 0 && s->magic == SESSION_MAGIC && bus >= 1 && bus <= MAX_BUS && line >= 0 && line < MAX_LINES;
}

int PXISA_ChassisTrig_OpenChassis(int chassis_num, const char *client_label, void **session)
{
    struct session *s;
    if (session == 0)
        return ERROR_INVALID_PARAMETER;
    *session = 0;
    if (chassis_num < 1 || chassis_num > 0x7FFF || client_label == 0 || client_label[0] == '\0')
        return ERROR_INVALID_PARAMETER;
    s = calloc(1, sizeof(*s));
    if (s == 0)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    s->chassis = find_chassis(chassis_num);
    pthread_mutex_unlock(&lock);
    if (s->chassis == 0) {
        free(s);
        return ERROR_INVALID_PARAMETER;
    }
    s->magic = SESSION_MAGIC;
    strncpy(s->label, client_label, LABEL_SIZE - 1);
    *session = s;
    return SUCCESS;
}

/* The client's reservations and routes outlive its session. */
void PXISA_ChassisTrig_CloseChassis(void *session)
{
    struct session *s = session;
    if (s != 0 && s->magic == SESSION_MAGIC) {
        s->magic = 0;
        free(s);
    }
}

static int reserve(struct session *s, int bus, int line)
{
    struct line *l = &s->chassis->lines[bus][line];
    if (l->owner[0] == '\0')
        strcpy(l->owner, s->label);
    else if (strcmp(l->owner, s->label) != 0)
        return ERROR_LINE_ALREADY_RESERVED;
    return SUCCESS;
}

/* A line's route must be cleared before the line is given up. */
static int release(struct session *s, int bus, int line)
{
    struct line *l = &s->chassis->lines[bus][line];
    if (l->owner[0] == '\0')
        return ERROR_LINE_NOT_RESERVED;
    if (strcmp(l->owner, s->label) != 0)
        return ERROR_INVALID_CLIENT;
    if (l->src_bus > 0)
        return ERROR_CONFLICTING_ROUTE;
    l->owner[0] = '\0';
    return SUCCESS;
}

int PXISA_ChassisTrig_SetReservation(void *session, int bus, int line, int reserve_line)
{
    struct session *s = session;
    int result;
    if (!valid(s, bus, line))
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    result = reserve_line ? reserve(s, bus, line) : release(s, bus, line);
    pthread_mutex_unlock(&lock);
    return result;
}

/* All lines or none: on a failure the lines reserved by this call are given up again. */
int PXISA_ChassisTrig_SetReservationMultiple(void *session, int num_elements, const int *buses, const int *lines, int *index_of_failure)
{
    struct session *s = session;
    char *had;
    int i, result = SUCCESS;
    if (index_of_failure != 0)
        *index_of_failure = -1;
    if (s == 0 || s->magic != SESSION_MAGIC || num_elements < 0 || (num_elements > 0 && (buses == 0 || lines == 0)))
        return ERROR_INVALID_PARAMETER;
    had = calloc(num_elements + 1, 1);
    if (had == 0)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    for (i = 0; i < num_elements; i++) {
        if (!valid(s, buses[i], lines[i]))
            result = ERROR_INVALID_PARAMETER;
        else {
            had[i] = s->chassis->lines[buses[i]][lines[i]].owner[0] != '\0';
            result = reserve(s, buses[i], lines[i]);
        }
        if (result != SUCCESS)
            break;
    }
    if (result != SUCCESS) {
        if (index_of_failure != 0)
            *index_of_failure = i;
        while (--i >= 0)
            if (!had[i])
                s->chassis->lines[buses[i]][lines[i]].owner[0] = '\0';
    }
    pthread_mutex_unlock(&lock);
    free(had);
    return result;
}

/* The destination line must be reserved by this client; its source is the same line of another bus. */
int PXISA_ChassisTrig_SetRoute(void *session, int src_bus, int src_line, int dest_bus, int dest_line)
{
    struct session *s = session;
    struct line *dest, *src;
    int result = SUCCESS;
    if (!valid(s, dest_bus, dest_line) || !valid(s, src_bus, src_line) || src_bus == dest_bus)
        return ERROR_INVALID_PARAMETER;
    if (src_line != dest_line)
        return ERROR_UNSUPPORTED;
    pthread_mutex_lock(&lock);
    dest = &s->chassis->lines[dest_bus][dest_line];
    src = &s->chassis->lines[src_bus][src_line];
    if (dest->owner[0] == '\0')
        result = ERROR_LINE_NOT_RESERVED;
    else if (strcmp(dest->owner, s->label) != 0)
        result = ERROR_INVALID_CLIENT;
    else if ((dest->src_bus > 0 && (dest->src_bus != src_bus || dest->src_line != src_line)) || src->src_bus == dest_bus)
        result = ERROR_CONFLICTING_ROUTE;
    else {
        dest->src_bus = src_bus;
        dest->src_line = src_line;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int PXISA_ChassisTrig_ClearRoute(void *session, int dest_bus, int dest_line)
{
    struct session *s = session;
    struct line *dest;
    int result = SUCCESS;
    if (!valid(s, dest_bus, dest_line))
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    dest = &s->chassis->lines[dest_bus][dest_line];
    if (dest->owner[0] == '\0')
        result = ERROR_LINE_NOT_RESERVED;
    else if (strcmp(dest->owner, s->label) != 0)
        result = ERROR_INVALID_CLIENT;
    else
        dest->src_bus = dest->src_line = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

/* Reservation 1 and the owner's label when reserved (else 0 and ""); source bus and line -1 when not routed. */
int PXISA_ChassisTrig_GetLineInformation(void *session, int bus, int line, int *reserve_state, int *route_src_bus,
                                         int *route_src_line, char *owner)
{
    struct session *s = session;
    struct line *l;
    if (!valid(s, bus, line) || reserve_state == 0 || route_src_bus == 0 || route_src_line == 0 || owner == 0)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    l = &s->chassis->lines[bus][line];
    *reserve_state = l->owner[0] != '\0';
    *route_src_bus = l->src_bus > 0 ? l->src_bus : -1;
    *route_src_line = l->src_bus > 0 ? l->src_line : -1;
    strcpy(owner, l->owner);
    pthread_mutex_unlock(&lock);
    return SUCCESS;
}

/* Gives up every route and reservation this client holds on the chassis. */
int PXISA_ChassisTrig_ClearAllRoutesAndReservations(void *session)
{
    struct session *s = session;
    int bus, line;
    if (s == 0 || s->magic != SESSION_MAGIC)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    for (bus = 1; bus <= MAX_BUS; bus++)
        for (line = 0; line < MAX_LINES; line++) {
            struct line *l = &s->chassis->lines[bus][line];
            if (strcmp(l->owner, s->label) == 0) {
                l->owner[0] = '\0';
                l->src_bus = l->src_line = 0;
            }
        }
    pthread_mutex_unlock(&lock);
    return SUCCESS;
}
