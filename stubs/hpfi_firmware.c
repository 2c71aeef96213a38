/* Stand-in for a vendor's native firmware plug-in (the HPFI_ exports that FirmwareC binds): a
 * plain device whose packaged and installed versions are the two lines "packaged a.b.c.d" and
 * "installed a.b.c.d" of the file hpfi_firmware.ini beside this library. Install makes the
 * installed version equal the packaged one; stage leaves it for the device to take later. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stddef.h>
#include <stdio.h>
#include <string.h>

#pragma pack(push, 1)
typedef struct { size_t size; int major, minor, build, revision; char name[64]; } FIRMWARE_INFO;
#pragma pack(pop)

#define SUCCESS 0
#define DEVICE_NOT_CONNECTED 2
#define PACKAGED_FIRMWARE_MISSING 6

typedef struct { int v[4]; } VERSION;

static void state_path(char *path, size_t size)
{
    Dl_info info;
    dladdr((void *)state_path, &info);
    snprintf(path, size, "%s", info.dli_fname);
    char *slash = strrchr(path, '/');
    snprintf(slash ? slash + 1 : path, size - (slash ? (size_t)(slash + 1 - path) : 0), "hpfi_firmware.ini");
}

static int read_state(VERSION *packaged, VERSION *installed)
{
    char path[4096], key[32];
    VERSION v;
    int found = 0;
    state_path(path, sizeof(path));
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fscanf(f, "%31s %d.%d.%d.%d", key, &v.v[0], &v.v[1], &v.v[2], &v.v[3]) == 5) {
        if (!strcmp(key, "packaged")) { *packaged = v; found |= 1; }
        if (!strcmp(key, "installed")) { *installed = v; found |= 2; }
    }
    fclose(f);
    return found;
}

static int fill(FIRMWARE_INFO *info, VERSION v)
{
    info->major = v.v[0]; info->minor = v.v[1]; info->build = v.v[2]; info->revision = v.v[3];
    snprintf(info->name, sizeof(info->name), "Native firmware");
    return SUCCESS;
}

int HPFI_InterfaceVersion(void) { return 1; }

int HPFI_GetPackagedFirmwareInfo(FIRMWARE_INFO *info)
{
    VERSION p, i;
    return (read_state(&p, &i) & 1) ? fill(info, p) : PACKAGED_FIRMWARE_MISSING;
}

int HPFI_GetInstalledFirmwareInfo(FIRMWARE_INFO *info)
{
    VERSION p, i;
    return (read_state(&p, &i) & 2) ? fill(info, i) : DEVICE_NOT_CONNECTED;
}

int HPFI_Install(int force)
{
    VERSION p, i;
    char path[4096];
    if (read_state(&p, &i) != 3) return DEVICE_NOT_CONNECTED;
    state_path(path, sizeof(path));
    FILE *f = fopen(path, "w");
    if (!f) return 7; /* FAILED */
    fprintf(f, "packaged %d.%d.%d.%d\ninstalled %d.%d.%d.%d\n", p.v[0], p.v[1], p.v[2], p.v[3], p.v[0], p.v[1], p.v[2], p.v[3]);
    fclose(f);
    return SUCCESS;
}

int HPFI_Stage(int force)
{
    VERSION p, i;
    return read_state(&p, &i) == 3 ? SUCCESS : DEVICE_NOT_CONNECTED;
}
