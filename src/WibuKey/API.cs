/*
 * Declares the native record layouts and P/Invoke bindings for the WkWin32 library, wrapped in
 * managed methods that return arrays or error codes. A caller gets a subsystem handle from
 * WibuKeyHelperFunctions.AccessSilent, then passes it to API methods to enumerate ports, list
 * serials on a port, read a box's entries, or open and close an entry. WkbListPort and WkbListBox
 * return 0 on success and WkbGetLastError's code on failure, while WkbOpen and WkbClose pass the
 * native results straight through.
 */
using System;
using System.Collections.Generic;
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

    /// <summary>
    /// Sequential layout with Pack = 1 keeps fields in declaration order with no padding, so
    /// offsets line up with the native record.
    /// </summary>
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

    /// <summary>
    /// Size = 28 fixes the marshalled size of this struct.
    /// </summary>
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

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WKBBOXENTRY
    {
        public uint flCtrl;

        public uint ulFirmCode;

        public uint ulUserCode;

        public uint ulDataLow;

        public uint ulDataHigh;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WKBSERIAL
    {
        public uint ulSerial;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WKBBOXLIST
    {
        public uint cSerials;

        /// <summary>
        /// The native list always holds 16 inline slots; cSerials says how many of them are filled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public WKBSERIAL[] awkbsn;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct WKBPORTNAME
    {
        /// <summary>
        /// The port name is marshalled as an inline 32-character buffer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPort;
    }

    /// <summary>
    /// Declared as a class, so it marshals by reference and the [Out] parameter lets native code
    /// write its 10 entries into the managed instance.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class WKBBOXDATA
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public WKBBOXENTRY[] awkbbxe;
    }

    // Handles
    [StructLayout(LayoutKind.Sequential)]
    public struct HWKBSYSTEM
    {
        /// <summary>
        /// Handles wrap raw pointers in distinct types so a system handle and an entry handle can't
        /// be swapped in the signatures.
        /// </summary>
        public IntPtr hwkbsys;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct HWKBENTRY
    {
        public IntPtr hwkbe;
    }

    // The native WibuKey library WkWin32
    public class API
    {
        /// <summary>
        /// Internal rather than private so WibuKeyHelperFunctions can call it.
        /// </summary>
        [DllImport("WkWin32")]
        internal static extern HWKBSYSTEM WkbAccess2(string pszSystem, uint flCtrl);

        [DllImport("WkWin32")]
        private static extern bool WkbEnumPorts2(HWKBSYSTEM hwkbsys, uint flCtrl, uint iPort, out WKBPORTNAME pwkbpn);

        [DllImport("WkWin32")]
        private static extern bool WkbListPort2(HWKBSYSTEM hwkbsys, uint flCtrl, string pszPort, out WKBBOXLIST pwkbbxl);

        [DllImport("WkWin32")]
        private static extern bool WkbListBox2(HWKBSYSTEM hwkbsys, uint flCtrl, string pszPort, ref WKBSERIAL pwkbsn, [Out] WKBBOXDATA pwkbbd);

        [DllImport("WkWin32")]
        private static extern HWKBENTRY WkbOpen2(HWKBSYSTEM hwkbsys, uint flCtrl, string pszPort, int lFirmCode, int lUserCode);

        [DllImport("WkWin32")]
        private static extern bool WkbClose2(HWKBENTRY hwkbe);

        [DllImport("WkWin32")]
        private static extern int WkbGetLastError();

        public string[] WkbEnumPorts(HWKBSYSTEM hwkbsys, uint flCtrl)
        {
            List<string> ports = new List<string>();
            WKBPORTNAME wkbpn;
            // Port indexes count up from 0 until the native call returns false; each success adds
            // one port name, so no ports gives an empty array.
            for (uint iPort = 0; WkbEnumPorts2(hwkbsys, flCtrl, iPort, out wkbpn); iPort++)
            {
                ports.Add(wkbpn.szPort);
            }
            return ports.ToArray();
        }

        public int WkbListPort(HWKBSYSTEM hwkbsys, uint flCtrl, string pszPort, out WKBSERIAL[] pawkbsn)
        {
            WKBBOXLIST wkbbxl;
            // On failure the out array is null and the native error code is returned.
            if (!WkbListPort2(hwkbsys, flCtrl, pszPort, out wkbbxl))
            {
                pawkbsn = null;
                return WkbGetLastError();
            }
            // The result is sized by cSerials, so only filled slots are copied: with cSerials = 2,
            // only the first two of the 16 slots are copied.
            pawkbsn = new WKBSERIAL[wkbbxl.cSerials];
            Array.Copy(wkbbxl.awkbsn, pawkbsn, pawkbsn.Length);
            return 0;
        }

        public int WkbListBox(HWKBSYSTEM hwkbsys, uint flCtrl, string pszPort, WKBSERIAL wkbsn, out WKBBOXDATA pwkbbd)
        {
            // The object is created before the call because native code fills it in place.
            pwkbbd = new WKBBOXDATA();
            return WkbListBox2(hwkbsys, flCtrl, pszPort, ref wkbsn, pwkbbd) ? 0 : WkbGetLastError();
        }

        public HWKBENTRY WkbOpen(HWKBSYSTEM hwkbsys, uint flCtrl, string pszPort, int lFirmCode, int lUserCode)
        {
            return WkbOpen2(hwkbsys, flCtrl, pszPort, lFirmCode, lUserCode);
        }

        public bool WkbClose(HWKBENTRY hwkbe)
        {
            return WkbClose2(hwkbe);
        }
    }

    public class WibuKeyHelperFunctions
    {
        // Access to a WibuKey subsystem ("": the local one)
        public HWKBSYSTEM AccessSilent(string pszSystem)
        {
            // Opens the named subsystem with control flags 0.
            return API.WkbAccess2(pszSystem, 0);
        }
    }
}
