/* Stand-in for the online backup service's client DLL (OLCoreWrapper.dll), built as
 * libOLCoreWrapper.so so that CalvaLin's NativeMethod32Bit/NativeMethod64Bit calls run on Linux.
 * It opens a channel to any non-empty server URL and answers that it holds no backups.
 * cdecl. CheckFile's path arrives as UTF-16 (CharSet.Unicode); OpenChannel's strings are LPTStr,
 * UTF-16 on Windows but UTF-8 under Mono, so only their first byte is read. */
#include <stdint.h>
#include <stdlib.h>

#define USER_UNKNOWN_STATUS 0x00
#define USER_OK 0x01
#define USER_AUTHENTICATED 0x20

typedef struct { int open; } channel;

void *OpenChannel(const char *serverUrl, const char *userLogin, const char *userPassword, int32_t *status)
{
    if (serverUrl == NULL || serverUrl[0] == 0)
    {
        *status = USER_UNKNOWN_STATUS;
        return NULL;
    }
    channel *c = malloc(sizeof(channel));
    c->open = 1;
    *status = USER_OK | USER_AUTHENTICATED;
    return c;
}

int CheckFile(void *socket, const uint16_t *localpath, int64_t size, int64_t filedate,
              int64_t *fileid, int64_t *archid, int64_t *foldercode, int32_t *retcode, int32_t *reasoncode)
{
    if (socket == NULL)
    {
        return 1;
    }
    *retcode = 2; /* not found: this stand-in server holds no backups */
    return 0;
}

void CloseChannel(void *socketHandle)
{
    free(socketHandle);
}
