using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Linq;

namespace IXVEVO.HPDocks
{
    public class HPDocksIOCTL : DeviceIOCTL
    {

        #region Derived class's constants used to send control commands to the device.

        /// <summary>
        /// Fills the upper 16 bits of every control code below, so changing it changes all four
        /// codes.
        /// </summary>
        internal static uint CFUX_DEVICE = 0x8054; // Determines Device type

        internal static uint START_TRANSACTION = CTL_CODE(CFUX_DEVICE,0x10, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_ANY_ACCESS);
        internal static uint CANCEL_TRANSACTION = CTL_CODE(CFUX_DEVICE,0x20, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_ANY_ACCESS);
        internal static uint RECEIVE_STATUS = CTL_CODE(CFUX_DEVICE, 0x30, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_ANY_ACCESS);
        internal static uint GET_VERSION = CTL_CODE(CFUX_DEVICE, 0x40, IOCTL_METHOD.METHOD_BUFFERED, IOCTL_ACCESS.FILE_ANY_ACCESS);

        #endregion

        public delegate void ReceiveStatusDelgate(ReceiveStatus status);

        protected byte[] outBuffer;
        #region Public Interface

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        /// <summary>
        /// Gets the device with the specified Guid.
        /// </summary>
        /// <param name="guid">Device specified Guid under which driver is installed</param>
        public static HPDocksIOCTL GetDevice(Guid guid, Logger logger, bool bOverlap = false)
        {
            HPDocksIOCTL device = new HPDocksIOCTL(guid, logger);   // Call to base driver

            // If a valid device handle, return the device object, otherwise null
            if (device.Handle == IntPtr.Zero)
            {
                // A zero handle throws unless Error is exactly "Success". In that case the caller
                // gets null instead.
                if (device.Error != "Success")
                {
                    throw new Exception(device.Error);
                }
                device = null;
            }

            return device;
        }

        public static HPDocksIOCTL GetDevice(string sDevicePath, Logger logger)
        {
            HPDocksIOCTL device = new HPDocksIOCTL(sDevicePath, logger);   // Call to base driver

            // If a valid device handle, return the device object, otherwise null
            if (device.Handle == IntPtr.Zero)
            {
                if (device.Error != "Success")
                {
                    throw new Exception(device.Error);
                }
                device = null;
            }

            return device;
        }

        // Gets the device based in existing device handle
        public static HPDocksIOCTL GetDevice(IntPtr handle, Logger logger)
        {
            // If a valid device handle, return the device object, otherwise null
            if (handle.ToInt64() == INVALID_HANDLE_VALUE)
                return null;
            else
                return new HPDocksIOCTL(handle, logger);
        }


        ~HPDocksIOCTL()
        {
        }

        /// <summary>
        /// This method helps to check status whether driver available to process HW update or not.
        /// </summary>
        /// <param name="bForce">This is an input flag passed by PnP after default start Tx</param>
        /// <param name="bUpdateOnDisconnect">This is an input flag passed by user through GUI for update on disconnect</param>
        /// <returns>Start transaction status</returns>
        public StartTransactionStatus StartTransaction(bool bForce, bool bUpdateOnDisconnect)
        {
            // Only the first three bytes are set, and the rest of the 250 are sent as zeros.
            byte[] inbuffer = new byte[250];

            if (bForce)
            {
                // Byte 0 is 2 when forced and 1 otherwise. Byte 1 follows the same rule for update
                // on disconnect.
                inbuffer[0] = 2;
            }
            else
            {
                inbuffer[0] = 1;
            }
            _logger.AppendLog("Force : " + Convert.ToInt32(bForce).ToString());
            if(bUpdateOnDisconnect)
                inbuffer[1] = 2;
            else
                inbuffer[1] = 1;
            if(bUpdateOnDisconnect)
                _logger.AppendLog("Updateondisconnect : "+Convert.ToInt32(bUpdateOnDisconnect).ToString());
            else
                _logger.AppendLog("Updatenow : "+Convert.ToInt32(!bUpdateOnDisconnect).ToString()); 

            inbuffer[2] = 0x55;
            _logger.AppendLog("Token for OCI in Hex: 0x"+inbuffer[2].ToString("X"));

            // Call base class's SendIOCtrl implementation
            byte[] outBuffer;
            // Failure is reported when the call fails, when there is no reply, and when the reply
            // is empty.
            if ( SendIOCtrl(START_TRANSACTION, inbuffer, out outBuffer) && outBuffer != null && outBuffer.Length > 0 )
            {
                _logger.AppendLog("Start Transaction success.");
                // Only the first reply byte is read. A byte with no matching enum member still
                // casts without error.
                return (StartTransactionStatus)outBuffer[0];
            }
            _logger.AppendLog("Start Transaction failed");
            _logger.AppendLog("START_TRANSACTION DeviceIoControlFailed.");
            return StartTransactionStatus.DeviceIoControlFailed;

        }

        /// <summary>
        ///  This method cancel a started transaction if aleady exists before starting a new transaction.
        ///  This method is used to check that driver is allowed to process HW update or not.
        /// </summary>
        /// <returns>Cancelation status</returns>
        public CancelTransactionStatus CancelTransaction()
        {
            // Nothing is written into this buffer, so it is sent as 250 zero bytes.
            byte[] inbuffer = new byte[250];
            // Call base class's SendIOCtrl implementation
            byte[] outBuffer;
            if ( SendIOCtrl(CANCEL_TRANSACTION, inbuffer, out outBuffer) && outBuffer != null && outBuffer.Length > 0 )
            {
                _logger.AppendLog("CANCEL_TRANSACTION success.");
                return (CancelTransactionStatus)outBuffer[0];
            }
            _logger.AppendLog("CANCEL_TRANSACTION Failed.");
            return CancelTransactionStatus.DeviceIoControlFailed;
        }

        /// <summary>
        /// This method shall sync HPDock driver with HPDock extension to confirm device is registered or not.
        /// </summary>
        /// <returns>Receive status</returns>
        public ReceiveStatus ReceiveStatusTransaction()
        {
            byte[] inbuffer = new byte[250];
            // Unlike the other requests, this one writes the reply into the field, so that
            // OnReceiveStatus reads the same bytes.
            outBuffer = null;
            // Call base class's SendIOCtrl implementation
            if (SendIOCtrl(RECEIVE_STATUS, inbuffer, out outBuffer) && outBuffer != null && outBuffer.Length > 0)
            {
                _logger.AppendLog("RECEIVE_STATUS success.");
                return (ReceiveStatus)outBuffer[0];
            }
            _logger.AppendLog("RECEIVE_STATUS Failed.");
            return ReceiveStatus.DeviceIoControlFailed;

        }

        /// <summary>
        /// This is a public method to get current driver version in application.
        /// </summary>
        /// <returns>Driver version number in string format from binary structure</returns>
        public string GetVersion()
        {
            byte[] buffer = new byte[250];
            // Call base class's SendIOCtrl implementation
            byte[] outBuffer;
            if (SendIOCtrl(GET_VERSION, buffer, out outBuffer) && outBuffer != null && outBuffer.Length > 0)
            {
                _logger.AppendLog("outbuffer from driver : " + string.Join(" ", outBuffer));
                return ReverseVersion(BitConverter.ToString(outBuffer));
            }
            else
            {
                _logger.AppendLog("GetVersion request is failed");
                // Returned whenever the request fails or the reply is empty, so it looks the same
                // as a driver that reports all zeros.
                return "0.0.0.0";
            }
                    
        }

        /// <summary>
        /// This is a helper method to rearrange incoming driver version into correct format.
        /// e.g, if 00-00-00-01 is incoming as version, it converts to 01.00.00.00.
        /// </summary>
        /// <param name="version"></param>
        /// <returns>Driver version number in string format after rearranging encoded string</returns>
        internal string ReverseVersion(string version)
        {
            string[] versionStrings = version.Split('-').Take(4).Reverse().ToArray();
            return string.Join(".", versionStrings);
        }

        #endregion

        #region IOCTL Implementaion

        // Called by DeviceObject base constructor
        internal HPDocksIOCTL(Guid g, Logger logger)
            : base(g, logger, false)
        { }

        internal HPDocksIOCTL(string sDevicePath, Logger logger)
            : base(sDevicePath, logger)
        { }

        // Gets the device based in existing device handle
        internal HPDocksIOCTL(IntPtr handle, Logger logger) : base(handle, logger) { }

        // Macro used to define '_CTL_CODE' values, control code functionality of call
        private static uint CTL_CODE(uint DeviceType, uint Function, IOCTL_METHOD Method, IOCTL_ACCESS Access)
        {
            // Packs the fields into one control code: device type in the upper 16 bits, access at
            // bit 14, function at bit 2, method in the low bits. For example, 0x8054 << 16 is
            // 0x80540000 and function 0x10 << 2 is 0x40, giving 0x80540040 before the access and
            // method bits are added.
            return ((( DeviceType) << 16) | ( (uint) Access << 14) | ( (Function) << 2) | ( (uint) Method));
        }

        public event ReceiveStatusDelgate ReceiveStatusEvent;

        // Callback called when the overlapped I/O completes
        private unsafe void OnReceiveStatus(uint errorCode, uint numBytes, NativeOverlapped* pOVERLAP)
        {
            // The event is raised only when a reply holds at least one byte. If nothing is
            // subscribed, the null-conditional call does nothing.
            if (outBuffer != null && outBuffer.Length > 0)
            {
                ReceiveStatus status = (ReceiveStatus)outBuffer[0];
                ReceiveStatusEvent?.Invoke(status);

            }
        }

        #endregion
    }
}
