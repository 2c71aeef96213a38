/*
 * Adapts a managed plug-in object to the IFirmware base. Each read or install checks which
 * contract the object implements, newest first, and calls it through Call. Call runs it on the
 * thread pool under a timeout, and the result is stored in the matching info property.
 */
using System;
using System.Threading.Tasks;
using IXVEVO.FirmwareInstaller;

namespace IXVEVO
{
    /// <summary>
    /// A C# plug-in, called through the newest contract it implements.
    /// </summary>
    public class FirmwareCSharp : IFirmware
    {
        private readonly IFirmwareInstall install;

        public FirmwareCSharp(IFirmwareInstall install, FirmwareDll dll)
            : base(dll.Version, dll.Optional, dll.DisplayName, dll.ShutdownUpdate, dll.PNPDeviceID)
        {
            this.install = install;
        }

        public override void ReadPackagedFirmwareInfo() { ReadPackagedFirmwareInfo(Option(false, false)); }

        public override void ReadPackagedFirmwareInfo(FirmwareOption option)
        {
            // Only IFirmwareInstall22 takes the option; older contracts read without it.
            PackagedFirmwareInfo = Call(() => install is IFirmwareInstall22 i22 ? i22.PackagedFirmwareInfo(option) : install.PackagedFirmwareInfo(),
                TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO, HPFI_RESULT.TIMEOUT);
            LogFirmwareInfo(PackagedFirmwareInfo);
        }

        public override void ReadInstalledFirmwareInfo() { ReadInstalledFirmwareInfo(Option(false, false)); }

        public override void ReadInstalledFirmwareInfo(FirmwareOption option)
        {
            InstalledFirmwareInfo = Call(() => install is IFirmwareInstall22 i22 ? i22.InstalledFirmwareInfo(option) : install.InstalledFirmwareInfo(),
                TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO, HPFI_RESULT.TIMEOUT);
            LogFirmwareInfo(InstalledFirmwareInfo);
        }

        public override void Install(bool bForce) { Install(Option(bForce, false)); }

        public override void Stage(bool bForce) { Install(Option(bForce, true)); }

        public override void Install(FirmwareOption option)
        {
            // IFirmwareInstall22 gets the whole option and IFirmwareInstall20 gets force plus the
            // stage choice. The base contract's Install runs with neither, so force and stage are
            // dropped there.
            InstallResultFirmwareInfo = Call(() =>
                install is IFirmwareInstall22 i22 ? i22.Install(option) :
                install is IFirmwareInstall20 i20 ? (option.stage ? i20.Stage(option.force) : i20.Install(option.force)) :
                install.Install(),
                TIMEOUT_MINUTES_INSTALL, HPFI_RESULT.INSTALL_TIMEOUT);
            LogFirmwareInfo(InstallResultFirmwareInfo);
        }

        private FirmwareOption Option(bool force, bool stage)
        {
            // Carries the configured PNPDeviceID into contract-22 calls.
            return new FirmwareOption { force = force, stage = stage, PNPDeviceID = PNPDeviceID };
        }

        /// <summary>
        /// Runs one plug-in call; a call that throws or outlasts its timeout gives a failed info.
        /// </summary>
        internal static FirmwareInfo Call(Func<FirmwareInfo> call, int timeoutMinutes, HPFI_RESULT timeoutResult)
        {
            Task<FirmwareInfo> task = Task.Run(call);
            try
            {
                // Wait returning false does not stop the task: the plug-in call keeps running on
                // its pool thread while the timeout info is returned.
                if (!task.Wait(TimeSpan.FromMinutes(timeoutMinutes)))
                {
                    Global.Log.Error("Plug-in call timed out after {0} minutes", timeoutMinutes);
                    return new FirmwareInfo { Result = timeoutResult, ErrorMsg = "Timed out" };
                }
                return task.Result;
            }
            catch (AggregateException e)
            {
                // A faulting call makes Wait throw an AggregateException. Its first inner
                // exception is logged, and that exception's message becomes ErrorMsg.
                Global.LogException(e.InnerException);
                return new FirmwareInfo { Result = HPFI_RESULT.FAILED, ErrorMsg = e.InnerException.Message };
            }
        }
    }
}
