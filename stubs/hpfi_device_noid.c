/* Stand-in for a vendor's device helper DLL that lacks the optional HPFI_SetDeviceID export:
 * the device of hpfi_device.c without it. */
#define NO_DEVICE_ID
#include "hpfi_device.c"
