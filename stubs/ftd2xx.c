/* Stand-in for FTDI's D2XX driver (ftd2xx.dll) with adapters whose TX line is wired to their RX
   line. The adapters are the files in the folder named by FTD2XX_DIR, in name order, skipping
   names that begin with '.'; a file's name is the adapter's serial. What is written is appended
   to the file and read back from it; what another program appends arrives too; an adapter whose
   file is gone from the folder fails its reads. Built as ftd2xx.dll beside ftdi-helper.exe. */
#include <dirent.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint32_t DWORD;
enum { FT_OK = 0, FT_DEVICE_NOT_FOUND = 2, FT_IO_ERROR = 4, FT_INVALID_BAUD_RATE = 7 };
enum { FT_DEVICE_UNKNOWN = 3, PURGE_RX = 1 };

typedef struct { int fd; off_t done; char path[4096]; } Adapter;

static int visible(const struct dirent *e) { return e->d_name[0] != '.'; }
static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }

/* Lists the adapter files; returns how many, with their entries in *list (free with drop). */
static int scan(struct dirent ***list)
{
    const char *dir = getenv("FTD2XX_DIR");
    int n = dir ? scandir(dir, list, visible, by_name) : -1;
    if (n < 0) *list = NULL;
    return n < 0 ? 0 : n;
}

static void drop(struct dirent **list, int n)
{
    for (int i = 0; i < n; i++) free(list[i]);
    free(list);
}

static off_t size(Adapter *a)
{
    struct stat st;
    return fstat(a->fd, &st) == 0 ? st.st_size : a->done;
}

DWORD FT_CreateDeviceInfoList(DWORD *num)
{
    struct dirent **list;
    *num = scan(&list);
    drop(list, *num);
    return FT_OK;
}

DWORD FT_GetDeviceInfoDetail(DWORD index, DWORD *flags, DWORD *type, DWORD *id, DWORD *locId,
                             char *serial, char *desc, void **handle)
{
    struct dirent **list;
    int n = scan(&list);
    if (index >= (DWORD)n) { drop(list, n); return FT_DEVICE_NOT_FOUND; }
    *flags = *id = *locId = 0;
    *type = FT_DEVICE_UNKNOWN;
    *handle = NULL;
    snprintf(serial, 16, "%s", list[index]->d_name);
    desc[0] = 0;
    drop(list, n);
    return FT_OK;
}

DWORD FT_OpenEx(const char *serial, DWORD flags, void **handle)
{
    const char *dir = getenv("FTD2XX_DIR");
    if (!dir) return FT_DEVICE_NOT_FOUND;
    Adapter *a = calloc(1, sizeof *a);
    snprintf(a->path, sizeof a->path, "%s/%s", dir, serial);
    a->fd = open(a->path, O_RDWR | O_APPEND);
    if (a->fd < 0) { free(a); return FT_DEVICE_NOT_FOUND; }
    *handle = a;
    return FT_OK;
}

DWORD FT_Close(Adapter *a)
{
    close(a->fd);
    free(a);
    return FT_OK;
}

DWORD FT_SetBaudRate(Adapter *a, DWORD baud)
{
    return baud < 183 || baud > 3000000 ? FT_INVALID_BAUD_RATE : FT_OK;
}

DWORD FT_SetDataCharacteristics(Adapter *a, uint8_t wordLen, uint8_t stopBits, uint8_t parity) { return FT_OK; }
DWORD FT_SetFlowControl(Adapter *a, uint16_t flow, uint8_t xon, uint8_t xoff) { return FT_OK; }
DWORD FT_SetTimeouts(Adapter *a, DWORD rd, DWORD wr) { return FT_OK; }
DWORD FT_SetLatencyTimer(Adapter *a, uint8_t ms) { return FT_OK; }

DWORD FT_Purge(Adapter *a, DWORD mask)
{
    if (mask & PURGE_RX) a->done = size(a);
    return FT_OK;
}

DWORD FT_Write(Adapter *a, const void *buf, DWORD len, DWORD *written)
{
    ssize_t n = write(a->fd, buf, len);
    *written = n < 0 ? 0 : n;
    return n < 0 ? FT_IO_ERROR : FT_OK;
}

DWORD FT_GetQueueStatus(Adapter *a, DWORD *rxBytes)
{
    *rxBytes = size(a) - a->done;
    return FT_OK;
}

DWORD FT_Read(Adapter *a, void *buf, DWORD len, DWORD *got)
{
    *got = 0;
    if (access(a->path, F_OK) != 0) return FT_IO_ERROR;
    ssize_t n = pread(a->fd, buf, len, a->done);
    if (n < 0) return FT_IO_ERROR;
    a->done += n;
    *got = n;
    return FT_OK;
}
