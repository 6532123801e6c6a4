/* Stand-in for the base station driver T24drv.dll, with its base station device and radio
 * network: a plain simulation that lets DataProvider run without the hardware. Each loaded
 * copy keeps its own state. Every frame it transmits is appended as one line to T24drv.log
 * in the temp folder ($TMPDIR, else /tmp). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DRIVER_VERSION 0.5f
#define REGISTERS 32
#define REGISTER_SIZE 16
#define REMOTES 16
#define PAYLOAD_SIZE 128
#define BROADCAST_ID 0xFFFFFF
/* The RSSI and CV bytes of the simulated radio link, sent in the trailer of each packet heard. */
#define LINK_RSSI 0xF0
#define LINK_CV 100

typedef void (*callback_t)(unsigned char **data, int *length);

static callback_t callback;
static int opened;
static unsigned char registers[256][REGISTERS][REGISTER_SIZE];
static uint32_t register_lengths[256][REGISTERS];
static uint32_t remote_ids[REMOTES];
static int remote_count;
static unsigned char payloads[REMOTES][256][PAYLOAD_SIZE];
static uint32_t payload_lengths[REMOTES][256];

static void log_frame(const char *function, unsigned char base, const char *address, const unsigned char *data, uint32_t length)
{
    const char *folder = getenv("TMPDIR");
    char path[4096];
    snprintf(path, sizeof path, "%s/T24drv.log", folder && *folder ? folder : "/tmp");
    FILE *log = fopen(path, "a");
    if (!log)
        return;
    fprintf(log, "%s %02X%s", function, base, address);
    for (uint32_t i = 0; i < length; i++)
        fprintf(log, " %02X", data[i]);
    fputc('\n', log);
    fclose(log);
}

static int find_remote(uint32_t id)
{
    for (int i = 0; i < remote_count; i++)
        if (remote_ids[i] == id)
            return i;
    return -1;
}

void INIT(void **callback_address)
{
    callback = (callback_t)*callback_address;
}

short OPENUSB(void)
{
    opened = 1;
    return 0;
}

short OPENPORT(int port, int baudrate)
{
    opened = 1;
    return 0;
}

void CLOSEPORT(void)
{
    opened = 0;
}

float DLLV(void)
{
    return DRIVER_VERSION;
}

short READMODULE(unsigned char base, unsigned char reg, unsigned char *data, uint32_t *length)
{
    if (!opened || reg >= REGISTERS)
        return 1;
    /* The base station's own ID, three bytes in register 0x03. */
    if (register_lengths[base][0x03] == 0) {
        unsigned char id[3] = { 0x24, 0x01, base };
        memcpy(registers[base][0x03], id, 3);
        register_lengths[base][0x03] = 3;
    }
    *length = register_lengths[base][reg];
    memcpy(data, registers[base][reg], *length);
    return 0;
}

short WRITEMODULE(unsigned char base, unsigned char reg, const unsigned char *data, uint32_t length)
{
    if (!opened || reg >= REGISTERS || length > REGISTER_SIZE)
        return 1;
    char address[8];
    snprintf(address, sizeof address, " %02X", reg);
    log_frame("WRITEMODULE", base, address, data, length);
    memcpy(registers[base][reg], data, length);
    register_lengths[base][reg] = length;
    return 0;
}

short DOBIND(unsigned char base, unsigned char use_remote_settings, unsigned char config, unsigned char duration, uint32_t *id, uint32_t *data_tag)
{
    if (!opened || remote_count == REMOTES)
        return 1;
    remote_ids[remote_count] = 0x100001 + remote_count;
    *id = remote_ids[remote_count];
    *data_tag = ++remote_count;
    return 0;
}

int WRITEREMOTE(unsigned char base, uint32_t id, unsigned char command, const unsigned char *data, uint32_t length, uint32_t *a, uint32_t *b, uint32_t *c)
{
    if (!opened)
        return 1;
    char address[16];
    snprintf(address, sizeof address, " %06X %02X", id, command);
    log_frame("WRITEREMOTE", base, address, data, length);
    if (id == BROADCAST_ID)
        return 0;
    int remote = find_remote(id);
    if (remote < 0)
        return 2;
    if (length > PAYLOAD_SIZE)
        length = PAYLOAD_SIZE;
    memcpy(payloads[remote][command], data, length);
    payload_lengths[remote][command] = length;
    return 0;
}

int READREMOTE(unsigned char base, uint32_t id, unsigned char command, unsigned char *data, uint32_t *length, uint32_t *a, uint32_t *b, uint32_t *c)
{
    if (!opened)
        return 1;
    int remote = find_remote(id);
    if (remote < 0)
        return 2;
    if (payload_lengths[remote][command] == 0)
        return 3;
    *length = payload_lengths[remote][command];
    memcpy(data, payloads[remote][command], *length);
    return 0;
}

/* A data frame (type byte frame[4] not 0xFF) is heard back through the callback as a received
 * packet: three header bytes with the base station last, the frame, then RSSI, CV and two
 * zero bytes. */
int WRITEPACKET(unsigned char base, const unsigned char *frame, int length)
{
    if (!opened)
        return 1;
    log_frame("WRITEPACKET", base, "", frame, length);
    if (length >= 5 && frame[4] != 0xFF && callback) {
        int size = length + 7;
        unsigned char *packet = calloc(size, 1);
        packet[2] = base;
        memcpy(packet + 3, frame, length);
        packet[length + 3] = LINK_RSSI;
        packet[length + 4] = LINK_CV;
        unsigned char *heard = packet;
        callback(&heard, &size);
        free(packet);
    }
    return 0;
}
