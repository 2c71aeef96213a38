/*
 * Describes one firmware component that the installer can check and update, leaving the
 * device-specific work to subclasses. Subclasses fill PackagedFirmwareInfo and
 * InstalledFirmwareInfo through the abstract Read methods. The base class then compares those two
 * records to decide whether an install is possible (CanInstall) and needed (OutOfDate), so the
 * Read methods must run first. Descriptive values are fixed by the constructor through private
 * setters, while the info records use protected setters. Every setter raises PropertyChanged only
 * when the new value compares unequal to the stored one.
 */
namespace IXVEVO.FirmwareInstaller {
    using System;
    using System.ComponentModel;

    public abstract class IFirmware : INotifyPropertyChanged
    {
        #region Global Timeouts

        protected const int TIMEOUT_MINUTES_PACKAGEDFIRMWAREINFO    = 2;
        protected const int TIMEOUT_MINUTES_INSTALLEDFIRMWAREINFO   = 5;
        /// <summary>
        /// Instance field rather than a constant because it is parsed from configuration when each
        /// object is built, before the constructor body runs; for example "10" gives 15 minutes.
        /// Int32.Parse throws if the configured text is not an integer.
        /// </summary>
        protected int TIMEOUT_MINUTES_INSTALL = Int32.Parse( ConfigReader.InstallTimeMinutes ) + 5;

        #endregion

        #region Public Constructor

        /// <summary>
        /// Every parameter has a default, so a subclass can pass only what it knows; no subscriber
        /// can be attached yet, so these assignments raise no visible events.
        /// </summary>
        public IFirmware(FirmwareVersion fv = null, bool optional = false, string displayName = "", bool shutdownUpdate = false, string pnpDeviceID = "")
        {
            this.ExpectedVersion = fv;
            this.Optional = optional;
            this.DisplayName = displayName;
            this.ShutdownUpdate = shutdownUpdate;
            this.PNPDeviceID = pnpDeviceID;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Checks if firmware has both installed and packaged data
        /// </summary>
        public virtual bool CanInstall()
        {
            Global.Log.TraceIn();

            // Both records must be set by the Read methods first; until then the answer is false
            // rather than an exception.
            if (this.InstalledFirmwareInfo == default(FirmwareInfo) || this.PackagedFirmwareInfo == default(FirmwareInfo))
            {
                Global.Log.TraceOut("One of the firmware infos have not been set. Cannot install");
                return false;
            }

            // An installed record reporting HPFI_RESULT_NOT_UPDATABLE still counts as installable,
            // but the packaged record must be HPFI_SUCCESS. For example, installed NOT_UPDATABLE
            // with packaged SUCCESS gives true, while packaged NOT_UPDATABLE gives false.
            bool canInstall = (this.InstalledFirmwareInfo.Result == HPFI_RESULT.HPFI_SUCCESS || this.InstalledFirmwareInfo.Result == HPFI_RESULT.HPFI_RESULT_NOT_UPDATABLE) && this.PackagedFirmwareInfo.Result == HPFI_RESULT.HPFI_SUCCESS;

            Global.Log.TraceOut(canInstall.ToString());

            return canInstall;
        }

        /// <summary>
        /// Checks if packaged firmware is newer than the installed firmware
        /// </summary>
        public virtual bool OutOfDate()
        {
            Global.Log.TraceIn();

            // The packaged record is checked first, so when both are missing only the packaged
            // message is logged.
            if (this.PackagedFirmwareInfo == default(FirmwareInfo) || this.PackagedFirmwareInfo.Result != HPFI_RESULT.HPFI_SUCCESS)
            {
                Global.Log.TraceOut("Packaged firmware unavailable.");
                return false;
            }

            // Unlike CanInstall, this demands HPFI_SUCCESS, so a NOT_UPDATABLE installed record
            // may be installable yet never reports out of date.
            if (this.InstalledFirmwareInfo == default(FirmwareInfo) || this.InstalledFirmwareInfo.Result != HPFI_RESULT.HPFI_SUCCESS)
            {
                Global.Log.TraceOut("Installed firmware unavailable.");
                return false;
            }

            // Strictly greater, using FirmwareVersion's comparison operator: equal versions give
            // false, so reinstalling the same version is not flagged.
            bool outOfDate = this.PackagedFirmwareInfo.Version > this.InstalledFirmwareInfo.Version;

            Global.Log.TraceOut( outOfDate.ToString() );

            return outOfDate;
        }

        /// <summary>
        /// Writes the five fields of a record at verbose level, for subclasses to call after
        /// reading or installing.
        /// </summary>
        protected void LogFirmwareInfo(FirmwareInfo fi)
        {
            Global.Log.TraceIn();

            Global.Log.Verbose("Name={0}"       , fi.Name);
            Global.Log.Verbose("Result={0}"     , fi.Result);
            Global.Log.Verbose("Version={0}"    , fi.Version);
            Global.Log.Verbose("Date={0}"       , fi.Date);
            Global.Log.Verbose("ErrMsg={0}"     , fi.ErrorMsg);

            Global.Log.TraceOut();
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Private setter: only the constructor can change this, so it stays fixed for the object's
        /// lifetime.
        /// </summary>
        public virtual bool Optional
        {
            get { return this.optional; }

            private set
            {
                if (value != this.optional)
                {
                    this.optional = value;
                    this.NotifyPropertyChanged("Optional");
                }
            }
        }

        public virtual string DisplayName
        {
            get { return this.displayName; }

            private set
            {
                if (value != this.displayName)
                {
                    this.displayName = value;
                    this.NotifyPropertyChanged("DisplayName");
                }
            }
        }

        public virtual string PNPDeviceID
        {
            get { return this.pnpDeviceID; }

            private set
            {
                if (value != this.pnpDeviceID)
                {
                    this.pnpDeviceID = value;
                    this.NotifyPropertyChanged("PNPDeviceID");
                }
            }
        }

        public virtual bool ShutdownUpdate
        {
            get { return this.shutdownUpdate; }

            private set
            {
                if (value != this.shutdownUpdate)
                {
                    this.shutdownUpdate = value;
                    this.NotifyPropertyChanged("ShutdownUpdate");
                }
            }
        }

        public virtual FirmwareVersion ExpectedVersion
        {
            get { return expectedVersion; }

            private set
            {
                if (value != this.expectedVersion)
                {
                    this.expectedVersion = value;
                    this.NotifyPropertyChanged("ExpectedVersion");
                }
            }
        }

        /// <summary>
        /// Protected setter: subclasses store the result of ReadPackagedFirmwareInfo here, and
        /// CanInstall and OutOfDate read it.
        /// </summary>
        public virtual FirmwareInfo PackagedFirmwareInfo
        {
            get { return this.packagedFirmwareInfo; }

            protected set
            {
                if (value != this.packagedFirmwareInfo)
                {
                    this.packagedFirmwareInfo = value;
                    this.NotifyPropertyChanged("PackagedFirmwareInfo");
                }
            }
        }

        public virtual FirmwareInfo InstalledFirmwareInfo
        {
            get { return this.installedFirmwareInfo; }

            protected set
            {
                if (value != this.installedFirmwareInfo)
                {
                    this.installedFirmwareInfo = value;
                    this.NotifyPropertyChanged("InstalledFirmwareInfo");
                }
            }
        }

        /// <summary>
        /// Set by subclasses after an install; CanInstall and OutOfDate do not consult it.
        /// </summary>
        public virtual FirmwareInfo InstallResultFirmwareInfo
        {
            get { return this.installResultFirmwareInfo; }

            protected set
            {
                if (value != this.installResultFirmwareInfo)
                {
                    this.installResultFirmwareInfo = value;
                    this.NotifyPropertyChanged("InstallResultFirmwareInfo");
                }
            }
        }

        private FirmwareInfo packagedFirmwareInfo;
        private FirmwareInfo installedFirmwareInfo;
        private FirmwareInfo installResultFirmwareInfo;
        private bool optional;
        private string displayName;
        private string pnpDeviceID = "";
        private FirmwareVersion expectedVersion;
        private bool shutdownUpdate;
        #endregion

        #region INotifyPropertyChanged members

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The string passed must match the property name exactly so that bound listeners refresh
        /// the right property; nothing is raised when no handler is attached.
        /// </summary>
        protected void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region Public Abstract Methods

        /// <summary>
        /// Subclasses must fill InstalledFirmwareInfo here so the base checks have data; the
        /// FirmwareOption overloads below take the same role with an option argument.
        /// </summary>
        public abstract void ReadInstalledFirmwareInfo();

        public abstract void ReadPackagedFirmwareInfo();

        /// <summary>
        /// Stage and Install take a force flag whose handling is left entirely to each subclass.
        /// </summary>
        public abstract void Stage(bool bForce);

        public abstract void Install(bool bForce);

        public abstract void ReadInstalledFirmwareInfo(FirmwareOption option);

        public abstract void ReadPackagedFirmwareInfo(FirmwareOption option);

        public abstract void Install(FirmwareOption option);
        #endregion


    }
}
