using System;
using System.Runtime.InteropServices;
namespace WibuKey
{

    // Structs
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WIBUKEYDATA
    {
        public int lFirmCode;
        public int lUserCode;
        public uint ulSelection;
        public int wkbsel;
        public HWKBENTRY hwkbe;
        public WKBBOXLIST wkbbxl;
        public WKBPORTNAME wkbpn;
        public int hwkbsys;
        public int nVersion;
        public string szVersion;
        public bool fSysDrv;
        public int ulActionCodeCrypt;
        public bool fSubsys;
        public uint flSystem;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WKBAPPINFO
    {
        public uint flCtrl;

        [MarshalAs(UnmanagedType.LPStr)]
        public string pszAppName;

        public byte bVersionLow;

        public byte bVersionHigh;

        public ushort fsAccessMask;

        public HandleRef hwndMainWindow;

        private uint flMenuItemCtrl;

        public ushort idLanguage;

        private ushort usReserved1;

        private uint ulReserved2;

        private uint ulReserved3;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 28)]
    public struct WKBAREA
    {
        public uint flCtrl;

        public uint flSelCtrl;

        public uint ulSelectCode;

        public uint ulCrc;

        private uint ulReserved;

        public IntPtr pbGapMap;

        public IntPtr pvCtrl;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, Size = 1)]
    public struct WKBBOXENTRY
    {
        public uint flCtrl;

        public uint ulFirmCode;

        public uint ulUserCode;

        public uint ulDataLow;

        public uint ulDataHigh;
    }
}
