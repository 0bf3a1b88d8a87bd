/*
 * Stand-in for libusb_net0.dll and the USB flash programmer behind it; no real driver or device.
 *
 * It exports only what SELSARIA.LibUsb_net calls and plays one programmer (VID 0x20F2, PID 0xC0DE):
 * a 4 MiB data flash shared with the remote processor, whose reset line the programmer holds.
 * When the remote is let out of reset, its loader carries out the LdrCmd at flash 0 and writes
 * its answer there. Flash and the remote's 64 KiB memory persist in a state file
 * ($LIBUSB_NET0_STATE, default ./libusb_net0.state), read at open and written at close.
 *
 * Build: gcc -shared -fPIC -o libusb_net0.so libusb_net0.c
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MY_VID 0x20F2
#define MY_PID 0xC0DE
#define DEV_NUM 1
#define DEV_FILE "/dev/bus/usb/001/001"
#define DEV_INTERFACE 1
#define PATH_MAX_LEN 512

#define FLASH_SIZE 0x400000
#define MEM_SIZE 0x10000
#define PKT_SIZE 8
#define DATA_PKT_MAX 64
#define QUEUE_LEN 64
#define NO_DATA (-116)                  /* a transfer that timed out */

enum { CMD_REMOTE_STATE = 0x66, CMD_READ_DATA = 0x68, CMD_ERASE_DATA, CMD_WRITE_DATA,
       CMD_UNLOCK_FLASH, CMD_LOCK_FLASH, CMD_ENABLE_FLASH, CMD_DISABLE_FLASH };
enum { REMOTE_RESET_ENABLE = 0x00, REMOTE_RESET_DISABLE = 0x01, REMOTE_IDLE = 0x01, REMOTE_REPORT = 0xFF };
enum { STATUS_COMPLETE = 0x00, STATUS_ERROR = 0xFF, ERR_INVALID_CMD = 0xFE, ERR_INVALID_PARAM = 0xFD };
enum { LDR_PROG_APP = 0x1010, LDR_READ_SN = 0x1012, LDR_GET_VER, LDR_GET_CRC, LDR_READ_MEM };
enum { LDR_NO_ERROR = 0, LDR_BAD_CMD = -1, LDR_BAD_PARAM = -2, LDR_BAD_CRC = -3 };

#define HARDWARE_KEY 0xA55A
#define LDR_HDR_SIZE 12
#define LOADER_VERSION 0x0104
static const uint8_t REMOTE_SERIAL[] = { 0x56, 0x44, 0x58, 0x00, 0x01, 0x23, 0x45, 0x67 };

struct serial_string { uint8_t serialno[32]; int32_t length; };
struct usb_devices
{
    struct serial_string serial;
    uint8_t filename[PATH_MAX_LEN];
    uint8_t inUse;
    uint8_t devnum;
    uint32_t devinterface;              /* after two bytes of alignment padding */
};
struct usb_claim_device_info
{
    struct serial_string serial;
    uint8_t filename[PATH_MAX_LEN];
    uint8_t devnum;
    uint32_t vid;
    uint32_t pid;
};

struct programmer
{
    uint8_t flash[FLASH_SIZE];
    uint8_t mem[MEM_SIZE];
    uint8_t rsp[QUEUE_LEN][PKT_SIZE];   /* response packets waiting on 0x81 */
    int rspHead, rspCount;
    uint32_t readAddr, readLeft;        /* flash bytes waiting on 0x82 */
    uint32_t writeAddr, writeLeft;      /* where the next write on 0x02 goes */
    int remoteState;
    char statePath[PATH_MAX_LEN];
};

static uint16_t crc_byte(uint16_t crc, uint8_t data)
{
    crc = (uint16_t)(crc >> 8 | crc << 8);
    crc ^= data;
    crc ^= (uint16_t)((uint8_t)crc >> 4);
    crc ^= (uint16_t)(crc << 12);
    crc ^= (uint16_t)((crc & 0x00ff) << 5);
    return crc;
}

static uint16_t crc_block(uint16_t crc, const uint8_t *data, uint32_t count)
{
    for (uint32_t i = 0; i < count; i++)
    {
        crc = crc_byte(crc, data[i]);
    }
    return crc;
}

/* As Crypt.EncryptBlock: the key stream follows the CRC of the plain text. */
static void encrypt_block(uint8_t *block, uint32_t size, uint16_t baseCode, uint32_t blockIndex)
{
    uint8_t index[4] = { (uint8_t)blockIndex, (uint8_t)(blockIndex >> 8), (uint8_t)(blockIndex >> 16), (uint8_t)(blockIndex >> 24) };
    uint16_t lastCrc = crc_block(baseCode, index, 4);
    for (uint32_t i = 0; i < size; i++)
    {
        uint8_t plain = block[i];
        block[i] = (uint8_t)(block[i] ^ lastCrc ^ (lastCrc >> 8));
        lastCrc = crc_byte(lastCrc, plain);
    }
}

static uint16_t get_be16(const uint8_t *p) { return (uint16_t)(p[0] << 8 | p[1]); }
static void put_be16(uint8_t *p, uint16_t v) { p[0] = (uint8_t)(v >> 8); p[1] = (uint8_t)v; }
static uint32_t get_le24(const uint8_t *p) { return p[0] | p[1] << 8 | (uint32_t)p[2] << 16; }

static void queue_rsp(struct programmer *dev, uint8_t status, uint8_t data0)
{
    if (dev->rspCount == QUEUE_LEN)
    {
        return;
    }
    uint8_t *pkt = dev->rsp[(dev->rspHead + dev->rspCount++) % QUEUE_LEN];
    memset(pkt, 0, PKT_SIZE);
    pkt[0] = 0x01;
    pkt[1] = status;
    pkt[2] = data0;
}

/* The loader's answer at flash 0: 'kPRG', status, the words at 6 and 8, CRC, then the payload at 12. */
static void loader_answer(struct programmer *dev, int16_t status, const uint8_t *words, const uint8_t *payload, uint16_t count)
{
    uint8_t *rsp = dev->flash;
    memcpy(rsp, "kPRG", 4);
    rsp[4] = (uint8_t)status;
    rsp[5] = (uint8_t)((uint16_t)status >> 8);
    memcpy(rsp + 6, words, 4);
    put_be16(rsp + 10, crc_block(HARDWARE_KEY, rsp + 4, 6));
    if (count > 0)
    {
        memcpy(rsp + LDR_HDR_SIZE, payload, count);
    }
}

static void loader_status(struct programmer *dev, int16_t status)
{
    static const uint8_t none[4];
    loader_answer(dev, status, none, NULL, 0);
}

/* A payload at offset 12, encrypted as Crypt.EncryptBlock does where the command carries a challenge. */
static void loader_payload(struct programmer *dev, const uint8_t *payload, uint8_t count, const uint8_t *challenge)
{
    uint8_t buf[256];
    uint8_t words[4] = { 0, LDR_HDR_SIZE, 0, count };
    memcpy(buf, payload, count);
    if (challenge != NULL)
    {
        encrypt_block(buf, count, crc_block(HARDWARE_KEY, challenge, 16), 0);
    }
    loader_answer(dev, LDR_NO_ERROR, words, buf, count);
}

/* The remote leaves reset: its loader carries out the command at flash 0, else the application boots. */
static void remote_boot(struct programmer *dev)
{
    const uint8_t *hdr = dev->flash;
    dev->remoteState = REMOTE_IDLE;
    if (memcmp(hdr, "kLDR", 4) != 0)
    {
        return;
    }
    uint16_t cmd = get_be16(hdr + 4), offset = get_be16(hdr + 6), count = get_be16(hdr + 8);
    const uint8_t *data = dev->flash + offset;
    if (crc_block(HARDWARE_KEY, hdr + 4, 6) != get_be16(hdr + 10))
    {
        loader_status(dev, LDR_BAD_CRC);
        return;
    }
    switch (cmd)
    {
        case LDR_PROG_APP:
            if ((uint32_t)offset + count > MEM_SIZE)
            {
                loader_status(dev, LDR_BAD_PARAM);
                return;
            }
            memcpy(dev->mem, dev->flash, (uint32_t)offset + count);
            loader_status(dev, LDR_NO_ERROR);
            break;
        case LDR_READ_SN:
        {
            uint8_t sn[1 + sizeof(REMOTE_SERIAL)] = { sizeof(REMOTE_SERIAL) };
            memcpy(sn + 1, REMOTE_SERIAL, sizeof(REMOTE_SERIAL));
            loader_payload(dev, sn, sizeof(sn), count >= 16 ? data : NULL);
            break;
        }
        case LDR_READ_MEM:
        {
            uint8_t out[256];
            if (count < 3 + 16)
            {
                loader_status(dev, LDR_BAD_PARAM);
                return;
            }
            for (int i = 0; i < data[2]; i++)
            {
                out[i] = dev->mem[(get_be16(data) + i) & (MEM_SIZE - 1)];
            }
            loader_payload(dev, out, data[2], data + 3);
            break;
        }
        case LDR_GET_VER:
        {
            const uint8_t words[4] = { LOADER_VERSION >> 8, LOADER_VERSION & 0xFF, 0, 0 };
            loader_answer(dev, LDR_NO_ERROR, words, NULL, 0);
            break;
        }
        case LDR_GET_CRC:
        {
            uint16_t codeOffset = get_be16(dev->mem + 6), codeCount = get_be16(dev->mem + 8);
            uint16_t codeCrc = crc_block(HARDWARE_KEY, dev->mem + codeOffset, codeCount);
            const uint8_t words[4] = { dev->mem[11], dev->mem[10], (uint8_t)codeCrc, (uint8_t)(codeCrc >> 8) };
            loader_answer(dev, LDR_NO_ERROR, words, NULL, 0);
            break;
        }
        default:
            loader_status(dev, LDR_BAD_CMD);
            break;
    }
}

static void host_command(struct programmer *dev, const uint8_t *pkt)
{
    const uint8_t *data = pkt + 2;
    static const uint32_t eraseSize[] = { 0x1000, 0x8000, 0x10000, FLASH_SIZE };
    switch (pkt[1])
    {
        case CMD_ENABLE_FLASH:
        case CMD_DISABLE_FLASH:
        case CMD_UNLOCK_FLASH:
        case CMD_LOCK_FLASH:
            queue_rsp(dev, STATUS_COMPLETE, 0);
            break;
        case CMD_ERASE_DATA:
        {
            uint32_t size = eraseSize[data[0] & 3], address = get_le24(data + 1) & ~(size - 1);
            if (address >= FLASH_SIZE)
            {
                queue_rsp(dev, STATUS_ERROR, ERR_INVALID_PARAM);
                break;
            }
            memset(dev->flash + address, 0xFF, size);
            queue_rsp(dev, STATUS_COMPLETE, 0);
            break;
        }
        case CMD_WRITE_DATA:
            dev->writeAddr = get_le24(data);
            dev->writeLeft = data[3] | data[4] << 8;
            break;
        case CMD_READ_DATA:
            dev->readAddr = get_le24(data);
            dev->readLeft = get_le24(data + 3);
            if (dev->readAddr + dev->readLeft > FLASH_SIZE)
            {
                dev->readLeft = 0;
                queue_rsp(dev, STATUS_ERROR, ERR_INVALID_PARAM);
                break;
            }
            queue_rsp(dev, STATUS_COMPLETE, 0);
            break;
        case CMD_REMOTE_STATE:
            if (data[0] == REMOTE_RESET_ENABLE)
            {
                dev->remoteState = REMOTE_RESET_ENABLE;
            }
            else if (data[0] == REMOTE_RESET_DISABLE && dev->remoteState == REMOTE_RESET_ENABLE)
            {
                remote_boot(dev);
            }
            queue_rsp(dev, STATUS_COMPLETE, (uint8_t)dev->remoteState);
            break;
        default:
            queue_rsp(dev, STATUS_ERROR, ERR_INVALID_CMD);
            break;
    }
}

void usbInit(void)
{
}

void *usbGetDevices(uint32_t vid, uint32_t pid, int *deviceCount)
{
    *deviceCount = 0;
    if (vid != MY_VID || pid != MY_PID)
    {
        return NULL;
    }
    struct usb_devices *entry = calloc(1, sizeof(struct usb_devices));
    entry->serial.length = 8;
    memcpy(entry->serial.serialno, "VDX00001", entry->serial.length);
    strcpy((char *)entry->filename, DEV_FILE);
    entry->devnum = DEV_NUM;
    entry->devinterface = DEV_INTERFACE;
    *deviceCount = 1;
    return entry;
}

void usbDevices_distroy(void *devices)
{
    free(devices);
}

void *usbOpenDevice(struct usb_claim_device_info *info)
{
    if (info->vid != MY_VID || info->pid != MY_PID || info->devnum != DEV_NUM || strcmp((char *)info->filename, DEV_FILE) != 0)
    {
        return NULL;
    }
    struct programmer *dev = calloc(1, sizeof(struct programmer));
    const char *path = getenv("LIBUSB_NET0_STATE");
    snprintf(dev->statePath, sizeof(dev->statePath), "%s", path != NULL ? path : "libusb_net0.state");
    memset(dev->flash, 0xFF, FLASH_SIZE);
    FILE *f = fopen(dev->statePath, "rb");
    if (f != NULL)
    {
        if (fread(dev->flash, 1, FLASH_SIZE, f) != FLASH_SIZE || fread(dev->mem, 1, MEM_SIZE, f) != MEM_SIZE)
        {
            memset(dev->flash, 0xFF, FLASH_SIZE);
        }
        fclose(f);
    }
    dev->remoteState = REMOTE_RESET_ENABLE;
    return dev;
}

int usbCloseDevice(void *handle, int devinterface)
{
    struct programmer *dev = handle;
    if (dev == NULL)
    {
        return -1;
    }
    FILE *f = fopen(dev->statePath, "wb");
    int ok = f != NULL && fwrite(dev->flash, 1, FLASH_SIZE, f) == FLASH_SIZE && fwrite(dev->mem, 1, MEM_SIZE, f) == MEM_SIZE;
    if (f != NULL)
    {
        fclose(f);
    }
    free(dev);
    return ok ? 0 : -1;
}

int usbWrite(void *handle, void *buffer, int ep, int count)
{
    struct programmer *dev = handle;
    const uint8_t *bytes = buffer;
    if (ep == 0x01 && count >= PKT_SIZE)
    {
        host_command(dev, bytes);
        return count;
    }
    if (ep == 0x02 && dev->writeLeft > 0)
    {
        uint32_t n = (uint32_t)count < dev->writeLeft ? (uint32_t)count : dev->writeLeft;
        int fits = dev->writeAddr + n <= FLASH_SIZE;
        for (uint32_t i = 0; fits && i < n; i++)
        {
            dev->flash[dev->writeAddr + i] &= bytes[i];      /* flash bits only go from 1 to 0 */
        }
        dev->writeLeft = 0;
        queue_rsp(dev, fits ? STATUS_COMPLETE : STATUS_ERROR, fits ? 0 : ERR_INVALID_PARAM);
        return count;
    }
    return -1;
}

int usbRead(void *handle, void *buffer, int ep, int count)
{
    struct programmer *dev = handle;
    if (ep == 0x81 && dev->rspCount > 0)
    {
        int n = count < PKT_SIZE ? count : PKT_SIZE;
        memcpy(buffer, dev->rsp[dev->rspHead], n);
        dev->rspHead = (dev->rspHead + 1) % QUEUE_LEN;
        dev->rspCount--;
        return n;
    }
    if (ep == 0x82 && dev->readLeft > 0)
    {
        uint32_t n = dev->readLeft < DATA_PKT_MAX ? dev->readLeft : DATA_PKT_MAX;
        n = (uint32_t)count < n ? (uint32_t)count : n;
        memcpy(buffer, dev->flash + dev->readAddr, n);
        dev->readAddr += n;
        dev->readLeft -= n;
        return (int)n;
    }
    return NO_DATA;
}
