/*
 * Stand-in for Windows' cfgmgr32.dll (the configuration manager), for the calls 021
 * ConfigurationManager/CmWrapper makes when 006 DeviceDetection.FilterDriver looks up a device's
 * filter-driver interface: locate a device node by instance id, take its first child, read the
 * child's instance id and list the present interfaces of one interface class under it. There is
 * no device tree off Windows, so the tree is read from cfgmgr32_devices.txt in the working
 * directory at each call, one node a line: instance id, parent instance id, interface class GUID,
 * interface path, separated by tabs (the last three may be empty). A node handle is the line
 * number; ids compare case-insensitively, as Windows does. Answers use the CR_* codes CmWrapper
 * checks. Built for Linux by the test project; on Windows the real DLL is used. Strings are UTF-16.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

enum { CR_SUCCESS = 0x00, CR_INVALID_DEVNODE = 0x05, CR_NO_SUCH_DEVNODE = 0x0D, CR_BUFFER_SMALL = 0x1A };

#define NODES 64
#define TEXT 512

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;
typedef struct { char id[TEXT], parent[TEXT], guid[TEXT], path[TEXT]; } node_t;

static node_t nodes[NODES];

/* Reads the table; returns the number of nodes. */
static int load(void)
{
    FILE *file = fopen("cfgmgr32_devices.txt", "r");
    char line[4 * TEXT];
    int count = 0;
    if (!file) return 0;
    while (count < NODES && fgets(line, sizeof line, file)) {
        char *fields[4] = { nodes[count].id, nodes[count].parent, nodes[count].guid, nodes[count].path };
        char *start = line;
        line[strcspn(line, "\r\n")] = 0;
        if (!*line) continue;
        for (int i = 0; i < 4; i++) {
            size_t n = start ? strcspn(start, "\t") : 0;
            if (n >= TEXT) n = TEXT - 1;
            memcpy(fields[i], start ? start : "", n);
            fields[i][n] = 0;
            start = start && start[n] == '\t' ? start + n + 1 : NULL;
        }
        count++;
    }
    fclose(file);
    return count;
}

static void narrow(const uint16_t *wide, char *text)
{
    size_t n = 0;
    while (wide && wide[n] && n < TEXT - 1) { text[n] = (char)wide[n]; n++; }
    text[n] = 0;
}

/* The node with this handle, or NULL. */
static node_t *node(uint32_t handle, int count) { return handle >= 1 && handle <= (uint32_t)count ? &nodes[handle - 1] : NULL; }

uint32_t CM_Locate_DevNodeW(uint32_t *devInst, const uint16_t *deviceId, uint32_t flags)
{
    char id[TEXT];
    int count = load();
    narrow(deviceId, id);
    for (int i = 0; i < count; i++) {
        if (!strcasecmp(nodes[i].id, id)) { *devInst = i + 1; return CR_SUCCESS; }
    }
    *devInst = 0;
    return CR_NO_SUCH_DEVNODE;
}

uint32_t CM_Get_Child(uint32_t *child, uint32_t devInst, uint32_t flags)
{
    int count = load();
    node_t *parent = node(devInst, count);
    *child = 0;
    if (!parent) return CR_INVALID_DEVNODE;
    for (int i = 0; i < count; i++) {
        if (!strcasecmp(nodes[i].parent, parent->id)) { *child = i + 1; return CR_SUCCESS; }
    }
    return CR_NO_SUCH_DEVNODE;
}

/* The id's length in characters, without the terminating null. */
uint32_t CM_Get_Device_ID_Size(uint32_t *length, uint32_t devInst, uint32_t flags)
{
    node_t *n = node(devInst, load());
    *length = n ? (uint32_t)strlen(n->id) : 0;
    return n ? CR_SUCCESS : CR_INVALID_DEVNODE;
}

uint32_t CM_Get_Device_IDW(uint32_t devInst, uint16_t *buffer, uint32_t bufferLength, uint32_t flags)
{
    node_t *n = node(devInst, load());
    size_t length;
    if (!n) return CR_INVALID_DEVNODE;
    length = strlen(n->id);
    if (bufferLength < length) return CR_BUFFER_SMALL;
    for (size_t i = 0; i < length; i++) buffer[i] = (uint8_t)n->id[i];
    if (bufferLength > length) buffer[length] = 0;
    return CR_SUCCESS;
}

/* Writes the interface paths of the class (under deviceId, or every device when it is NULL) as a
 * null-separated list ending with an extra null, as far as capacity allows; returns its length. */
static uint32_t list(const guid_t *g, const uint16_t *deviceId, uint16_t *buffer, uint32_t capacity)
{
    char id[TEXT], guid[40];
    uint32_t length = 0;
    int count = load();
    narrow(deviceId, id);
    snprintf(guid, sizeof guid, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", g->d1, g->d2, g->d3,
             g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
    for (int i = 0; i < count; i++) {
        const char *class = nodes[i].guid[0] == '{' ? nodes[i].guid + 1 : nodes[i].guid;
        if (!nodes[i].path[0] || strncasecmp(class, guid, 36) || (deviceId && strcasecmp(nodes[i].id, id))) continue;
        for (const char *c = nodes[i].path; ; c++, length++) {
            if (length < capacity) buffer[length] = (uint8_t)*c;
            if (!*c) { length++; break; }
        }
    }
    if (length < capacity) buffer[length] = 0;
    return length + 1;
}

uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *length, const guid_t *interfaceClassGuid, const uint16_t *deviceId, uint32_t flags)
{
    *length = list(interfaceClassGuid, deviceId, NULL, 0);
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_Interface_ListW(const guid_t *interfaceClassGuid, const uint16_t *deviceId, uint16_t *buffer, uint32_t bufferLength, uint32_t flags)
{
    return list(interfaceClassGuid, deviceId, buffer, bufferLength) > bufferLength ? CR_BUFFER_SMALL : CR_SUCCESS;
}
