/*
 * Stand-in for the vendor's HardwareService.dll, the firmware API of the Pro series mice and their
 * G1000 receiver, which 020 ValreDex/ApiFunction loads with LoadLibrary/GetProcAddress (off Windows
 * through stubs/kernel32) and calls with the C calling convention (ValreDex/ApiDelegate.cs, layouts
 * in ValreDex/StructDefinition.cs and the parsers of DeviceControl/HardwareService.cs). It is no
 * device: it plays the devices listed in hardwareservice_devices.txt in the working directory, one
 * a line, tab-separated:
 *   kind (mouse or receiver), path, port, vid, pid, rev (hex), serial (12 hex digits),
 *   FW version (a.b.c), name, and for a mouse: CPI values (comma-separated), temporary CPI,
 *   report-rate code, connector slots (HardwareConnectorNameAlias numbers, comma-separated).
 * A mouse with port 0 is on USB at its own path (link OnBoardMouse); a mouse with port N is paired
 * on port N (1-based) of the receiver at that path (link DonglePairedDeviceN); a receiver's port
 * column is its number of ports. A row is read when its device is first asked for; from then on
 * the device's state lives here: the user profiles (profile names, active list, button bindings,
 * macros, CPI lists, report rate, connector slots), flags, mode, temporary (volatile) config, FW
 * version and checksum, the receiver's port pairings. Every answer comes from that state: what a
 * db_edit_* call wrote is what the next read returns, clear_user_profiles restores the row's
 * values, a receiver forgets or pairs mice (a forgotten mouse stays in range and pairs again on the
 * next pairing run), ota_update reads the file, reports progress and moves the version. Links are
 * numbered from 1; db_* calls need db_initialize on their link. Built for Linux by the test
 * project; on Windows the real DLL is used. Paths and names arrive as UTF-16.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <pthread.h>

#define TEXT 512
#define DEVICES 32
#define LINKS 128
#define NAME 64                  /* UTF-16 characters of a name field, NUL included */
#define PROFILES 3
#define BUTTONS 12
#define CPIS 8
#define SLOTS 8
#define PRESETS 0x44             /* MacroFunction PresetButton1 (1) .. PresetPairing (0x44) */
#define CUSTOMS 13               /* MacroFunction ProfileButton1 (0x3E9) .. ProfileCpiTemp (0x3F5) */
#define MACROS (PRESETS + PROFILES * CUSTOMS)
#define COMMAND 64
#define MACRO_FIXED 141          /* size, key id, function, name (128), macro id, action, command size */

enum { MOUSE, PAIRED, RECEIVER };
enum { LINK_NONE, LINK_FEATURE = 2 };              /* any type but DeviceIo (1) is a usable link */
enum { ONBOARD_MOUSE = 1, DONGLE, PAIRED_DEVICE1 };  /* LinkNo */
enum { CATEGORY_PRESS = 2 };                        /* HardwareButtonCategory other than Invalid/MouseLongPress */
enum { CONTINUOUS_ON_PRESSING = 2 };                /* MacroBehavior */
enum { SINGLE_24GHZTC = 2 };                        /* PairingDeviceType */

typedef struct __attribute__((packed)) { int32_t type; uint64_t id; } BindInformation;
typedef struct __attribute__((packed)) {
    uint16_t name[NAME];
    uint16_t vendor_id, product_id, revision;
    uint8_t serial[6], fw[3];
    uint8_t method, selected_method, selected_no;   /* DeviceConnectionState */
    uint8_t battery_level, charge_level;
    uint8_t physical_type;
} SytemexDeviceInformation;
typedef struct __attribute__((packed)) { uint8_t version[5]; uint32_t checksum; } ret_fw_info_get;
typedef struct __attribute__((packed)) { uint8_t name, category; uint16_t macro_id; uint8_t action; } SytemexButtonFunction;
typedef void (*UpdateStatusCallback)(uint8_t percentage);

typedef struct { uint8_t profile; uint16_t key, function, macro_id; uint8_t action; uint32_t size; uint8_t command[COMMAND]; } macro_t;
typedef struct {
    uint16_t names[PROFILES][NAME];
    uint8_t active[PROFILES], active_count;
    SytemexButtonFunction buttons[PROFILES][BUTTONS];
    macro_t macros[MACROS];      /* macro profile 1 is Preset, 2..4 are Profile1..Profile3 */
    uint16_t cpi[PROFILES][CPIS], cpi_count[PROFILES];
    uint16_t rate;
    uint8_t slots[SLOTS], slot_count;
} profiles_t;
typedef struct {
    int used, kind, port;        /* PAIRED: port 1.., 0 when forgotten; RECEIVER: port count */
    char path[TEXT];
    SytemexDeviceInformation info;
    profiles_t user, factory;
    uint8_t flags[256], mode;
    uint16_t temp[256];
    ret_fw_info_get fw;
    int pairing, pairing_port;   /* RECEIVER: a pairing run and its port (1-based) */
} device_t;
typedef struct { int used, device, db; uint64_t id; } link_t;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static device_t devices[DEVICES];
static link_t links[LINKS];
static uint64_t last_id;

/* The preset each button (HardwareButtonNameAlias order) is bound to out of the factory. */
static const uint16_t button_presets[BUTTONS] = { 0x01, 0x02, 0x03, 0x04, 0x07, 0x09, 0x0A, 0x0B, 0x10, 0x11, 0x0C, 0x0D };

static void narrow(const uint16_t *wide, char *text)
{
    size_t n = 0;
    while (wide && wide[n] && n < TEXT - 1) { text[n] = (char)wide[n]; n++; }
    text[n] = 0;
}

static void widen(const char *text, uint16_t *wide)
{
    size_t n = 0;
    while (text[n] && n < NAME - 1) { wide[n] = (uint8_t)text[n]; n++; }
    memset(wide + n, 0, (NAME - n) * 2);
}

/* Comma-separated numbers into values; returns how many (at most max). */
static int list(const char *text, unsigned *values, int max)
{
    int n = 0;
    while (n < max && *text) {
        char *end;
        values[n++] = (unsigned)strtoul(text, &end, 10);
        text = *end == ',' ? end + 1 : "";
    }
    return n;
}

static void cpi_temp_command(macro_t *m, uint16_t cpi)
{
    /* hold layout: set the CPI config (id 1) to cpi/100, run basic macro 1, revert, end */
    const uint8_t command[13] = { 10, 1, 0, (uint8_t)(cpi / 100), (uint8_t)(cpi / 100 >> 8), 3, 1, 1, 0, 11, 1, 0, 0 };
    memcpy(m->command, command, sizeof command);
    m->size = sizeof command;
}

static void factory(profiles_t *p, char **f)
{
    unsigned values[CPIS > SLOTS ? CPIS : SLOTS];
    int n = 0, count;
    char name[16];
    memset(p, 0, sizeof *p);
    p->active[0] = 1;
    p->active_count = 1;
    for (uint16_t i = 1; i <= PRESETS; i++)
        p->macros[n++] = (macro_t){ 1, i, i, i, CONTINUOUS_ON_PRESSING, 0, { 0 } };
    count = list(f[9], values, CPIS);
    for (int k = 0; k < PROFILES; k++) {
        snprintf(name, sizeof name, "Profile %d", k + 1);
        widen(name, p->names[k]);
        for (int b = 0; b < BUTTONS; b++)
            p->buttons[k][b] = (SytemexButtonFunction){ (uint8_t)b, CATEGORY_PRESS, button_presets[b], CONTINUOUS_ON_PRESSING };
        for (int c = 0; c < CUSTOMS; c++) {
            p->macros[n] = (macro_t){ (uint8_t)(k + 2), (uint16_t)(c + 1), (uint16_t)(0x3E9 + c),
                                      (uint16_t)(0x100 * (k + 1) + c + 1), CONTINUOUS_ON_PRESSING, 0, { 0 } };
            if (c == CUSTOMS - 1) cpi_temp_command(&p->macros[n], (uint16_t)atoi(f[10]));
            n++;
        }
        for (int i = 0; i < count; i++) p->cpi[k][i] = (uint16_t)values[i];
        p->cpi_count[k] = (uint16_t)count;
    }
    p->rate = (uint16_t)atoi(f[11]);
    p->slot_count = (uint8_t)list(f[12], values, SLOTS);
    for (int i = 0; i < p->slot_count; i++) p->slots[i] = (uint8_t)values[i];
}

static device_t *find(const char *path, const uint8_t *serial)
{
    for (int i = 0; i < DEVICES; i++)
        if (devices[i].used && !strcasecmp(devices[i].path, path) && !memcmp(devices[i].info.serial, serial, 6)) return &devices[i];
    return NULL;
}

/* Plugs in the table's devices not seen yet. */
static void load(void)
{
    FILE *file = fopen("hardwareservice_devices.txt", "r");
    char line[2048], *f[13];
    uint8_t serial[6];
    uint16_t name[NAME];
    if (!file) return;
    while (fgets(line, sizeof line, file)) {
        int n = 0;
        device_t *d = NULL;
        line[strcspn(line, "\r\n")] = 0;
        for (char *rest = line; n < 13 && rest;) f[n++] = strsep(&rest, "\t");
        if (n < 9) continue;
        for (int i = 0; i < 6; i++) sscanf(f[6] + 2 * i, "%2hhx", &serial[i]);
        if (find(f[1], serial)) continue;
        for (int i = 0; i < DEVICES && !d; i++) if (!devices[i].used) d = &devices[i];
        if (!d) break;
        memset(d, 0, sizeof *d);
        d->used = 1;
        d->kind = !strcmp(f[0], "receiver") ? RECEIVER : atoi(f[2]) ? PAIRED : MOUSE;
        d->port = atoi(f[2]);
        snprintf(d->path, TEXT, "%s", f[1]);
        widen(f[8], name);
        memcpy(d->info.name, name, sizeof name);
        d->info.vendor_id = (uint16_t)strtoul(f[3], NULL, 16);
        d->info.product_id = (uint16_t)strtoul(f[4], NULL, 16);
        d->info.revision = (uint16_t)strtoul(f[5], NULL, 16);
        memcpy(d->info.serial, serial, 6);
        sscanf(f[7], "%hhu.%hhu.%hhu", &d->info.fw[0], &d->info.fw[1], &d->info.fw[2]);
        /* Wired over USB (user choice USB 1), or DongleRf over a receiver (user choice dongle 2) */
        d->info.method = d->kind == PAIRED ? 2 : 1;
        d->info.selected_method = d->kind == PAIRED ? 1 : 0;
        d->info.selected_no = d->kind == PAIRED ? 2 : 1;
        if (d->kind != RECEIVER && n == 13) factory(&d->factory, f);
        d->user = d->factory;
    }
    fclose(file);
}

/* The device answering on this path and link number, or NULL. */
static device_t *at(const uint16_t *wide, uint8_t link_no)
{
    char path[TEXT];
    narrow(wide, path);
    load();
    for (int i = 0; i < DEVICES; i++) {
        device_t *d = &devices[i];
        if (!d->used || strcasecmp(d->path, path)) continue;
        if ((link_no == ONBOARD_MOUSE && d->kind == MOUSE) || (link_no == DONGLE && d->kind == RECEIVER)
            || (link_no >= PAIRED_DEVICE1 && d->kind == PAIRED && d->port == link_no - DONGLE)) return d;
    }
    return NULL;
}

static link_t *link_of(uint64_t id)
{
    for (int i = 0; i < LINKS; i++) if (links[i].used && links[i].id == id) return &links[i];
    return NULL;
}

/* The device of a link (its database opened when db is set), checked against the path if given. */
static device_t *linked(const uint16_t *wide, uint64_t id, int db)
{
    char path[TEXT];
    link_t *l = link_of(id);
    if (!l || (db && !l->db)) return NULL;
    narrow(wide, path);
    return !wide || !strcasecmp(devices[l->device].path, path) ? &devices[l->device] : NULL;
}

static device_t *mouse_db(const uint16_t *path, uint64_t id)
{
    device_t *d = linked(path, id, 1);
    return d && d->kind != RECEIVER ? d : NULL;
}

/* A pairing run ends when a mouse of this receiver that it forgot is in range: it takes the port. */
static void settle(device_t *r)
{
    if (!r->pairing) return;
    for (int i = 0; i < DEVICES; i++) {
        device_t *d = &devices[i];
        if (!d->used || d->kind != PAIRED || d->port || strcasecmp(d->path, r->path)) continue;
        for (int j = 0; j < DEVICES; j++)
            if (devices[j].used && devices[j].kind == PAIRED && devices[j].port == r->pairing_port && !strcasecmp(devices[j].path, r->path))
                devices[j].port = 0;
        d->port = r->pairing_port;
        r->pairing = 0;
        return;
    }
}

static macro_t *macro(profiles_t *p, uint16_t profile, uint16_t key)
{
    for (int i = 0; i < MACROS; i++) if (p->macros[i].profile == profile && (!key || p->macros[i].key == key)) return &p->macros[i];
    return NULL;
}

/* Profile list records: size, id, name length, UTF-16 name with its NUL. Returns the byte count. */
static int profile_list(uint8_t *out, const char *const *names, const uint16_t (*wide)[NAME], int count)
{
    int at = 0;
    for (int i = 0; i < count; i++) {
        uint16_t name[NAME], length = 0, head[3];
        if (names) widen(names[i], name); else memcpy(name, wide[i], sizeof name);
        while (name[length]) length++;
        head[0] = (uint16_t)(6 + (length + 1) * 2);
        head[1] = (uint16_t)(i + 1);
        head[2] = length;
        if (out) { memcpy(out + at, head, 6); memcpy(out + at + 6, name, (length + 1) * 2); }
        at += head[0];
    }
    return at;
}

static const char *const macro_profiles[4] = { "Preset", "Profile1", "Profile2", "Profile3" };
static const char *const button_profiles[PROFILES] = { "Buttons 1", "Buttons 2", "Buttons 3" };

/* Macro function list of one macro profile: count, then each function. Returns the byte count. */
static int macro_list(profiles_t *p, uint16_t profile, uint8_t *out, int *count)
{
    int at = 4;
    uint32_t n = 0;
    for (int i = 0; i < MACROS; i++) {
        macro_t *m = &p->macros[i];
        uint16_t size = (uint16_t)(MACRO_FIXED + m->size);
        if (m->profile != profile) continue;
        if (out) {
            memcpy(out + at, &size, 2);
            memcpy(out + at + 2, &m->key, 2);
            memcpy(out + at + 4, &m->function, 2);
            memset(out + at + 6, 0, 128);
            memcpy(out + at + 134, &m->macro_id, 2);
            out[at + 136] = m->action;
            memcpy(out + at + 137, &m->size, 4);
            memcpy(out + at + MACRO_FIXED, m->command, m->size);
        }
        at += size;
        n++;
    }
    if (out) memcpy(out, &n, 4);
    if (count) *count = (int)n;
    return at;
}

/* An export's body: run under the lock, answering result_ (failed unless the body sets it). */
#define LOCKED(type, failed, ...) { type result_ = failed; pthread_mutex_lock(&lock); __VA_ARGS__; pthread_mutex_unlock(&lock); return result_; }

BindInformation g_initialize_link(const uint16_t *path, uint8_t report_id, uint8_t link_no)
{
    BindInformation info = { LINK_NONE, 0 };
    (void)report_id;
    pthread_mutex_lock(&lock);
    device_t *d = at(path, link_no);
    for (int i = 0; d && i < LINKS; i++) {
        if (links[i].used) continue;
        links[i] = (link_t){ 1, (int)(d - devices), 0, ++last_id };
        info = (BindInformation){ LINK_FEATURE, last_id };
        break;
    }
    pthread_mutex_unlock(&lock);
    return info;
}

int32_t g_destroy_link(uint64_t id)
LOCKED(int32_t, 0, do { link_t *l = link_of(id); if (l) l->used = 0; result_ = l != NULL; } while (0))

int32_t db_initialize(const uint16_t *path, uint64_t id)
LOCKED(int32_t, 0, do { link_t *l = link_of(id); if (linked(path, id, 0) && devices[l->device].kind != RECEIVER) { l->db = 1; result_ = 1; } } while (0))

int32_t db_destroy(uint64_t id)
LOCKED(int32_t, 0, do { link_t *l = link_of(id); if (l && l->db) { l->db = 0; result_ = 1; } } while (0))

int32_t get_device_information(const uint16_t *path, uint8_t report_id, uint8_t link_no, SytemexDeviceInformation *out)
LOCKED(int32_t, 0, do { device_t *d = at(path, link_no); (void)report_id; if (d) { *out = d->info; result_ = 1; } else memset(out, 0, sizeof *out); } while (0))

int32_t get_device_flagged_config(const uint16_t *path, uint64_t id, uint8_t flag, uint8_t *value)
LOCKED(int32_t, 0, do { device_t *d = linked(path, id, 0); if (d) { *value = d->flags[flag]; result_ = 1; } } while (0))

int32_t set_device_flagged_config(const uint16_t *path, uint64_t id, uint8_t flag, uint8_t value)
LOCKED(int32_t, 0, do { device_t *d = linked(path, id, 0); if (d) { d->flags[flag] = value; result_ = 1; } } while (0))

/* 0: MA mode (pointer speed), 1: raw CPI */
int32_t set_device_mode(const uint16_t *path, uint64_t id, uint8_t mode)
LOCKED(int32_t, 0, do { device_t *d = linked(path, id, 0); if (d && d->kind != RECEIVER && mode <= 1) { d->mode = mode; result_ = 1; } } while (0))

int32_t set_device_temp_config(const uint16_t *path, uint64_t id, uint8_t config_id, uint16_t value)
LOCKED(int32_t, 0, do { device_t *d = linked(path, id, 0); if (d && d->kind != RECEIVER && config_id) { d->temp[config_id] = value; result_ = 1; } } while (0))

/* A reboot drops the temporary config. */
int32_t run_reboot(const uint16_t *path, uint64_t id)
LOCKED(int32_t, 0, do { device_t *d = linked(path, id, 0); if (d) { memset(d->temp, 0, sizeof d->temp); result_ = 1; } } while (0))

int32_t clear_user_profiles(const uint16_t *path, uint64_t id)
LOCKED(int32_t, 0, do { device_t *d = linked(path, id, 0); if (d) { d->user = d->factory; result_ = 1; } } while (0))

/* A receiver forgets its mice; a mouse keeps no pairing table here. */
int32_t clear_user_pairings(const uint16_t *path, uint64_t id)
LOCKED(int32_t, 0, do {
    device_t *r = linked(path, id, 0);
    for (int i = 0; r && r->kind == RECEIVER && i < DEVICES; i++)
        if (devices[i].used && devices[i].kind == PAIRED && !strcasecmp(devices[i].path, r->path)) devices[i].port = 0;
    result_ = r != NULL;
} while (0))

int32_t ota_get_version(const uint16_t *path, uint64_t id, ret_fw_info_get *out, uint64_t size)
LOCKED(int32_t, 0, do { device_t *d = linked(path, id, 0); if (d && size == sizeof *out) { *out = d->fw; result_ = 1; } } while (0))

/* Takes the FW file in four parts, reporting each, and moves to the version asked for; the first
   byte of that version is the OS architecture (ArchitectureType), for which the file must have a
   build: an unknown one is refused. The checksum is FNV-1a over the file. */
int32_t ota_update(const uint16_t *path, uint64_t id, const uint8_t *expected, const char *file_path, UpdateStatusCallback callback)
LOCKED(int32_t, 0, do {
    device_t *d = linked(path, id, 0);
    FILE *file;
    long size;
    uint32_t checksum = 2166136261u;
    if (!d || !expected || expected[0] < 1 || expected[0] > 4 || !file_path || !(file = fopen(file_path, "rb"))) break;
    fseek(file, 0, SEEK_END);
    size = ftell(file);
    rewind(file);
    for (int part = 1; part <= 4; part++) {
        for (long i = size * (part - 1) / 4; i < size * part / 4; i++) checksum = (checksum ^ (uint8_t)fgetc(file)) * 16777619u;
        if (callback) callback((uint8_t)(part * 25));
    }
    fclose(file);
    memcpy(d->fw.version, expected, 5);
    d->fw.checksum = checksum;
    result_ = 1;
} while (0))

int32_t db_get_profile_selector_profile_list_size(uint64_t id, int32_t *count)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); *count = d ? PROFILES : 0; if (d) result_ = profile_list(NULL, NULL, d->user.names, PROFILES); } while (0))

int32_t db_get_profile_selector_profile_list(uint64_t id, uint8_t *buffer, int32_t size)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); if (d && size >= profile_list(NULL, NULL, d->user.names, PROFILES)) { profile_list(buffer, NULL, d->user.names, PROFILES); result_ = 0; } } while (0))

/* name (64 UTF-16 characters), button profile id, CPI group id */
int32_t db_get_profile_selector_profile_size(void) { return NAME * 2 + 4; }

int32_t db_get_profile_selector_profile(uint64_t id, uint16_t profile, uint8_t *buffer, int32_t size)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(NULL, id);
    if (!d || profile < 1 || profile > PROFILES || size < NAME * 2 + 4) break;
    memcpy(buffer, d->user.names[profile - 1], NAME * 2);
    memcpy(buffer + NAME * 2, &profile, 2);
    memcpy(buffer + NAME * 2 + 2, &profile, 2);
    result_ = 1;
} while (0))

int32_t db_edit_profile_selector_profile_name(const uint16_t *path, uint64_t id, uint8_t profile, const uint16_t *name, uint64_t length)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(path, id);
    if (!d || profile < 1 || profile > PROFILES || !name || length >= NAME) break;
    memset(d->user.names[profile - 1], 0, NAME * 2);
    memcpy(d->user.names[profile - 1], name, length * 2);
    result_ = 1;
} while (0))

int32_t db_get_profile_selector_active_list_size(uint64_t id)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); if (d) result_ = d->user.active_count; } while (0))

int32_t db_get_profile_selector_active_list(uint64_t id, uint8_t *buffer, int32_t size)
LOCKED(int32_t, 0, do { device_t *d = mouse_db(NULL, id); if (d && size >= d->user.active_count) { memcpy(buffer, d->user.active, d->user.active_count); result_ = 1; } } while (0))

/* Each profile at most once, and only existing ones. */
int32_t db_edit_profile_selector_active_list(const uint16_t *path, uint64_t id, const uint8_t *active, uint8_t length)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(path, id);
    uint8_t seen = 0;
    if (!d || length > PROFILES) break;
    for (int i = 0; i < length; i++) { if (active[i] < 1 || active[i] > PROFILES || seen & 1 << active[i]) length = 0xFF; else seen |= 1 << active[i]; }
    if (length == 0xFF) break;
    memcpy(d->user.active, active, length);
    d->user.active_count = length;
    result_ = 1;
} while (0))

int32_t db_get_button_profile_list_size(uint64_t id, int32_t *count)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); *count = d ? PROFILES : 0; if (d) result_ = profile_list(NULL, button_profiles, NULL, PROFILES); } while (0))

int32_t db_get_button_profile_list(uint64_t id, uint8_t *buffer, int32_t size)
LOCKED(int32_t, -1, do { if (mouse_db(NULL, id) && size >= profile_list(NULL, button_profiles, NULL, PROFILES)) { profile_list(buffer, button_profiles, NULL, PROFILES); result_ = 0; } } while (0))

/* name (128 bytes), function count, the button functions */
int32_t db_get_button_profile_size(uint64_t id)
LOCKED(int32_t, -1, do { if (mouse_db(NULL, id)) result_ = 128 + 4 + BUTTONS * (int)sizeof(SytemexButtonFunction); } while (0))

int32_t db_get_button_profile(uint64_t id, uint16_t profile, uint8_t *buffer, int32_t size)
LOCKED(int32_t, -1, do {
    device_t *d = mouse_db(NULL, id);
    int32_t count = BUTTONS;
    uint16_t name[NAME];
    if (!d || profile < 1 || profile > PROFILES || size < 132 + BUTTONS * (int)sizeof(SytemexButtonFunction)) break;
    widen(button_profiles[profile - 1], name);
    memcpy(buffer, name, sizeof name);
    memcpy(buffer + 128, &count, 4);
    memcpy(buffer + 132, d->user.buttons[profile - 1], sizeof d->user.buttons[0]);
    result_ = 0;
} while (0))

/* The button takes the macro (which must exist) with the given action. */
int32_t db_edit_button_function(const uint16_t *path, uint64_t id, uint16_t profile, const SytemexButtonFunction *function)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(path, id);
    int known = 0;
    if (!d || profile < 1 || profile > PROFILES || !function || function->name >= BUTTONS) break;
    for (int i = 0; i < MACROS; i++) known |= d->user.macros[i].profile && d->user.macros[i].macro_id == function->macro_id;
    if (!known) break;
    d->user.buttons[profile - 1][function->name] = *function;
    result_ = 1;
} while (0))

int32_t db_get_macro_profile_list_size(uint64_t id, int32_t *count)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); *count = d ? 4 : 0; if (d) result_ = profile_list(NULL, macro_profiles, NULL, 4); } while (0))

int32_t db_get_macro_profile_list(uint64_t id, uint8_t *buffer, int32_t size)
LOCKED(int32_t, -1, do { if (mouse_db(NULL, id) && size >= profile_list(NULL, macro_profiles, NULL, 4)) { profile_list(buffer, macro_profiles, NULL, 4); result_ = 0; } } while (0))

int32_t db_get_macro_function_list_size(uint64_t id, uint16_t profile, int32_t *count)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); *count = 0; if (d && macro(&d->user, profile, 0)) result_ = macro_list(&d->user, profile, NULL, count); } while (0))

int32_t db_get_macro_function_list(uint64_t id, uint16_t profile, uint8_t *buffer, int32_t size)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); if (d && macro(&d->user, profile, 0) && size >= macro_list(&d->user, profile, NULL, NULL)) { macro_list(&d->user, profile, buffer, NULL); result_ = 0; } } while (0))

int32_t db_edit_preset_macro_function(const uint16_t *path, uint64_t id, uint16_t profile, uint16_t key, uint8_t action, const uint8_t *command, uint64_t length)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(path, id);
    macro_t *m = d && key ? macro(&d->user, profile, key) : NULL;
    if (!m || !action || length > COMMAND || (length && !command)) break;
    m->action = action;
    m->size = (uint32_t)length;
    if (length) memcpy(m->command, command, length);
    result_ = 1;
} while (0))

/* size, name (128 bytes), value count, the values */
int32_t db_get_cpi_profile_size(uint64_t id, uint16_t profile)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); if (d && profile >= 1 && profile <= PROFILES) result_ = 132 + 2 * d->user.cpi_count[profile - 1]; } while (0))

int32_t db_get_cpi_profile(uint64_t id, uint16_t profile, uint8_t *buffer, int32_t size)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(NULL, id);
    uint16_t bytes;
    if (!d || profile < 1 || profile > PROFILES || size < (bytes = (uint16_t)(132 + 2 * d->user.cpi_count[profile - 1]))) break;
    memset(buffer, 0, 132);
    memcpy(buffer, &bytes, 2);
    memcpy(buffer + 2, "C\0P\0I\0", 6);
    memcpy(buffer + 130, &d->user.cpi_count[profile - 1], 2);
    memcpy(buffer + 132, d->user.cpi[profile - 1], 2 * d->user.cpi_count[profile - 1]);
    result_ = 1;
} while (0))

/* length in bytes; one to CPIS values, each a non-zero multiple of 100 */
int32_t db_edit_cpi_value_list(const uint16_t *path, uint64_t id, uint16_t profile, const uint16_t *values, uint8_t length)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(path, id);
    int count = length / 2;
    if (!d || profile < 1 || profile > PROFILES || length % 2 || count < 1 || count > CPIS) break;
    for (int i = 0; i < count; i++) if (!values[i] || values[i] % 100) count = 0;
    if (!count) break;
    memcpy(d->user.cpi[profile - 1], values, length);
    d->user.cpi_count[profile - 1] = (uint16_t)count;
    result_ = 1;
} while (0))

/* Report-rate profile 1 holds one value: the rate code (31.25 Hz x 2^(code-1), codes 1 to 8). */
int32_t db_get_polling_rate_profile_size(uint64_t id, uint8_t profile)
LOCKED(int32_t, -1, do { if (mouse_db(NULL, id) && profile == 1) result_ = 134; } while (0))

int32_t db_get_polling_rate_profile(uint64_t id, uint8_t profile, uint8_t *buffer, int32_t size)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(NULL, id);
    const uint16_t head[2] = { 134, 1 };
    if (!d || profile != 1 || size < 134) break;
    memset(buffer, 0, 134);
    memcpy(buffer, &head[0], 2);
    memcpy(buffer + 130, &head[1], 2);
    memcpy(buffer + 132, &d->user.rate, 2);
    result_ = 1;
} while (0))

int32_t db_edit_polling_rate_value(const uint16_t *path, uint64_t id, uint8_t profile, uint8_t index, uint16_t value)
LOCKED(int32_t, 0, do { device_t *d = mouse_db(path, id); if (d && profile == 1 && index == 1 && value >= 1 && value <= 8) { d->user.rate = value; result_ = 1; } } while (0))

int32_t db_get_hw_connector_rotary_size(uint64_t id)
LOCKED(int32_t, -1, do { device_t *d = mouse_db(NULL, id); if (d) result_ = d->user.slot_count; } while (0))

int32_t db_get_hw_connector_rotary(uint64_t id, uint8_t *buffer, int32_t size)
LOCKED(int32_t, 0, do { device_t *d = mouse_db(NULL, id); if (d && size >= d->user.slot_count) { memcpy(buffer, d->user.slots, d->user.slot_count); result_ = 1; } } while (0))

/* Slot positions are 1-based; a connector is Usb (1) to Bluetooth6 (12). */
int32_t db_edit_hw_connector_rotary(const uint16_t *path, uint64_t id, uint8_t position, uint8_t connector)
LOCKED(int32_t, 0, do {
    device_t *d = mouse_db(path, id);
    if (d && position >= 1 && position <= d->user.slot_count && connector >= 1 && connector <= 12) { d->user.slots[position - 1] = connector; result_ = 1; }
} while (0))

/* Bit N for each connected port N (1-based); the receiver is found by its path alone. */
int32_t get_dongle_device_connection_state(const uint16_t *path, uint8_t report_id)
LOCKED(int32_t, -1, do {
    device_t *r = at(path, DONGLE);
    (void)report_id;
    if (!r) break;
    settle(r);
    result_ = 0;
    for (int i = 0; i < DEVICES; i++)
        if (devices[i].used && devices[i].kind == PAIRED && devices[i].port && !strcasecmp(devices[i].path, r->path)) result_ |= 1 << devices[i].port;
} while (0))

/* One record a port (0-based order): pairing type, then the paired mouse's address (serial 2-5). */
int32_t get_wireless_usb_paired_device_state(const uint16_t *path, uint64_t id, uint8_t *buffer, int32_t size)
LOCKED(int32_t, -1, do {
    device_t *r = linked(path, id, 0);
    if (!r || r->kind != RECEIVER || size < 5 || size % 5) break;
    memset(buffer, 0, (size_t)size);
    for (int i = 0; i < DEVICES; i++) {
        device_t *d = &devices[i];
        if (d->used && d->kind == PAIRED && d->port && d->port <= r->port && d->port <= size / 5 && !strcasecmp(d->path, r->path)) {
            buffer[(d->port - 1) * 5] = SINGLE_24GHZTC;
            memcpy(buffer + (d->port - 1) * 5 + 1, d->info.serial + 2, 4);
        }
    }
    result_ = 0;
} while (0))

static device_t *receiver(const uint16_t *path, uint64_t id)
{
    device_t *r = linked(path, id, 0);
    return r && r->kind == RECEIVER ? r : NULL;
}

/* Ports are given 0-based. */
int32_t remove_wireless_usb_paired_device(const uint16_t *path, uint64_t id, uint16_t port)
LOCKED(int32_t, 0, do {
    device_t *r = receiver(path, id);
    for (int i = 0; r && i < DEVICES; i++)
        if (devices[i].used && devices[i].kind == PAIRED && devices[i].port == port + 1 && !strcasecmp(devices[i].path, r->path)) { devices[i].port = 0; result_ = 1; }
} while (0))

int32_t start_wireless_usb_pairing(const uint16_t *path, uint64_t id, uint16_t port)
LOCKED(int32_t, 0, do { device_t *r = receiver(path, id); if (r && !r->pairing && port < r->port) { r->pairing = 1; r->pairing_port = port + 1; result_ = 1; } } while (0))

int32_t get_wireless_usb_is_pairing(const uint16_t *path, uint64_t id)
LOCKED(int32_t, 0, do { device_t *r = receiver(path, id); if (r) { settle(r); result_ = r->pairing; } } while (0))

int32_t cancel_wireless_usb_pairing(const uint16_t *path, uint64_t id)
LOCKED(int32_t, 0, do { device_t *r = receiver(path, id); if (r && r->pairing) { r->pairing = 0; result_ = 1; } } while (0))
