/* Stand-in for a vendor's device helper DLL (the HPFI_ exports that DeviceC binds): a plain
 * device that keeps the package version, device id and chassis type it is given. Its serial
 * number is the first ten characters of the device id, its MAC address the VID and PID. */
#include <stddef.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct { size_t size; int major, minor, build, revision; } PACKAGE_VERSION;
typedef struct { size_t size; int success, errnumber, reserve1, reserve2; } UPDATE_CAPACITY;
typedef struct { size_t size; int vid, pid; char uid[64]; } DEVICEID;
typedef struct { size_t size; int sn_h, sn_m, sn_l; } SERIAL_NUMBER;
typedef struct { size_t size; int value; } INT_VALUE;
#pragma pack(pop)

static PACKAGE_VERSION package;
static DEVICEID device;
static int chassis;
static int power;

int HPFI_InterfaceVersion(void) { return 1; }
int HPFI_DeviceReset(void) { return 0; }

int HPFI_GetPackageVersion(PACKAGE_VERSION *v)
{
    if (!package.size) return 1; /* never set */
    v->major = package.major; v->minor = package.minor; v->build = package.build; v->revision = package.revision;
    return 0;
}

int HPFI_SetPackageVersion(PACKAGE_VERSION *v) { package = *v; return 0; }

int HPFI_CheckUpdateCapacity(UPDATE_CAPACITY *c)
{
    c->success = 1; c->errnumber = 0; c->reserve1 = 0; c->reserve2 = 0;
    return 0;
}

#ifndef NO_DEVICE_ID
int HPFI_SetDeviceID(DEVICEID *id) { device = *id; return 0; }
#endif

int HPFI_GetSerialNumber(SERIAL_NUMBER *sn)
{
    unsigned char c[10] = {0};
    memcpy(c, device.uid, strnlen(device.uid, 10));
    sn->sn_h = c[0] << 8 | c[1];
    sn->sn_m = c[2] << 24 | c[3] << 16 | c[4] << 8 | c[5];
    sn->sn_l = c[6] << 24 | c[7] << 16 | c[8] << 8 | c[9];
    return 0;
}

int HPFI_GetMACAddress(SERIAL_NUMBER *sn)
{
    sn->sn_h = device.vid;
    sn->sn_m = device.pid << 16;
    return 0;
}

int HPFI_SetPowerSensitivity(INT_VALUE *v) { power = v->value; return 0; }
int HPFI_SetChassisType(INT_VALUE *v) { chassis = v->value; return 0; }
int HPFI_GetChassisType(INT_VALUE *v) { v->value = chassis; return 0; }
