/* Stand-in for Windows' kernel32.dll on machines without Windows.
 * LoadLibraryA/GetProcAddress map to dlopen/dlsym.
 * CreateFileW/DeviceIoControl/CloseHandle act as a plain dock driver whose state lives in the
 * text file at the device path: one line per control function, "<function hex> <reply bytes hex>",
 * e.g. "40 04 03 02 01" answers GET_VERSION with those four bytes. Each request is written to
 * "<device path>.last" as "<function hex> <request bytes hex>". Errors are left in errno, where
 * .NET reads the last Win32 error on this platform. */
#include <dlfcn.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_FUNCTION 1
#define ERROR_INVALID_HANDLE 6

void *LoadLibraryA(const char *name) { return dlopen(name, RTLD_NOW | RTLD_LOCAL); }
void *GetProcAddress(void *module, const char *name) { return dlsym(module, name); }

unsigned int GetLastError(void) { return (unsigned int)errno; }

typedef struct { char path[4096]; } Device;

static void narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t i = 0;
    for (; wide[i] && i + 1 < size; i++) out[i] = (char)wide[i];
    out[i] = 0;
}

void *CreateFileW(const uint16_t *fileName, unsigned int access, unsigned int share, void *security,
                  unsigned int disposition, unsigned int flags, void *templateFile)
{
    Device *device = calloc(1, sizeof(Device));
    narrow(fileName, device->path, sizeof(device->path));
    FILE *f = fopen(device->path, "r");
    if (!f) { free(device); errno = ERROR_FILE_NOT_FOUND; return (void *)(intptr_t)-1; }
    fclose(f);
    errno = 0;
    return device;
}

int CloseHandle(void *handle) { free(handle); errno = 0; return 1; }

int DeviceIoControl(void *handle, unsigned int code, const unsigned char *in, unsigned int inSize,
                    unsigned char *out, unsigned int outSize, unsigned int *returned, void *overlapped)
{
    Device *device = handle;
    unsigned int function = (code >> 2) & 0xFFF;
    char line[2048], last[4200];
    if (!device || (intptr_t)device == -1) { errno = ERROR_INVALID_HANDLE; return 0; }

    snprintf(last, sizeof(last), "%s.last", device->path);
    FILE *log = fopen(last, "w");
    if (log) {
        fprintf(log, "%x", function);
        for (unsigned int i = 0; i < inSize; i++) fprintf(log, " %02x", in[i]);
        fprintf(log, "\n");
        fclose(log);
    }

    FILE *f = fopen(device->path, "r");
    if (!f) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    while (fgets(line, sizeof(line), f)) {
        char *p = line;
        if (strtoul(p, &p, 16) != function) continue;
        unsigned int n = 0;
        char *end;
        for (unsigned long b = strtoul(p, &end, 16); end != p && n < outSize; b = strtoul(p, &end, 16)) {
            out[n++] = (unsigned char)b;
            p = end;
        }
        fclose(f);
        *returned = n;
        errno = 0;
        return 1;
    }
    fclose(f);
    errno = ERROR_INVALID_FUNCTION;
    return 0;
}
