/* Stand-in for Windows' cfgmgr32.dll on machines without Windows: the root devnode is found and
 * re-enumerated with success (CR_SUCCESS = 0). */
int CM_Locate_DevNode_ExW(unsigned int *devInst, const void *deviceId, unsigned long long flags, void *machine)
{
    *devInst = 1;
    return 0;
}

int CM_Reenumerate_DevNode_Ex(unsigned int devInst, unsigned long long flags, void *machine)
{
    return devInst == 1 ? 0 : 5; /* CR_INVALID_DEVNODE for any other node */
}
