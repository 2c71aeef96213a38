using System;

namespace IXVEVO
{
    /// <summary>
    /// A connected device driven through its helper library.
    /// </summary>
    public abstract class IDevice
    {
        protected string uid;
        protected string vid;
        protected string pid;

        public abstract bool Reset();
        public abstract bool SetPackageVersion(Version v);
        public abstract bool SetPowerSensitivity(Version v);
        public abstract bool GetPackageVersion(ref Version v);
        public abstract bool CheckUpdateCapacity(ref Version v);
        public abstract bool SetChassisType(int chassistype);
        public abstract bool GetChassisType(ref int chassistype);
    }
}
