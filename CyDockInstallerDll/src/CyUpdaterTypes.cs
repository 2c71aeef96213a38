using System;
using System.Runtime.InteropServices;

/* General constants and types*/
namespace CyDockInstallerDll
{
    enum AllocMethod { HGlobal, CoTaskMem };

    /// <summary>
    /// Pack = 1 lays out the four UInt16 fields with no padding, giving 8 bytes, to match the
    /// native struct byte for byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct CyToolVersion
    {
        public UInt16 major;				//Major software version
        public UInt16 minor;				//Minor software version
        public UInt16 patch;				//Patch software version
        public UInt16 build;				//Software build number
    };

    /// <summary>
    /// Packed sequential layout: one count byte, followed by exactly nine inline CyDockDevVersion
    /// entries. When marshaled to native code, the array must hold nine elements. In
    /// default(CyDockVersion) the array is null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct CyDockVersion
    {
        public Byte devCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9, ArraySubType = UnmanagedType.Struct)]
        public CyDockDevVersion[] devVersion;
    }
    
    /* Enum choice */
    enum DmcTrigCode
    {
        DmcTrigDontUpdate = 0,			/**< Do not update firmware */
	    DmcTrigUpdateNow = 1,			/**< Update firmware immediately */
	    DmcTrigUpdateOnDisconnect = 2 	/**< Reserved - planned for future release */
    }

    enum UiChoice
    {
        All = 1,
    	NoUI = 2,
    	NoBad = 3,
    	NoGood = 4
    }

    enum RevocationCheckFlags
    {
        None = 0x00000000,
	    WholeChain = 0x00000001,
    }

    enum StateAction
    {
        Ignore = 0x00000000,
	    Verify = 0x00000001,
	    Close = 0x00000002,
	    AutoCache = 0x00000003,
	    AutoCacheFlush = 0x00000004,
    }

    enum UnionChoice
    {
        File = 0x00000001,
	    Catalog = 0x00000002,
	    Blob = 0x00000003,
	    Signer = 0x00000004,
	    Cert = 0x00000005///< Certificate file is chosen
    }

    enum TrustProviderFlags
    {
        UseIE4Trust = 0x00000001,
	    NoIE4Chain = 0x00000002,
	    NoPolicyUsage = 0x00000004,
	    RevocationCheckNone = 0x00000010,
	    RevocationCheckEndCert = 0x00000020,
	    RevocationCheckChain = 0x00000040,
	    RecovationCheckChainExcludeRoot = 0x00000080,
	    Safer = 0x00000100,
	    HashOnly = 0x00000200,
	    UseDefaultOSVerCheck = 0x00000400,
	    LifetimeSigning = 0x00000800,
    }

    enum UIContext
    {
        Execute = 0x00000000,  /**< Default mode, verify and operate*/             
	    Install = 0x00000001   /**< install vendor package to vendor package pool*/
    };

}
