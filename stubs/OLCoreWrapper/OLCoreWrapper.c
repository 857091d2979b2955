/* Stand-in for the online backup service's client DLL (OLCoreWrapper.dll), built as
 * libOLCoreWrapper.so so that CalvaLin's NativeMethod32Bit/NativeMethod64Bit calls run on Linux.
 * The server URL names a backup-set file on this machine, one backed-up item a line:
 * <full path>|<size in bytes>|<last write time, whole seconds since 1970-01-01 UTC>.
 * Sign-in is not checked: any login and password are authenticated when the file can be read.
 * cdecl. CheckFile's path arrives as UTF-16 (CharSet.Unicode); OpenChannel's strings are LPTStr,
 * UTF-16 on Windows but UTF-8 under Mono, which is how they are read here. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define USER_UNKNOWN_STATUS 0x00
#define USER_OK 0x01
#define USER_AUTHENTICATED 0x20

/* FILETIME ticks (100 ns since 1601-01-01 UTC) per second, and seconds from 1601 to 1970. */
#define TICKS_PER_SECOND 10000000LL
#define EPOCH_DIFFERENCE 11644473600LL

typedef struct { char *backupSet; } channel;

void *OpenChannel(const char *serverUrl, const char *userLogin, const char *userPassword, int32_t *status)
{
    FILE *file = serverUrl == NULL ? NULL : fopen(serverUrl, "r");
    if (file == NULL)
    {
        *status = USER_UNKNOWN_STATUS;
        return NULL;
    }
    fclose(file);
    channel *c = malloc(sizeof(channel));
    c->backupSet = strdup(serverUrl);
    *status = USER_OK | USER_AUTHENTICATED;
    return c;
}

/* UTF-16 to a new UTF-8 string, or NULL. */
static char *ToUtf8(const uint16_t *text)
{
    size_t units = 0;
    while (text[units] != 0)
    {
        units++;
    }
    size_t inLeft = units * 2, outLeft = units * 3 + 1;
    char *result = calloc(outLeft, 1);
    char *in = (char *)text, *out = result;
    iconv_t converter = iconv_open("UTF-8", "UTF-16LE");
    if (converter == (iconv_t)-1 || iconv(converter, &in, &inLeft, &out, &outLeft) == (size_t)-1)
    {
        free(result);
        result = NULL;
    }
    if (converter != (iconv_t)-1)
    {
        iconv_close(converter);
    }
    return result;
}

int CheckFile(void *socket, const uint16_t *localpath, int64_t size, int64_t filedate,
              int64_t *fileid, int64_t *archid, int64_t *foldercode, int32_t *retcode, int32_t *reasoncode)
{
    if (socket == NULL || localpath == NULL)
    {
        return 1;
    }
    char *path = ToUtf8(localpath);
    FILE *file = fopen(((channel *)socket)->backupSet, "r");
    if (path == NULL || file == NULL)
    {
        free(path);
        if (file != NULL)
        {
            fclose(file);
        }
        return 1;
    }

    int64_t seconds = filedate / TICKS_PER_SECOND - EPOCH_DIFFERENCE;
    char *line = NULL;
    size_t capacity = 0;
    *retcode = 2; /* not found */
    while (getline(&line, &capacity, file) != -1)
    {
        /* The path may hold '|', so the two numbers are taken from the end. */
        char *timeField = strrchr(line, '|');
        if (timeField == NULL)
        {
            continue;
        }
        *timeField = 0;
        char *sizeField = strrchr(line, '|');
        if (sizeField == NULL)
        {
            continue;
        }
        *sizeField = 0;
        if (strcmp(line, path) == 0)
        {
            int sameSize = strtoll(sizeField + 1, NULL, 10) == size;
            int sameTime = strtoll(timeField + 1, NULL, 10) == seconds;
            *retcode = sameSize && sameTime ? 0 : 1;
            break;
        }
    }
    free(line);
    fclose(file);
    free(path);
    return 0;
}

void CloseChannel(void *socketHandle)
{
    if (socketHandle != NULL)
    {
        free(((channel *)socketHandle)->backupSet);
    }
    free(socketHandle);
}
