/*
 * Keeps a list of firmware rows built from configured plug-ins, checks which are installable and
 * out of date, and installs those while publishing progress through the CanInstall and Status
 * properties. Load builds the list, CheckFirmware reads packaged and then installed info for every
 * row before calling DetermineInstallState, and Install acts on the same predicate. Both
 * properties raise PropertyChanged only when their value actually changes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using IXVEVO.FirmwareInstaller;

namespace IXVEVO
{
    public class FirmwareController : INotifyPropertyChanged
    {
        #region Public Properties

        public virtual bool CanInstall
        {
            get { return this.canInstall; }
            // Assigning the current value raises no notification, so bound listeners see each
            // change once.
            protected set
            {
                if (value != this.canInstall)
                {
                    this.canInstall = value;
                    this.NotifyPropertyChanged("CanInstall");
                }
            }
        }

        public virtual string Status
        {
            get { return this.status; }
            // The string comparison is by value, so re-setting identical text stays silent.
            protected set
            {
                if (value != this.status)
                {
                    this.status = value;
                    this.NotifyPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// Rows are only ever appended; nothing here clears or removes them.
        /// </summary>
        public List<FirmwareDisplay> DisplayList { get; private set; }

        #endregion Public Properties

        #region Public Methods

        public FirmwareController()
        {
            Global.Log.TraceIn();
            this.DisplayList = new List<FirmwareDisplay>();
            Global.Log.TraceOut();
        }

        public void Load()
        { 
            Global.Log.TraceIn();

            ConfigReader      reader      = new ConfigReader();

            // On a failed config load the display list is left untouched and nothing is reported
            // to the caller beyond the log.
            if (!reader.Load(""))
            {
                Global.Log.Error("Could not load config file.");
                Global.Log.TraceOut();
                return;
            }

            this.Load(reader);
            Global.Log.TraceOut();
        }

        /// <summary>
        /// Adds a row for each plug-in of the loaded config that loads.
        /// </summary>
        public void Load(ConfigReader reader)
        {
            Global.Log.TraceIn();

            // Because DisplayList is never cleared, calling this overload twice appends a second
            // row for each plug-in.
            FirmwareCollection collection = new FirmwareCollection();
            Global.Log.Verbose("Loaded firmwares...");
            collection.LoadCollection(reader.FirmwareDlls);

            // With an empty collection the method returns before the loop, leaving the list as it
            // was.
            if (collection.Collection.Count == 0)
            {
                Global.Log.Error("No firmware found.");
                Global.Log.TraceOut();
                return;
            }

            Global.Log.Verbose("Loaded {0} firmwares", collection.Collection.Count);

            foreach (IFirmware firmware in collection.Collection)
            {
                Global.Log.Verbose("Adding firmware from collection to display list.");
                this.DisplayList.Add(new FirmwareDisplay(firmware));
            }

            Global.Log.TraceOut();
        }

        public void CheckFirmware()
        {
            Global.Log.TraceIn();
    
            this.Status = "Reading firmware packages...";
            Global.Log.Verbose("Reading packaged firmwares...");

            // All packaged info is read in one pass before any installed info is read in the
            // second.
            foreach (FirmwareDisplay display in this.DisplayList)
            {
                display.ReadPackagedFirmwareInfo();
            }

            this.Status = "Checking firmware on device...";
            Global.Log.Verbose("Reading installed firmwares...");

            foreach (FirmwareDisplay display in this.DisplayList)
            {
                display.ReadInstalledFirmwareInfo();
            }

            this.DetermineInstallState();
            
            Global.Log.TraceOut();
        }

        public void Install()
        {
            Global.Log.TraceIn();
            // Cleared before installing; only a later DetermineInstallState call can set it back
            // to true.
            this.CanInstall = false;
            
            // The first pass counts matching rows so the status can show a total, using the same
            // test as the install loop.
            int total = 0;
            foreach (FirmwareDisplay display in DisplayList)
            {
                if (display.CanInstall() && display.OutOfDate())
                {
                    ++total;
                }
            }

            Global.Log.Verbose("Total number of firmware to install: {0}", total);

            // Starts at 1 so the status is one-based: with three matching rows it reads
            // "Installing 1 of 3...", then 2 of 3, then 3 of 3.
            int count = 1;

            foreach (FirmwareDisplay display in DisplayList)
            {
                if (display.CanInstall() && display.OutOfDate())
                {
                    this.Status = string.Format("Installing {0} of {1}...", count, total);
                    Global.Log.Verbose("Installing {0}...", display.Name);
                    display.Install();
                    ++count;
                }
            }

            this.Status = "Install complete. You may close this window.";

            Global.Log.TraceOut();
        }

        public void DetermineInstallState()
        {
            Global.Log.TraceIn();

            // Stops at the first row that is both installable and out of date, because a single
            // match is enough to enable installing.
            foreach (FirmwareDisplay display in DisplayList)
            {
                if (display.CanInstall() && display.OutOfDate())
                {
                    Global.Log.Verbose("{0} is out of date, Install ability enabled.", display.InstalledFirmwareInfo.Name);
                    this.CanInstall = true;
                    break;
                }
            }

            // This method only ever sets CanInstall to true, so a value left true earlier keeps
            // showing the Install prompt.
            if (CanInstall)
            {
                this.Status = "Press 'Install' to continue.";
            }
            else
            {
                this.Status = "No firmware is out-of-date.";
                Global.Log.Verbose("Nothing is out of date, Install ability disabled.");
            }

            Global.Log.TraceOut();
        }
        #endregion Public Methods

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string info)
        {
            // With no subscribers the event delegate is null, so the check avoids invoking it.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion INotifyPropertyChanged

        #region Fields

        private bool   canInstall;
        private string status;
        #endregion Fields
    }
}
