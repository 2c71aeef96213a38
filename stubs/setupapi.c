/* Stand-in for Windows' setupapi.dll on machines without Windows: the device interface list of
 * any class holds one device, the dock whose path the environment variable IXVEVO_DOCK_DEVICE
 * names, or none when it is unset. */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSUFFICIENT_BUFFER 122

void *SetupDiGetClassDevsW(const void *guid, const uint16_t *enumerator, void *parent, unsigned int flags)
{
    static int list;
    errno = 0;
    return &list;
}

int SetupDiEnumDeviceInterfaces(void *list, void *info, const void *guid, unsigned int index, void *data)
{
    if (index > 0 || !getenv("IXVEVO_DOCK_DEVICE")) { errno = ERROR_NO_MORE_ITEMS; return 0; }
    errno = 0;
    return 1;
}

/* detail: a DWORD size, then the path as UTF-16 */
int SetupDiGetDeviceInterfaceDetailW(void *list, void *data, unsigned char *detail, unsigned int size,
                                     unsigned int *required, void *info)
{
    const char *path = getenv("IXVEVO_DOCK_DEVICE");
    size_t length = path ? strlen(path) : 0;
    unsigned int need = 4 + 2 * (unsigned int)(length + 1);
    if (required) *required = need;
    if (!detail || size < need) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    uint16_t *out = (uint16_t *)(detail + 4);
    for (size_t i = 0; i <= length; i++) out[i] = (unsigned char)path[i];
    errno = 0;
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *list) { return 1; }
