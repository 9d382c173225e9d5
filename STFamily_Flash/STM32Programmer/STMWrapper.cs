/*
 * Declares managed P/Invoke bindings for the native STBLLIB.dll serial bootloader library,
 * together with the constants, enums and structs whose values and layouts are shaped to that
 * library. Every import uses the C calling convention and ANSI strings; all but GetAckValue and
 * COM_is_Open return a status byte that callers compare with ERRORS.SUCCESS. STFamilyFlash.Program
 * calls the protection, close and port-state functions here directly. GetDevCmd is the only
 * managed helper, copying a Commands struct through unmanaged memory around STBL_GET.
 */
using System;
using System.Runtime.InteropServices;

namespace STM32Programmer
{
    /// <summary>
    /// Interface to the STMicroelectronics flash programming libraries.
    /// </summary>
    internal static class STMWrapper
    {
        /// <summary>
        /// Mixes command bytes with status codes. Because SUCCESS is 0, each SUCCESS + n code
        /// equals n; for example, CANT_INIT_BL is 0x11. The status codes fall into three bands:
        /// 0x01–0x05 for the port, from 0x10 for system memory, and from 0x20 for program errors.
        /// </summary>
        public static class ERRORS
        {
            public const byte INIT_CON = 0x7F;
            public const byte GET_CMD = 0x00;
            public const byte GET_VER_ROPS_CMD = 0x01;
            public const byte GET_ID_CMD = 0x02;
            public const byte SET_SPEED_CMD = 0x03;
            public const byte READ_CMD = 0x11;
            public const byte GO_CMD = 0x21;
            public const byte WRITE_CMD = 0x31;
            public const byte ERASE_CMD = 0x43;
            public const byte ERASE_EXT_CMD = 0x44;
            public const byte WRITE_PROTECT_CMD = 0x63;
            public const byte WRITE_TEMP_UNPROTECT_CMD = 0x71;
            public const byte WRITE_PERM_UNPROTECT_CMD = 0x73;
            public const byte READOUT_PROTECT_CMD = 0x82;
            public const byte READOUT_TEMP_UNPROTECT_CMD = 0x91;
            public const byte READOUT_PERM_UNPROTECT_CMD = 0x92;
            public const byte SUCCESS = 0x00;
            public const byte ERROR_OFFSET = 0x00;
            public const byte COM_ERROR_OFFSET = 0x00;
            public const byte NO_CON_AVAILABLE = SUCCESS + 0x01;
            public const byte COM_ALREADY_OPENED = SUCCESS + 0x02;
            public const byte CANT_OPEN_COM = SUCCESS + 0x03;
            public const byte SEND_FAIL = SUCCESS + 0x04;
            public const byte READ_FAIL = SUCCESS + 0x05;
            public const byte SYS_MEM_ERROR_OFFSET = SUCCESS + 0x10;
            public const byte CANT_INIT_BL = SUCCESS + 0x11;
            public const byte UNREOGNIZED_DEVICE = SUCCESS + 0x12;
            public const byte CMD_NOT_ALLOWED = SUCCESS + 0x13;
            public const byte CMD_FAIL = SUCCESS + 0x14;
            public const byte PROGRAM_ERROR_OFFSET = SUCCESS + 0x20;
            public const byte INPUT_PARAMS_ERROR = SUCCESS + 0x21;
            public const byte INPUT_PARAMS_MEMORY_ALLOCATION_ERROR = SUCCESS + 0x22;
            public const byte LIB_LOADING_ERROR = SUCCESS + 0x23;
        }

        /// <summary>
        /// The values GetAckValue can return; the enum's int underlying type sets how the native
        /// return is marshaled.
        /// </summary>
        public enum ACKS
        {
            UNDEFINED = 0x00,
            ST75 = 0x75,
            ST79 = 0x79
        }

        /// <summary>
        /// Members are numbered from zero in declaration order, so NONE is 0 and ENA_W_PROT is 7.
        /// </summary>
        public enum OPERATION
        {
            NONE,
            ERASE,
            UPLOAD,
            DNLOAD,
            DIS_R_PROT,
            DIS_W_PROT,
            ENA_R_PROT,
            ENA_W_PROT
        }

        public enum INTERFACE_TYPE
        {
            UART,
            CAN
        }

        /// <summary>
        /// Ordinals line up with port numbers for pnCOM1 (1) through pnCOM16 (16), with pnCustom
        /// taking 0.
        /// </summary>
        public enum EPortNumber
        {
            pnCustom,
            pnCOM1,
            pnCOM2,
            pnCOM3,
            pnCOM4,
            pnCOM5,
            pnCOM6,
            pnCOM7,
            pnCOM8,
            pnCOM9,
            pnCOM10,
            pnCOM11,
            pnCOM12,
            pnCOM13,
            pnCOM14,
            pnCOM15,
            pnCOM16
        }

        /// <summary>
        /// Zero-based ordinals, not baud values; for example, br115200 is 13.
        /// </summary>
        public enum EBaudRate
        {
            brCustom,
            br110,
            br300,
            br600,
            br1200,
            br2400,
            br4800,
            br9600,
            br14400,
            br19200,
            br38400,
            br56000,
            br57600,
            br115200,
            br128000,
            br256000
        }

        public enum EDataBits
        {
            db5BITS,
            db6BITS,
            db7BITS,
            db8BITS
        }

        /// <summary>
        /// Ordinals 0–4 follow the same order as System.IO.Ports.Parity, where Even is also 2.
        /// </summary>
        public enum EParity
        {
            ptNONE,
            ptODD,
            ptEVEN,
            ptMARK,
            ptSPACE
        }

        public enum EStopBits
        {
            sb1BITS,
            sb1HALFBITS,
            sb2BITS
        }

        public enum EHwFlowControl
        {
            hfNONE,
            hfNONERTSON,
            hfRTSCTS
        }

        public enum ESwFlowControl
        {
            sfNONE,
            sfXONXOFF
        }

        public enum EPacketMode
        {
            pmDiscard,
            pmPass
        }

        /// <summary>
        /// Uses default sequential layout, so each bool field marshals as a 4-byte Win32 BOOL
        /// unless given a MarshalAs attribute.
        /// </summary>
        public struct TARGET_DESCRIPTOR
        {
            public byte Version;
            public byte CmdCount;
            public byte PIDLen;
            public IntPtr PID;
            public byte ROPE;
            public byte ROPD;

            public bool GET_CMD;
            public bool GET_VER_ROPS_CMD;
            public bool GET_ID_CMD;
            public bool SET_SPEED_CMD;
            public bool READ_CMD;
            public bool GO_CMD;
            public bool WRITE_CMD;
            public bool ERASE_CMD;
            public bool ERASE_EXT_CMD;
            public bool WRITE_PROTECT_CMD;
            public bool WRITE_TEMP_UNPROTECT_CMD;
            public bool WRITE_PERM_UNPROTECT_CMD;
            public bool READOUT_PERM_PROTECT_CMD;
            public bool READOUT_TEMP_UNPROTECT_CMD;
            public bool READOUT_PERM_UNPROTECT_CMD;
        }

        /// <summary>
        /// Pointer fields are raw IntPtr values, and whoever fills them owns the memory they point
        /// to.
        /// </summary>
        public struct STBL_Request
        {
            public byte _cmd;
            public uint _address;
            public ushort _length;
            public byte _nbSectors;
            public IntPtr _target;
            public IntPtr _data;
            public ushort _wbSectors;
        }

        /// <summary>
        /// Fifteen ints laid out in sequence, which makes Marshal.SizeOf 60 bytes; GetDevCmd sizes
        /// its unmanaged buffer from this.
        /// </summary>
        public struct Commands
        {
            public int GET_CMD;
            public int GET_VER_ROPS_CMD;
            public int GET_ID_CMD;
            public int SET_SPEED_CMD;

            public int READ_CMD;
            public int GO_CMD;
            public int WRITE_CMD;
            public int ERASE_CMD;
            public int ERASE_EXT_CMD;

            public int WRITE_PROTECT_CMD;
            public int WRITE_TEMP_UNPROTECT_CMD;
            public int WRITE_PERM_UNPROTECT_CMD;

            public int READOUT_PROTECT_CMD;
            public int READOUT_TEMP_UNPROTECT_CMD;
            public int READOUT_PERM_UNPROTECT_CMD;
        }

        public struct RESULT
        {
            public OPERATION operation;
            public string filename;
            public IntPtr Image;
        }

        /// <summary>
        /// Plain string constants; they carry no marshaling behavior by themselves.
        /// </summary>
        public class NativeConstants
        {
            public const string STDLIB_H = "";
            public const string STBLLIB_API = "__declspec(dllimport)";
        }

        /// <summary>
        /// The DLL is loaded on the first call to any of these imports, and a missing library or
        /// export surfaces then as DllNotFoundException or EntryPointNotFoundException.
        /// </summary>
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte TARGET_SetComIntType(byte com_int_type);

        /// <summary>
        /// The stop-bit count is passed as a float, unlike the integer port, speed, bit and parity
        /// arguments.
        /// </summary>
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte SetCOMSettings(int numPort, int speedInBaud, int nbBit, int parity, float nbStopBit);

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte COM_Open();

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte COM_Close();

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_Init_BL();

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_GET(out byte Version, IntPtr pCmds);

        /// <summary>
        /// Allocates an unmanaged buffer sized for Commands, copies a zeroed struct into it, lets
        /// STBL_GET fill it, copies it back into pCmds and frees the buffer. The returned byte is
        /// STBL_GET's status. Commands holds only ints, so the delete-old flag in StructureToPtr
        /// has nothing to release.
        /// </summary>
        public static byte GetDevCmd(out byte Version, out Commands pCmds)
        {
            Commands tmp = new Commands();
            tmp.ERASE_CMD = 0;
            IntPtr cmdPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Commands)));
            Marshal.StructureToPtr(tmp, cmdPtr, true);
            byte res = STBL_GET(out Version, cmdPtr);
            pCmds = (Commands)Marshal.PtrToStructure(cmdPtr, typeof(Commands));
            Marshal.FreeHGlobal(cmdPtr);
            return res;
        }

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_GET_ID(out byte size, IntPtr pID);

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_ERASE(ushort NbSectors, IntPtr pSectors);

        //This method is only used to remove the protection when it is set
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_READOUT_PERM_UNPROTECT();

        //This method is only used to restore the protection when it is removed
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_READOUT_PROTECT();

        /// <summary>
        /// The byte array is passed as a pointer to its data for the duration of the call; Length
        /// is the byte count and the last argument is an int flag.
        /// </summary>
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_VERIFY(uint Address, byte[] pData, uint Length,
                                              int bTruncateLeadFFForDnLoad);

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_DNLOAD(uint Address, byte[] pData, uint Length,
                                              int bTruncateLeadFFForDnLoad);

        /// <summary>
        /// Sets the packet size with a 16-bit value.
        /// </summary>
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte SetPaketSize(ushort WORD);

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern ACKS GetAckValue();

        /// <summary>
        /// Returns an int, and Program treats 1 as open.
        /// </summary>
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int COM_is_Open();

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte SetTimeOut(uint vms);

        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_SetEcho(int val);

        /// <summary>
        /// The flag is marshaled as a single byte, unlike the default 4-byte BOOL used for bool
        /// fields in TARGET_DESCRIPTOR.
        /// </summary>
        [DllImport("STBLLIB.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern byte STBL_SetFlowControl([MarshalAs(UnmanagedType.I1)] bool val);
    }
}

/// <summary>
/// Repeats the values of STMWrapper.ACKS but is a separate type in the global namespace, so the two
/// do not convert to each other implicitly.
/// </summary>
internal enum ACKS
{
    UNDEFINED = 0x00,
    ST75 = 0x75,
    ST79 = 0x79
}
