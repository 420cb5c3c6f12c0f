/*
 * Stand-in for the vendor's SytemexAgentService.dll, the user-mode agent of the vendor's HID filter
 * driver that 010 MappDriver/FunctionInstaller reaches through three Cdecl exports (NativeMethods.cs):
 * g_initialize_link, g_destroy_link and operate_cmd. No filter driver exists here, so this library
 * keeps the driver's state itself: the open link, per filter path whether the handle is set and the
 * filter started, the last hardware config per usage, the last MAPP_CONFIG, the bridge configs per
 * MAC with their active flags, the dynamic-enumeration flag and the macro entries sent. Each command
 * is answered from that state with an ElApiErrorCode (NativeMethods.2.cs). The agent link (product
 * code 0xFF01, no device) is link 0; commands on an id not handed out get
 * TransmissionIdNotAvailable. sent_data lets tests read back what the driver was given.
 *
 * 020 PlusSeriesHardwareService binds the same exports (NativeApiFunction/NativeApiUpdate.Delegate)
 * to reach Plus devices. The Plus mice and ER10 receivers played here are listed in
 * SytemexAgentService_devices.txt in the working directory (README, "Stand-ins"), read again at each
 * g_initialize_link; when its text changed, every device starts again from it. A HID path listed
 * with the product code asked for gets its own link of type BridgeEHidDevice (the kind both the
 * service and the updaters accept), any other device Unknown ("no such device"). On a link,
 * operate_cmd answers the EAHP frames of function 0x1000 (README, "EAHP framing"; to a receiver,
 * the frame goes to the paired child its target MAC names), the firmware commands 0x2000-0x2002,
 * and on a receiver the dongle commands 0x3000-0x300F. Each device answers from its own state: the
 * session, the settings of the table that writes under that session change (a reset restores the
 * table's), its custom functions, its FW version (an update sets the file's), and for a receiver
 * its children: paired, connected or advertising nearby. Protocol events go to the callback the
 * receiver was given with 0x3006, from a thread of this library, in order and only while read
 * monitoring is on. Built for Linux by the test project; on Windows the real DLL is used. Paths
 * arrive as UTF-16 (LPWStr).
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <pthread.h>

enum { Success, InvalidStatus, BufferShortage, TransmissionIdNotAvailable, ProfileIdNotAvailable, ThreadLockTimeout,
       InitializeFailed, InvalidId, OtaDataUncomplete, OtaSaveFailed, InvalidParameter, MacroSendFailed,
       DestroyFailed, OpenDevice, CloseDevice, CtlSendFailed, InternalProcess };

#define AGENT 0xFF01        /* ProductCode.SytemexHidDriver01, answered as TransmissionType.DeviceDriver */
#define PATH_CHARS 512
#define DEVICES 32
#define BRIDGES 8
#define ENTRY 31            /* MAPP_FUNCTION_CONFIG, Pack 1 */
#define MACRO_LOG 256
#define CONFIG 384          /* MAPP_CONFIG */
#define BRIDGE (6 + CONFIG) /* MAPP_CONFIG_BRIDGE */
#define ACTIVE 7            /* MAPP_CONFIG_BRIDGE_ACTIVE */

typedef struct { int32_t type; uint32_t id; } ShortBindInformation;
typedef struct __attribute__((packed)) { uint16_t usage, usage_page; const uint8_t *config; } SytemexHardwareConfig;
typedef struct { int32_t refreshed; ShortBindInformation info; } SytemexRefresh;

/* (usage, usage page) and CbSize of MAPP_MOUSE/KEYBOARD/CONSUMER_HARDWARE_CONFIG */
static const struct { uint16_t usage, page; uint32_t size; } kinds[3] = { { 2, 1, 33 }, { 6, 1, 40 }, { 1, 12, 32 } };

typedef struct { uint8_t mac[6]; int has_config, active; uint8_t config[CONFIG]; } bridge_t;
typedef struct {
    uint16_t path[PATH_CHARS];
    int bound, started, has_config, last_kind;
    uint32_t hw_size[3];
    uint8_t hw[3][64], config[CONFIG];
    bridge_t bridges[BRIDGES];
} device_t;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP; /* a progress callback may call back in */
static int links;           /* opens of link 0 not yet destroyed */
static device_t devices[DEVICES];
static uint8_t dynamic_enumeration;
static uint8_t macros[MACRO_LOG * ENTRY];
static uint32_t macro_bytes;

static size_t length(const uint16_t *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* The bound device of a path, or with bind a new entry for it; NULL if none. */
static device_t *device(const uint16_t *path, int bind)
{
    size_t n = length(path);
    device_t *free_slot = NULL;
    if (n == 0 || n >= PATH_CHARS) return NULL;
    for (int i = 0; i < DEVICES; i++) {
        if (!devices[i].bound) { if (!free_slot) free_slot = &devices[i]; }
        else if (memcmp(devices[i].path, path, (n + 1) * 2) == 0) return &devices[i];
    }
    if (!bind || !free_slot) return NULL;
    memset(free_slot, 0, sizeof *free_slot);
    memcpy(free_slot->path, path, (n + 1) * 2);
    free_slot->bound = 1;
    return free_slot;
}

/* The bridge entry of a MAC, or with create a free entry taking that MAC; NULL if none. */
static bridge_t *bridge(device_t *d, const uint8_t *mac, int create)
{
    bridge_t *free_slot = NULL;
    for (int i = 0; i < BRIDGES; i++) {
        bridge_t *b = &d->bridges[i];
        if (b->has_config || b->active) { if (memcmp(b->mac, mac, 6) == 0) return b; }
        else if (!free_slot) free_slot = b;
    }
    if (create && free_slot) memcpy(free_slot->mac, mac, 6);
    return create ? free_slot : NULL;
}

static int32_t send_macro(const uint8_t *data, uint32_t len)
{
    if (!data || len == 0 || len % ENTRY) return InvalidParameter;
    if (len > sizeof macros) return BufferShortage;
    if (macro_bytes + len > sizeof macros) {
        uint32_t keep = sizeof macros - len;
        memmove(macros, macros + macro_bytes - keep, keep);
        macro_bytes = keep;
    }
    memcpy(macros + macro_bytes, data, len);
    macro_bytes += len;
    return Success;
}

static int32_t set_hardware_config(device_t *d, const uint8_t *data, uint32_t len)
{
    SytemexHardwareConfig h;
    uint32_t size;
    if (!data || len != sizeof h) return InvalidParameter;
    memcpy(&h, data, sizeof h);
    for (int k = 0; k < 3; k++) {
        if (kinds[k].usage != h.usage || kinds[k].page != h.usage_page) continue;
        if (!h.config) return InvalidParameter;
        memcpy(&size, h.config, 4);
        if (size != kinds[k].size) return InvalidParameter;
        memcpy(d->hw[k], h.config, size);
        d->hw_size[k] = size;
        d->last_kind = k + 1;
        return Success;
    }
    return InvalidParameter;
}

static int32_t operate(const uint16_t *path, uint32_t id, uint8_t *data, uint32_t len)
{
    device_t *d;
    bridge_t *b;
    uint32_t size;

    switch (id) {
    case 0xF001: return send_macro(data, len);
    case 0xF00A: /* ResetInterface: the interface is reopened and the refresh result written back */
        if (!data || len != sizeof(SytemexRefresh)) return InvalidParameter;
        *(SytemexRefresh *)data = (SytemexRefresh){ 1, { AGENT, 0 } };
        return Success;
    case 0xF013:
        if (!data || len != 1) return InvalidParameter;
        dynamic_enumeration = data[0] != 0;
        return Success;
    case 0xF014: return Success; /* the interface is loaded while the link is open */
    case 0xF003:
        if (length(path) == 0 || length(path) >= PATH_CHARS) return InvalidParameter;
        return device(path, 1) ? Success : BufferShortage;
    }

    /* every other command acts on a device whose filter handle is set */
    if (id < 0xF002 || id > 0xF011 || id == 0xF012) return InvalidId;
    if (!(d = device(path, 0))) return InvalidStatus;
    switch (id) {
    case 0xF002: memset(d, 0, sizeof *d); return Success;
    case 0xF004: return Success;
    case 0xF005: return set_hardware_config(d, data, len);
    case 0xF006:
        if (!data || len != CONFIG) return InvalidParameter;
        memcpy(&size, data, 4);
        if (size != CONFIG) return InvalidParameter;
        memcpy(d->config, data, CONFIG);
        d->has_config = 1;
        return Success;
    case 0xF007: d->started = 1; return Success;
    case 0xF008: return d->started ? Success : InvalidStatus;
    case 0xF009:
        if (!d->started) return InvalidStatus;
        d->started = 0;
        return Success;
    case 0xF00B: /* MappFilterDeviceInfo from the last hardware config */
        if (!data || len < 10) return BufferShortage;
        if (!d->last_kind) return InvalidStatus;
        memcpy(data, d->hw[d->last_kind - 1] + 4, 6);
        memcpy(data + 6, &kinds[d->last_kind - 1].usage, 2);
        memcpy(data + 8, &kinds[d->last_kind - 1].page, 2);
        return Success;
    case 0xF00C:
        if (!data || len != BRIDGE) return InvalidParameter;
        if (!(b = bridge(d, data, 1))) return BufferShortage;
        memcpy(b->config, data + 6, CONFIG);
        b->has_config = 1;
        return Success;
    case 0xF00D:
        if (!data || len != BRIDGE) return InvalidParameter;
        if (!(b = bridge(d, data, 0)) || !b->has_config) return InvalidParameter;
        b->has_config = 0;
        return Success;
    case 0xF00E:
        for (int i = 0; i < BRIDGES; i++) d->bridges[i].has_config = 0;
        return Success;
    case 0xF00F:
        if (!data || len != ACTIVE) return InvalidParameter;
        if (!(b = bridge(d, data, 1))) return BufferShortage;
        b->active = data[6] != 0;
        return Success;
    case 0xF010:
        if (!data || len != ACTIVE) return InvalidParameter;
        data[6] = (b = bridge(d, data, 0)) && b->active;
        return Success;
    case 0xF011:
        memset(d->bridges, 0, sizeof d->bridges);
        d->started = 0;
        return Success;
    }
    return InvalidId;
}

/* ---- Plus devices ---- */

#define TABLE "SytemexAgentService_devices.txt"
#define TABLE_BYTES 16384
#define PLUS 8              /* devices of the table */
#define SETTINGS 48         /* settings of one device */
#define VALUE 256           /* bytes of one setting */
#define PLUS_LINKS 32
#define EVENTS 64
#define FRAME 33            /* EAHP request header up to the input payload */
#define BRIDGE_E_HID 3      /* TransmissionType.BridgeEHidDevice */

enum { MOUSE, RECEIVER, PAIRED, NEARBY };   /* row kinds; a child (paired, nearby) belongs to the receiver above it */
enum { NONE, PAIR, CONNECT };               /* what an event does to the child it names when it is delivered */

typedef void (*protocol_event)(uint8_t opcode, uint8_t length, uint8_t cmd, const uint8_t *data);
typedef struct { uint16_t cmd, index, len; uint8_t data[VALUE]; } setting_t;
typedef struct {
    int kind, receiver, connected;
    uint16_t path[PATH_CHARS], product, vid, pid, rev;
    uint8_t fw[3], mac[6];
    uint32_t session;
    int count, table_count;
    setting_t settings[SETTINGS], table[SETTINGS];
    protocol_event callback;            /* a receiver's, registered by 0x3006 on callback_link */
    uint32_t callback_link;
    int monitoring, scanning, pairing;  /* pairing: the nearby child DonglePair named, or -1 */
} plus_t;
typedef struct { int receiver, child, action; uint64_t due; uint8_t cmd, len, data[40]; } event_t;
typedef struct { const char *path; uint32_t size; char version[9]; } ota_info_t;      /* SytemexOtaFirmwareInfo */
typedef struct { const char *path; void (*progress)(uint8_t); } ota_update_t;         /* SytemexOtaUpdate */

/* The EAHP commands every device answers besides those of its settings. */
static const uint16_t operations[] = { 0x0001, 0x0103, 0x0104, 0x0A01, 0x1103, 0x1104, 0x1801, 0x1802, 0x1803 };

static char table_text[TABLE_BYTES];
static plus_t plus[PLUS];
static int plus_count;
static struct { uint32_t id; int device; } plus_links[PLUS_LINKS];
static uint32_t next_link = 1;
static event_t events[EVENTS];
static int event_head, event_count, delivering = -1;
static uint64_t event_last;
static pthread_t deliverer;
static int deliverer_started;

static uint16_t u16(const uint8_t *p) { return (uint16_t)(p[0] | p[1] << 8); }
static void put16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)v; p[1] = (uint8_t)(v >> 8); }
static uint64_t now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000ull + t.tv_nsec / 1000000; }

/* The setting (cmd, index) of a list, or with create a new empty one; NULL if none. */
static setting_t *setting(setting_t *list, int *count, uint16_t cmd, uint16_t index, int create)
{
    for (int i = 0; i < *count; i++)
        if (list[i].cmd == cmd && list[i].index == index) return &list[i];
    if (!create || *count == SETTINGS) return NULL;
    list[*count] = (setting_t){ cmd, index, 0, { 0 } };
    return &list[(*count)++];
}

static void drop(plus_t *d, setting_t *s)
{
    memmove(s, s + 1, (size_t)(d->settings + --d->count - s) * sizeof *s);
}

/* The 7-byte event-operation record of a physical input in a profile's list, or NULL. */
static uint8_t *record(setting_t *s, uint8_t input)
{
    for (int i = 0; s && i + 7 <= s->len; i += 7)
        if (s->data[i] == input) return s->data + i;
    return NULL;
}

/* One table row: kind, path, product code, VID, PID, revision, FW, MAC, name, settings CMD[.INDEX]=HEX. */
static void parse_row(char *line)
{
    static const char *kinds[] = { "mouse", "receiver", "paired", "nearby" };
    char *field[9 + SETTINGS], *end;
    int n = 0;
    plus_t *d = &plus[plus_count];
    line[strcspn(line, "\r")] = 0;
    for (char *f = line; f && n < 9 + SETTINGS; f = (f = strchr(f, '\t')) ? (*f = 0, f + 1) : NULL) field[n++] = f;
    if (n < 9) return;
    memset(d, 0, sizeof *d);
    for (d->kind = 0; d->kind < 4 && strcmp(field[0], kinds[d->kind]); d->kind++) {}
    for (d->receiver = plus_count - 1; d->receiver >= 0 && plus[d->receiver].kind != RECEIVER; d->receiver--) {}
    if (d->kind == 4 || (d->kind >= PAIRED && d->receiver < 0)) return;
    if (d->kind < PAIRED) d->receiver = -1;
    d->connected = d->kind == PAIRED;
    d->pairing = -1;
    for (int i = 0; field[1][i] && i < PATH_CHARS - 1; i++) d->path[i] = (uint8_t)field[1][i];
    d->product = (uint16_t)strtoul(field[2], NULL, 10);
    d->vid = (uint16_t)strtoul(field[3], NULL, 16);
    d->pid = (uint16_t)strtoul(field[4], NULL, 16);
    d->rev = (uint16_t)strtoul(field[5], NULL, 16);
    sscanf(field[6], "%hhu.%hhu.%hhu", &d->fw[0], &d->fw[1], &d->fw[2]);
    for (int i = 0; i < 6 && strlen(field[7]) == 12; i++) sscanf(field[7] + 2 * i, "%2hhx", &d->mac[i]);
    setting_t *s = setting(d->settings, &d->count, 0x0901, 0, 1);   /* the name, UTF-16 with its NUL */
    for (int i = 0; field[8][i] && s->len + 4 <= VALUE; i++) s->data[(s->len += 2) - 2] = (uint8_t)field[8][i];
    s->len += 2;
    for (int k = 9; k < n; k++) {
        uint16_t cmd = (uint16_t)strtoul(field[k], &end, 16), index = 0;
        if (*end == '.') index = (uint16_t)strtoul(end + 1, &end, 16);
        if (*end++ != '=' || !(s = setting(d->settings, &d->count, cmd, index, 1))) continue;
        for (s->len = 0; end[0] && end[1] && s->len < VALUE; end += 2) sscanf(end, "%2hhx", &s->data[s->len++]);
    }
    memcpy(d->table, d->settings, sizeof d->table);
    d->table_count = d->count;
    plus_count++;
}

/* Reads the table; when its text changed, every device starts again from it and their links are gone. */
static void load_table(void)
{
    static char text[TABLE_BYTES];
    FILE *file = fopen(TABLE, "r");
    size_t n = file ? fread(text, 1, sizeof text - 1, file) : 0;
    char *save = NULL;
    if (file) fclose(file);
    text[n] = 0;
    if (!strcmp(text, table_text)) return;
    strcpy(table_text, text);
    plus_count = event_count = 0;
    event_last = 0;
    memset(plus_links, 0, sizeof plus_links);
    for (char *line = strtok_r(text, "\n", &save); line && plus_count < PLUS; line = strtok_r(NULL, "\n", &save)) parse_row(line);
}

/* The child of a receiver with this MAC and kind, or NULL. */
static plus_t *child(int receiver, const uint8_t *mac, int kind)
{
    for (int i = 0; i < plus_count; i++)
        if (plus[i].receiver == receiver && plus[i].kind == kind && !memcmp(plus[i].mac, mac, 6)) return &plus[i];
    return NULL;
}

/* Delivers the queued protocol events in order, each when it is due and its receiver is monitored. */
static void *deliver(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&lock);
    for (;;) {
        event_t e = events[event_head];
        if (!event_count || e.due > now_ms() || !plus[e.receiver].monitoring || !plus[e.receiver].callback) {
            pthread_mutex_unlock(&lock);
            usleep(5000);
            pthread_mutex_lock(&lock);
            continue;
        }
        event_head = (event_head + 1) % EVENTS;
        event_count--;
        if (e.action == PAIR) { plus[e.child].kind = PAIRED; plus[e.receiver].pairing = -1; }
        if (e.action == CONNECT) plus[e.child].connected = 1;
        protocol_event callback = plus[e.receiver].callback;
        delivering = e.receiver;
        pthread_mutex_unlock(&lock);
        callback(0, e.len, e.cmd, e.data);
        pthread_mutex_lock(&lock);
        delivering = -1;
    }
    return NULL;
}

/* Queues a protocol event of a receiver, delay ms after the one queued before it. */
static void queue(int receiver, int child, int action, uint32_t delay, uint8_t cmd, const uint8_t *data, uint8_t len)
{
    event_t *e;
    if (event_count == EVENTS) return;
    if (!deliverer_started) deliverer_started = !pthread_create(&deliverer, NULL, deliver, NULL) && !pthread_detach(deliverer);
    event_last = (event_last > now_ms() ? event_last : now_ms()) + delay;
    e = &events[(event_head + event_count++) % EVENTS];
    *e = (event_t){ receiver, child, action, event_last, cmd, len, { 0 } };
    memcpy(e->data, data, len);
}

/* Answers an EAHP read; status and reply. */
static int32_t answer(plus_t *d, uint16_t cmd, uint16_t index, uint8_t request, uint8_t *out, uint16_t *n)
{
    setting_t *s;
    switch (cmd) {
    case 0x0103:    /* EahpCsCPortDeviceIdentifier */
        put16(out, d->vid); put16(out + 2, d->pid); put16(out + 4, d->rev);
        memcpy(out + 6, d->fw, 3); memcpy(out + 9, d->mac, 6); out[15] = 0;
        *n = 16;
        return Success;
    case 0x0104:    /* the commands it answers */
        for (size_t i = 0; i < sizeof operations / 2; i++) put16(out + (*n += 2) - 2, operations[i]);
        for (int i = 0; i < d->count; i++) {
            int listed = 0;
            for (int k = 0; k < *n; k += 2) listed |= u16(out + k) == d->settings[i].cmd;
            if (!listed) put16(out + (*n += 2) - 2, d->settings[i].cmd);
        }
        return Success;
    case 0x1101:    /* AllProfiles: the event operations of every profile */
        if (request != 3) break;
        for (int i = 0; i < d->count; i++)
            if (d->settings[i].cmd == 0x1101 && *n + d->settings[i].len <= 4 * VALUE) {
                memcpy(out + *n, d->settings[i].data, d->settings[i].len);
                *n += d->settings[i].len;
            }
        return Success;
    }
    if (!(s = setting(d->settings, &d->count, cmd, index, 0))) return InvalidId;
    memcpy(out, s->data, s->len);
    *n = s->len;
    return Success;
}

/* Carries out an EAHP write made under the device's session; status and reply. */
static int32_t store(plus_t *d, uint16_t cmd, uint16_t index, const uint8_t *frame, const uint8_t *in, uint16_t len, uint8_t *out, uint16_t *n)
{
    setting_t *s, *list, *t;
    uint8_t *r;
    uint16_t id = 0x8001;
    switch (cmd) {
    case 0x0A01:    /* reset: the table's settings again */
        memcpy(d->settings, d->table, sizeof d->table);
        d->count = d->table_count;
        return Success;
    case 0x1801:    /* add a custom function: 2 bytes, data size, name size, data, name; reply its new id */
        if (len < 6 || 6 + u16(in + 2) + u16(in + 4) != len) return InvalidParameter;
        while (setting(d->settings, &d->count, 0x1002, id, 0)) id++;
        if (!(list = setting(d->settings, &d->count, 0x1001, 0, 1)) || list->len + 2 > VALUE || !(s = setting(d->settings, &d->count, 0x1002, id, 1)))
            return BufferShortage;
        put16(s->data, id);
        memcpy(s->data + 2, in + 2, len - 2);
        s->len = len;
        put16(list->data + (list->len += 2) - 2, id);
        put16(out, id);
        *n = 2;
        return Success;
    case 0x1802:    /* change it: data size, name size, data, name */
        if (!(s = setting(d->settings, &d->count, 0x1002, index, 0)) || len < 4 || 4 + u16(in) + u16(in + 2) != len || len + 2 > VALUE)
            return InvalidParameter;
        memcpy(s->data + 2, in, len);
        s->len = len + 2;
        return Success;
    case 0x1803:    /* delete it */
        if (!(s = setting(d->settings, &d->count, 0x1002, index, 0))) return InvalidParameter;
        drop(d, s);
        list = setting(d->settings, &d->count, 0x1001, 0, 0);
        for (int i = 0; list && i + 2 <= list->len; i += 2)
            if (u16(list->data + i) == index) { memmove(list->data + i, list->data + i + 2, list->len - i - 2); list->len -= 2; break; }
        return Success;
    case 0x1103:    /* one event-operation record of a profile */
        if (len != 7) return InvalidParameter;
        if (!(s = setting(d->settings, &d->count, 0x1101, index, 1))) return BufferShortage;
        if (!(r = record(s, in[0]))) {
            if (s->len + 7 > VALUE) return BufferShortage;
            r = s->data + (s->len += 7) - 7;
        }
        memcpy(r, in, 7);
        return Success;
    case 0x1104:    /* the table's event operations again: of one input (ProfileId) or of the profile */
        if (!(s = setting(d->settings, &d->count, 0x1101, index, 1))) return BufferShortage;
        t = setting(d->table, &d->table_count, 0x1101, index, 0);
        if (frame[9] != 2 || len != 1) { s->len = t ? t->len : 0; memcpy(s->data, t ? t->data : s->data, s->len); return Success; }
        if ((r = record(s, in[0]))) { memmove(r, r + 7, (size_t)(s->data + s->len - r - 7)); s->len -= 7; }
        if ((r = record(t, in[0]))) { memcpy(s->data + s->len, r, 7); s->len += 7; }
        return Success;
    }
    if (!(s = setting(d->settings, &d->count, cmd, index, 1))) return BufferShortage;
    if (frame[8] == 1) { s->len = 0; return Success; }   /* Size: a value sent in chunks begins */
    if (frame[8] != 2) s->len = 0;                       /* anything but a chunk replaces the value */
    if (s->len + len > VALUE) return BufferShortage;
    memcpy(s->data + s->len, in, len);
    s->len += len;
    return Success;
}

/* Answers one EAHP request frame and writes the reply over it: int status, ushort length, payload. */
static int32_t eahp(plus_t *d, uint8_t *frame, uint32_t len)
{
    uint8_t in[VALUE], out[4 * VALUE];
    uint16_t cmd = u16(frame), in_len = u16(frame + 31), n = 0;
    uint16_t index = (uint16_t)(frame[10] + frame[11] + u16(frame + 12) + frame[16]);  /* profile, connection, function, definition */
    uint32_t session;
    int32_t status = Success;
    int listed = 0;
    if (in_len > VALUE || (uint32_t)(FRAME + in_len) > len) return InvalidParameter;
    memcpy(&session, frame + 4, 4);
    memcpy(in, frame + FRAME, in_len);
    for (size_t i = 0; i < sizeof operations / 2; i++) listed |= operations[i] == cmd;
    for (int i = 0; i < d->count; i++) listed |= d->settings[i].cmd == cmd;
    if (cmd == 0x0001 && frame[2]) d->session = session;
    else if (cmd == 0x0001) { memcpy(out, &d->session, 4); n = 4; }
    else if (!listed) status = InvalidId;
    else if (frame[2] && (!session || session != d->session)) status = InvalidStatus;   /* a write under another session */
    else if (frame[2]) status = store(d, cmd, index, frame, in, in_len, out, &n);
    else status = answer(d, cmd, index, frame[9], out, &n);
    if (!status && n > len - 6) status = BufferShortage;
    memset(frame, 0, len);
    memcpy(frame, &status, 4);
    if (!status) { put16(frame + 4, n); memcpy(frame + 6, out, n); }
    return Success;
}

/* A firmware file's size and the version text of its first line; 0 if it cannot be read. */
static int firmware(const char *path, uint32_t *size, char version[9], uint8_t fw[3])
{
    char line[16] = "";
    FILE *file = path ? fopen(path, "rb") : NULL;
    if (!file) return 0;
    if (!fgets(line, sizeof line, file)) line[0] = 0;
    fseek(file, 0, SEEK_END);
    *size = (uint32_t)ftell(file);
    fclose(file);
    line[strcspn(line, "\r\n")] = 0;
    memcpy(version, line, 9);
    return sscanf(line, "%hhu.%hhu.%hhu", &fw[0], &fw[1], &fw[2]) == 3;
}

/* The dongle commands of a receiver. */
static int32_t dongle(plus_t *r, uint32_t link, uint32_t fn, uint8_t *data, uint32_t len)
{
    int index = (int)(r - plus), count = 0;
    uint8_t event[40] = { 0 }, n;
    uint32_t pin;
    plus_t *c;
    setting_t *name;
    if (fn != 0x3000 && fn != 0x3007 && fn != 0x3008 && !data) return InvalidParameter;
    switch (fn) {
    case 0x3006:    /* the protocol-event callback: data holds its pointer */
        if (len < sizeof r->callback) return InvalidParameter;
        memcpy(&r->callback, data, sizeof r->callback);
        r->callback_link = link;
        return Success;
    case 0x3007: r->monitoring = 1; return Success;
    case 0x3008: r->monitoring = 0; return Success;
    case 0x300C:
        if (len < 6) return BufferShortage;
        memcpy(data, r->mac, 6);
        return Success;
    case 0x300D:    /* paired children */
    case 0x300E:    /* in: index; out: after it vid, pid, MAC, address type */
        if (len < (fn == 0x300D ? 1u : 12u)) return BufferShortage;
        for (int i = 0; i < plus_count; i++) {
            if (plus[i].receiver != index || plus[i].kind != PAIRED) continue;
            if (fn == 0x300E && count == data[0]) {
                put16(data + 1, plus[i].vid); put16(data + 3, plus[i].pid); memcpy(data + 5, plus[i].mac, 6); data[11] = 0;
                return Success;
            }
            count++;
        }
        if (fn == 0x300E) return InvalidParameter;
        data[0] = (uint8_t)count;
        return Success;
    case 0x300F:    /* in: address type, MAC; out: connected */
        if (len < 8) return BufferShortage;
        data[7] = (c = child(index, data + 1, PAIRED)) && c->connected;
        return Success;
    case 0x3000:    /* scan: each nearby child's advertisement, its name and mouse appearance */
        r->scanning = 1;
        for (int i = 0; i < plus_count; i++) {
            if (plus[i].receiver != index || plus[i].kind != NEARBY) continue;
            name = setting(plus[i].settings, &plus[i].count, 0x0901, 0, 0);
            memcpy(event, plus[i].mac, 6);
            for (n = 8; name && n - 8 < 20 && 2 * (n - 8) < name->len && name->data[2 * (n - 8)]; n++) event[n] = name->data[2 * (n - 8)];
            event[6] = (uint8_t)(n - 7);
            event[7] = 0x09;
            memcpy(event + n, (uint8_t[]){ 3, 0x19, 0xC2, 0x03 }, 4);
            queue(index, -1, NONE, 0, 0x05, event, (uint8_t)(n + 4));
        }
        return Success;
    case 0x3002:    /* pair with a device of the scan */
        if (len < 6 || !r->scanning || !(c = child(index, data, NEARBY))) return InvalidParameter;
        r->scanning = 0;
        r->pairing = (int)(c - plus);
        memcpy(event + 1, c->mac, 6);
        queue(index, -1, NONE, 0, 0x0C, event, 7);
        return Success;
    case 0x3004:    /* in: address type, MAC; out: after them the PIN, which the user then enters on the mouse */
        if (len < 11 || r->pairing < 0 || memcmp(plus[r->pairing].mac, data + 1, 6)) return InvalidParameter;
        pin = 1 + (uint32_t)rand() % 0xFFF;
        memcpy(data + 7, &pin, 4);
        for (int i = 0; i < 12; i++) queue(index, -1, NONE, i ? 10 : 100, 0x11, event, 1);
        queue(index, -1, NONE, 500, 0x13, event, 1);
        queue(index, r->pairing, PAIR, 0, 0x0D, event, 1);
        memcpy(event + 1, plus[r->pairing].mac, 6);
        queue(index, r->pairing, CONNECT, 0, 0x0F, event, 8);
        return Success;
    case 0x3003:    /* forget a paired child: in address type, MAC */
        if (len < 7 || !(c = child(index, data + 1, PAIRED))) return InvalidParameter;
        c->kind = NEARBY;
        if (c->connected) {
            c->connected = 0;
            memcpy(event + 1, c->mac, 6);
            event[7] = 0x16;    /* terminated by the local host */
            queue(index, -1, NONE, 0, 0x07, event, 8);
        }
        return Success;
    }
    return InvalidId;
}

static int32_t plus_operate(plus_t *d, uint32_t link, uint32_t fn, uint8_t *data, uint32_t len)
{
    char text[31] = "";
    ota_info_t *info = (ota_info_t *)data;
    ota_update_t *update = (ota_update_t *)data;
    uint32_t size = 0, sent = 0;
    plus_t *target = d;
    switch (fn) {
    case 0x1000:
        if (!data || len < FRAME) return InvalidParameter;
        if (d->kind == RECEIVER && (!(target = child((int)(d - plus), data + 25, PAIRED)) || !target->connected)) return CtlSendFailed;
        return eahp(target, data, len);
    case 0x2000:    /* SytemexDeviceInformation: the FW version as text */
        if (!data) return InvalidParameter;
        snprintf(text, sizeof text, "V%u.%u.%u", d->fw[0], d->fw[1], d->fw[2]);
        memcpy(data, text, len < 30 ? len : 30);
        return Success;
    case 0x2001:
        if (!data || len < sizeof *info) return InvalidParameter;
        return firmware(info->path, &info->size, info->version, (uint8_t[3]){ 0 }) ? Success : OtaDataUncomplete;
    case 0x2002:    /* the file goes over in 64-byte blocks, then the device runs its version */
        if (!data || len < sizeof *update) return InvalidParameter;
        if (!firmware(update->path, &size, text, d->fw)) return OtaDataUncomplete;
        while (sent < size) {
            sent += size - sent < 64 ? size - sent : 64;
            if (update->progress) update->progress((uint8_t)(sent * 100ull / size));
        }
        return Success;
    }
    return d->kind == RECEIVER ? dongle(d, link, fn, data, len) : InvalidId;
}

static plus_t *linked(uint32_t id)
{
    for (int i = 0; i < PLUS_LINKS; i++)
        if (id && plus_links[i].id == id) return &plus[plus_links[i].device];
    return NULL;
}

static ShortBindInformation open_link(const uint16_t *path, uint16_t product)
{
    size_t n = length(path);
    load_table();
    for (int i = 0; n < PATH_CHARS && i < plus_count; i++) {
        if (plus[i].kind > RECEIVER || plus[i].product != product || memcmp(plus[i].path, path, (n + 1) * 2)) continue;
        for (int k = 0; k < PLUS_LINKS; k++) {
            if (plus_links[k].id) continue;
            plus_links[k].id = next_link++;
            plus_links[k].device = i;
            return (ShortBindInformation){ BRIDGE_E_HID, plus_links[k].id };
        }
    }
    return (ShortBindInformation){ 0, 0 };
}

/* Closes a link; a receiver's callback given on it is dropped with its undelivered events. */
static int close_link(uint32_t id)
{
    plus_t *d = linked(id);
    int index, kept = 0;
    if (!d) return 0;
    for (int i = 0; i < PLUS_LINKS; i++) if (plus_links[i].id == id) plus_links[i].id = 0;
    index = (int)(d - plus);
    if (d->kind != RECEIVER || d->callback_link != id) return 1;
    d->callback = NULL;
    d->monitoring = d->scanning = 0;
    d->pairing = -1;
    for (int i = 0; i < event_count; i++) {
        event_t e = events[(event_head + i) % EVENTS];
        if (e.receiver != index) events[(event_head + kept++) % EVENTS] = e;
    }
    event_count = kept;
    while (delivering == index && !pthread_equal(pthread_self(), deliverer)) {
        pthread_mutex_unlock(&lock);
        usleep(1000);
        pthread_mutex_lock(&lock);
    }
    return 1;
}

ShortBindInformation g_initialize_link(void *device, uint8_t report_id, uint16_t vendor)
{
    ShortBindInformation info = { 0, 0 };   /* TransmissionType.Unknown: no such device */
    (void)report_id;
    pthread_mutex_lock(&lock);
    if (device) info = open_link(device, vendor);
    else if (vendor == AGENT) { links++; info.type = AGENT; }
    pthread_mutex_unlock(&lock);
    return info;
}

int32_t g_destroy_link(uint32_t transmission_id)
{
    int32_t destroyed;
    pthread_mutex_lock(&lock);
    destroyed = transmission_id ? close_link(transmission_id) : links > 0;
    if (!transmission_id && destroyed) links--;
    pthread_mutex_unlock(&lock);
    return destroyed;
}

int32_t operate_cmd(const uint16_t *path, uint32_t transmission_id, uint32_t id, void *data, uint32_t len)
{
    int32_t result = TransmissionIdNotAvailable;
    plus_t *d;
    pthread_mutex_lock(&lock);
    if (links > 0 && transmission_id == 0) result = operate(path, id, data, len);
    else if ((d = linked(transmission_id))) result = plus_operate(d, transmission_id, id, data, len);
    pthread_mutex_unlock(&lock);
    return result;
}

static int32_t give(uint8_t *out, uint32_t len, const void *src, uint32_t n)
{
    if (n > len) n = len;
    memcpy(out, src, n);
    return (int32_t)n;
}

/*
 * Test read-back: copies what the driver holds for (path, command, key) into out and returns the
 * byte count, or -1 when it holds nothing. 0xF003 handle set, 0xF007 started (1 byte each), 0xF005
 * the hardware config of usage key, 0xF006 the MAPP_CONFIG, 0xF00C the MAPP_CONFIG_BRIDGE of the
 * key-th bridge entry, 0xF013 the dynamic-enumeration flag, 0xF001 the last len bytes of macro
 * entries.
 */
int32_t sent_data(const uint16_t *path, uint32_t id, uint32_t key, uint8_t *out, uint32_t len)
{
    int32_t n = -1;
    uint32_t size;
    uint8_t flag;
    device_t *d;
    pthread_mutex_lock(&lock);
    d = device(path, 0);
    switch (id) {
    case 0xF001:
        size = len / ENTRY * ENTRY < macro_bytes ? len / ENTRY * ENTRY : macro_bytes;
        n = give(out, size, macros + macro_bytes - size, size);
        break;
    case 0xF003: flag = d != NULL; n = give(out, len, &flag, 1); break;
    case 0xF007: flag = d && d->started; n = give(out, len, &flag, 1); break;
    case 0xF013: n = give(out, len, &dynamic_enumeration, 1); break;
    case 0xF005:
        for (int k = 0; d && k < 3; k++)
            if (kinds[k].usage == key && d->hw_size[k]) n = give(out, len, d->hw[k], d->hw_size[k]);
        break;
    case 0xF006: if (d && d->has_config) n = give(out, len, d->config, CONFIG); break;
    case 0xF00C:
        if (d && key < BRIDGES && d->bridges[key].has_config) {
            n = give(out, len, d->bridges[key].mac, 6);
            if (n == 6) n += give(out + 6, len - 6, d->bridges[key].config, CONFIG);
        }
        break;
    }
    pthread_mutex_unlock(&lock);
    return n;
}
