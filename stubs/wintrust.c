/* Stand-in for Windows' wintrust.dll on machines without Windows: no file carries a signature
 * that can be checked here, so WinVerifyTrust always answers TRUST_E_NOSIGNATURE. */
int WinVerifyTrust(void *window, const void *action, void *data)
{
    return (int)0x800B0100;
}
