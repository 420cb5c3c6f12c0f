/*
 * Stand-in for the vendor's SytemexAgentService.dll, the user-mode agent of the vendor's HID filter
 * driver that 010 MappDriver/FunctionInstaller reaches through three Cdecl exports (NativeMethods.cs):
 * g_initialize_link, g_destroy_link and operate_cmd. No filter driver exists here, so this library
 * keeps the driver's state itself: the open link, per filter path whether the handle is set and the
 * filter started, the last hardware config per usage, the last MAPP_CONFIG, the bridge configs per
 * MAC with their active flags, the dynamic-enumeration flag and the macro entries sent. Each command
 * is answered from that state with an ElApiErrorCode (NativeMethods.2.cs). Only the agent link
 * (product code 0xFF01, no device) is served; any other product code or device gets transmission
 * type Unknown and no link ("no such device"), and commands on an id not handed out get
 * TransmissionIdNotAvailable. sent_data lets tests read back what the driver was given. Built for
 * Linux by the test project; on Windows the real DLL is used. Paths arrive as UTF-16 (LPWStr).
 */
#include <stdint.h>
#include <string.h>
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

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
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

ShortBindInformation g_initialize_link(void *device, uint8_t report_id, uint16_t vendor)
{
    ShortBindInformation info = { 0, 0 };   /* TransmissionType.Unknown: no such device */
    (void)report_id;
    if (device || vendor != AGENT) return info;
    pthread_mutex_lock(&lock);
    links++;
    pthread_mutex_unlock(&lock);
    info.type = AGENT;
    return info;
}

int32_t g_destroy_link(uint32_t transmission_id)
{
    int32_t destroyed;
    pthread_mutex_lock(&lock);
    destroyed = transmission_id == 0 && links > 0;
    if (destroyed) links--;
    pthread_mutex_unlock(&lock);
    return destroyed;
}

int32_t operate_cmd(const uint16_t *path, uint32_t transmission_id, uint32_t id, void *data, uint32_t len)
{
    int32_t result = TransmissionIdNotAvailable;
    pthread_mutex_lock(&lock);
    if (links > 0 && transmission_id == 0) result = operate(path, id, data, len);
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
