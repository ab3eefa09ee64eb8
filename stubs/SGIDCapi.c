/*
 * Stand-in for SGIDCapi.dll, the vendor-neutral second-generation ID card reader library, and for
 * the reader device behind it. It exports the five functions that win32.cs declares.
 *
 * The attached reader is the folder named by SGIDCAPI_STUB_DIR (unset or missing: no device); its
 * ID is the value of SGIDCAPI_STUB_ID. A card is put on the reader by writing card.txt into the
 * folder: UTF-8 lines Field=value, the field names being those of SencondIDReaderEntity, with an
 * optional photo.bmp beside it. A card.txt with no Name= line is a card that can't be read.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

/* Values of Enum_ReaderError and Enum_ReaderStatus (Enums.cs). */
enum { R_ERROR_NO_ERROR = 0, R_ERROR_NOT_INIT = 1, R_ERROR_UNKNOWN_CARD = 3, R_ERROR_DEVICE_ERROR = 5 };
enum { R_STATUS_OK = 0, R_STATUS_NO_DEVICE = 1, R_STATUS_NOT_INIT = 2 };

typedef void (*card_callback)(int error, void *record, const char *photo);

/* SencondIDReaderEntity as it marshals: its fields in declaration order, each a zero-padded UTF-16
   array of its SizeConst characters. */
static const struct { const char *name; int size; } fields[] = {
    {"Address", 36}, {"Birthday", 9}, {"CertificateNo", 19}, {"Name", 16}, {"NewAddress", 142},
    {"Race", 10}, {"Sex", 2}, {"Signer", 16}, {"ValidityEnd", 9}, {"ValidityStart", 9}};
#define FIELD_COUNT (sizeof fields / sizeof fields[0])
#define RECORD_CHARS 268

static int status = R_STATUS_NOT_INIT;
static card_callback callback;
static pthread_t watcher;
static volatile int watching;
static char device_dir[4096];

/* Writes UTF-8 text as UTF-16 into out, at most max units; the rest stays zero. */
static void put_utf16(uint16_t *out, int max, const unsigned char *s)
{
    int n = 0;
    while (*s && n < max) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80)
            c = c << 6 | (*s++ & 0x3F);
        if (c < 0x10000) {
            out[n++] = (uint16_t)c;
        } else if (n + 2 <= max) {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | c >> 10);
            out[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            break;
        }
    }
}

/* Reads the card in card.txt, hands it to the callback, then takes the card off the reader. */
static void read_card(const char *card_path)
{
    uint16_t record[RECORD_CHARS] = {0};
    char line[2048], photo[4200];
    int named = 0;
    FILE *card = fopen(card_path, "r");
    if (!card)
        return;
    while (fgets(line, sizeof line, card)) {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (!value)
            continue;
        *value++ = 0;
        int offset = 0;
        for (size_t i = 0; i < FIELD_COUNT; offset += fields[i].size, i++) {
            if (strcmp(line, fields[i].name) == 0)
                put_utf16(record + offset, fields[i].size, (const unsigned char *)value);
        }
        named |= strcmp(line, "Name") == 0;
    }
    fclose(card);
    snprintf(photo, sizeof photo, "%s/photo.bmp", device_dir);
    if (callback && named) {
        callback(R_ERROR_NO_ERROR, record, access(photo, F_OK) == 0 ? photo : NULL);
    } else if (callback) {
        memset(record, 0, sizeof record);
        callback(R_ERROR_UNKNOWN_CARD, record, NULL);
    }
    remove(card_path);
}

static void *watch(void *unused)
{
    char card_path[4200];
    snprintf(card_path, sizeof card_path, "%s/card.txt", device_dir);
    while (watching) {
        if (access(card_path, F_OK) == 0)
            read_card(card_path);
        usleep(100000);
    }
    return NULL;
}

int SGIDCReader_init(int port_type)
{
    const char *dir = getenv("SGIDCAPI_STUB_DIR");
    struct stat info;
    if (!dir || stat(dir, &info) != 0 || !S_ISDIR(info.st_mode)) {
        status = R_STATUS_NO_DEVICE;
        return R_ERROR_DEVICE_ERROR;
    }
    snprintf(device_dir, sizeof device_dir, "%s", dir);
    status = R_STATUS_OK;
    watching = 1;
    pthread_create(&watcher, NULL, watch, NULL);
    return R_ERROR_NO_ERROR;
}

int SGIDCReader_set_callback(card_callback cb)
{
    callback = cb;
    return R_ERROR_NO_ERROR;
}

int SGIDCReader_get_device_status(void)
{
    return status;
}

int SGIDCReader_get_device_id(char *buffer)
{
    const char *id = getenv("SGIDCAPI_STUB_ID");
    if (!watching)
        return R_ERROR_NOT_INIT;
    snprintf(buffer, 32, "%s", id ? id : "");
    return R_ERROR_NO_ERROR;
}

int SGIDCReader_cleanup(void)
{
    if (watching) {
        watching = 0;
        pthread_join(watcher, NULL);
    }
    status = R_STATUS_NOT_INIT;
    return R_ERROR_NO_ERROR;
}
