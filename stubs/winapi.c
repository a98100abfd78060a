/* Stand-in for Windows' hid.dll, setupapi.dll, kernel32.dll and user32.dll and for the Altazo USB HID
   device: only the functions that PELVERIA's DllImports call. Built once, loaded by Mono as libhid.so,
   libsetupapi.so, libkernel32.so and libuser32.so. Each file in the folder that HID_DEVICES names is one
   attached HID device: its name carries vid_XXXX and pid_XXXX (hex), its byte 0 is the input pins and
   its byte 1 the last output report. Errors are Windows error codes left in errno. */
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_GEN_FAILURE 31
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_MR_MID_NOT_FOUND 317
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define MAX_DEVICES 16

typedef uint16_t WCHAR;
typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
typedef struct { uint32_t cbSize; GUID classGuid; uint32_t flags; uintptr_t reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t size; uint16_t vendorId, productId, versionNumber; } HIDD_ATTRIBUTES;
typedef struct { int count; char paths[MAX_DEVICES][PATH_MAX]; } DEVICE_SET;

static const GUID hidGuid = { 0x4d1e55b2, 0xf16f, 0x11cf, { 0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };

static const struct { int code; const char *text; } messages[] = {
    { ERROR_SUCCESS, "The operation completed successfully." },
    { ERROR_FILE_NOT_FOUND, "The system cannot find the file specified." },
    { ERROR_INVALID_HANDLE, "The handle is invalid." },
    { ERROR_INVALID_DATA, "The data is invalid." },
    { ERROR_GEN_FAILURE, "A device attached to the system is not functioning." },
    { ERROR_INSUFFICIENT_BUFFER, "The data area passed to a system call is too small." },
    { ERROR_NO_MORE_ITEMS, "No more data is available." },
    { ERROR_DEVICE_NOT_CONNECTED, "The device is not connected." },
};

static int succeed(void) { errno = ERROR_SUCCESS; return 1; }
static int fail(int error) { errno = error; return 0; }

/* the device behind a handle is still attached: its file has not been deleted */
static int attached(intptr_t handle)
{
    struct stat st;
    if (fstat((int)handle, &st) < 0) return fail(ERROR_INVALID_HANDLE);
    return st.st_nlink > 0 ? 1 : fail(ERROR_DEVICE_NOT_CONNECTED);
}

/* hid.dll */
void HidD_GetHidGuid(GUID *guid)
{
    *guid = hidGuid;
}

int HidD_GetAttributes(intptr_t handle, HIDD_ATTRIBUTES *attributes)
{
    char link[64], path[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)handle);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) return fail(ERROR_INVALID_HANDLE);
    path[n] = 0;
    char *name = strrchr(path, '/') + 1, *vid = strstr(name, "vid_"), *pid = strstr(name, "pid_");
    attributes->vendorId = vid ? (uint16_t)strtol(vid + 4, NULL, 16) : 0;
    attributes->productId = pid ? (uint16_t)strtol(pid + 4, NULL, 16) : 0;
    attributes->versionNumber = 0;
    return succeed();
}

int HidD_GetInputReport(intptr_t handle, uint8_t *report, uint32_t length)
{
    if (!attached(handle)) return 0;
    return length >= 2 && pread((int)handle, report + 1, 1, 0) == 1 ? succeed() : fail(ERROR_GEN_FAILURE);
}

int HidD_SetOutputReport(intptr_t handle, const uint8_t *report, uint32_t length)
{
    if (!attached(handle)) return 0;
    return length >= 2 && pwrite((int)handle, report + 1, 1, 1) == 1 ? succeed() : fail(ERROR_GEN_FAILURE);
}

/* setupapi.dll */
DEVICE_SET *SetupDiGetClassDevsW(const GUID *classGuid, const WCHAR *enumerator, void *hwndParent, uint32_t flags)
{
    const char *folder = getenv("HID_DEVICES");
    DIR *dir = folder && !memcmp(classGuid, &hidGuid, sizeof hidGuid) ? opendir(folder) : NULL;
    DEVICE_SET *set = calloc(1, sizeof *set);
    struct dirent *entry;
    while (dir && (entry = readdir(dir)) && set->count < MAX_DEVICES)
        if (entry->d_name[0] != '.') snprintf(set->paths[set->count++], PATH_MAX, "%s/%s", folder, entry->d_name);
    if (dir) closedir(dir);
    succeed();
    return set;
}

int SetupDiEnumDeviceInterfaces(DEVICE_SET *set, void *deviceInfo, const GUID *classGuid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (uint32_t)set->count) return fail(ERROR_NO_MORE_ITEMS);
    data->classGuid = *classGuid;
    data->flags = 1; /* SPINT_ACTIVE */
    data->reserved = index;
    return succeed();
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA_W: a DWORD cbSize, then the device path in UTF-16 */
int SetupDiGetDeviceInterfaceDetailW(DEVICE_SET *set, const SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, void *deviceInfo)
{
    const char *path = set->paths[data->reserved];
    size_t length = strlen(path) + 1;
    if (required) *required = 4 + length * sizeof(WCHAR);
    if (!detail || size < 4 + length * sizeof(WCHAR)) return fail(ERROR_INSUFFICIENT_BUFFER);
    WCHAR *out = (WCHAR *)((char *)detail + 4);
    for (size_t i = 0; i < length; i++) out[i] = (unsigned char)path[i];
    return succeed();
}

int SetupDiDestroyDeviceInfoList(DEVICE_SET *set)
{
    free(set);
    return succeed();
}

/* kernel32.dll */
intptr_t CreateFileW(const WCHAR *fileName, uint32_t access, uint32_t shareMode, void *security, uint32_t creation, uint32_t flags, void *templateFile)
{
    char path[PATH_MAX];
    size_t i;
    for (i = 0; fileName[i] && i < PATH_MAX - 1; i++) path[i] = (char)fileName[i];
    path[i] = 0;
    int fd = open(path, O_RDWR);
    if (fd < 0)
    {
        fail(ERROR_FILE_NOT_FOUND);
        return -1; /* INVALID_HANDLE_VALUE */
    }
    succeed();
    return fd;
}

int CloseHandle(intptr_t handle)
{
    return close((int)handle) == 0 ? succeed() : fail(ERROR_INVALID_HANDLE);
}

/* FORMAT_MESSAGE_FROM_SYSTEM: the text of an error code, ended by CR LF, into a UTF-16 buffer */
uint32_t FormatMessageW(uint32_t flags, const void *source, uint32_t messageId, uint32_t languageId, WCHAR *buffer, uint32_t size, void *arguments)
{
    for (size_t m = 0; m < sizeof messages / sizeof messages[0]; m++)
    {
        if (messages[m].code != (int)messageId) continue;
        char text[256];
        uint32_t length = (uint32_t)snprintf(text, sizeof text, "%s\r\n", messages[m].text);
        if (length + 1 > size) return fail(ERROR_INSUFFICIENT_BUFFER);
        for (uint32_t i = 0; i <= length; i++) buffer[i] = (unsigned char)text[i];
        succeed();
        return length;
    }
    return fail(ERROR_MR_MID_NOT_FOUND);
}

/* user32.dll: Windows does not send WM_DEVICECHANGE here; a registration keeps a copy of its filter */
void *RegisterDeviceNotificationW(void *recipient, const uint32_t *filter, uint32_t flags)
{
    if (!filter || filter[0] < 28 || filter[1] != 5 /* DBT_DEVTYP_DEVICEINTERFACE */)
    {
        fail(ERROR_INVALID_DATA);
        return NULL;
    }
    void *registration = malloc(filter[0]);
    memcpy(registration, filter, filter[0]);
    succeed();
    return registration;
}

int UnregisterDeviceNotification(void *handle)
{
    free(handle);
    return succeed();
}
