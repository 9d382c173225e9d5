/*
 * Managed declarations for a native image-file library: constant sets, struct layouts marshalled
 * across the boundary, and Cdecl ANSI entry points. Callers get an image handle from
 * FILES_ImageFromFile, read or rewrite its elements by rank, and filter the image against a
 * MAPPING whose pSectors points to an unmanaged MAPPINGSECTOR array. Each entry point returns a
 * UInt32 status, which callers compare with the ERRORS constants after casting to uint.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace STM32Programmer
{
	public class FilesWrapper
	{
		public class FilesConstants
		{
			public const string FILES_INC_H = "";
			/// <summary>
			/// Operation codes for the Operation argument of FILES_FilterImageForOperation;
			/// ProgWrapper passes OPERATION_UPLOAD.
			/// </summary>
			public const Int32 OPERATION_DETACH = 0;
			public const Int32 OPERATION_RETURN = 1;
			public const Int32 OPERATION_UPLOAD = 2;
			public const Int32 OPERATION_ERASE = 3;
			public const Int32 OPERATION_DNLOAD = 4;

			/// <summary>
			/// Single-bit masks that combine, e.g. 0x01 | 0x04 = 0x05 marks a sector readable and
			/// writeable but not erasable.
			/// </summary>
			public const Int32 BIT_READABLE = 0x01;
			public const Int32 BIT_ERASABLE = 0x02;
			public const Int32 BIT_WRITEABLE = 0x04;
		}

		/// <summary>
		/// Field order and types fix the unmanaged layout, so reordering a field breaks the native
		/// calls that fill it. Name is an inline 260-character buffer, and pSectors points to
		/// NbSectors consecutive MAPPINGSECTOR records.
		/// </summary>
		public struct MAPPING
		{
			public byte nAlternate;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public String Name;

			public UInt32 NbSectors;
			public IntPtr pSectors;
		};

		public struct MAPPING2
		{
			public byte nAlternate;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
			public String Name;

			public UInt32 NbSectors;
			public IntPtr pSectors;
		};

		/// <summary>
		/// Name is marshalled as a pointer to an ANSI string, not an inline buffer, so it adds one
		/// pointer to the stride Marshal.SizeOf uses to walk the array.
		/// </summary>
		public struct MAPPINGSECTOR
		{

			[MarshalAs(UnmanagedType.LPStr)]
			public String Name;

			public UInt32 dwStartAddress;
			public UInt32 dwAliasedAddress;
			public UInt32 dwSectorIndex;
			public UInt32 dwSectorSize;
			public byte bSectorType;

			public Int32 UseForOperation;
			public Int32 UseForErase;
			public Int32 UseForUpload;
			public Int32 UseForWriteProtect;
		};

		/// <summary>
		/// Data must be an unmanaged buffer of dwDataLength bytes that the caller allocates before
		/// FILES_GetImageElement fills it and frees afterwards.
		/// </summary>
		public struct IMAGEELEMENT
		{
			public UInt32 dwAddress;
			public UInt32 dwDataLength;
			public IntPtr Data;
		}

		public struct STATUS
		{
			public byte bStatus;

			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 3)]
			public String bwPollTimeout;

			public byte bState;
			public byte iString;
		}

		public class ERRORS
		{
			public const String ERRORS_H = "";

			/// <summary>
			/// Each code is its offset plus an index, e.g. FILES_BADSUFFIX = 0x12346000 + 2 =
			/// 0x12346002; FILES_NOERROR and STPRT_NOERROR share 0x12340000.
			/// </summary>
			public const Int32 FILES_ERROR_OFFSET = 0x12346000;
			public const Int32 FILES_NOERROR = 0x12340000;
			public const Int32 FILES_BADSUFFIX = (FILES_ERROR_OFFSET + 2);
			public const Int32 FILES_UNABLETOOPENFILE = (FILES_ERROR_OFFSET + 3);
			public const Int32 FILES_UNABLETOOPENTEMPFILE = (FILES_ERROR_OFFSET + 4);
			public const Int32 FILES_BADFORMAT = (FILES_ERROR_OFFSET + 5);
			public const Int32 FILES_BADADDRESSRANGE = (FILES_ERROR_OFFSET + 6);
			public const Int32 FILES_BADPARAMETER = (FILES_ERROR_OFFSET + 8);
			public const Int32 FILES_UNEXPECTEDERROR = (FILES_ERROR_OFFSET + 10);
			public const Int32 FILES_FILEGENERALERROR = (FILES_ERROR_OFFSET + 13);

			public const Int32 STPRT_ERROR_OFFSET = 0x12345000;
			public const Int32 STPRT_NOERROR = 0x12340000;
			public const Int32 STPRT_UNABLETOLAUNCHTHREAD = (STPRT_ERROR_OFFSET + 1);
			public const Int32 STPRT_ALREADYRUNNING = (STPRT_ERROR_OFFSET + 7);
			public const Int32 STPRT_BADPARAMETER = (STPRT_ERROR_OFFSET + 8);
			public const Int32 STPRT_BADFIRMWARESTATEMACHINE = (STPRT_ERROR_OFFSET + 9);
			public const Int32 STPRT_UNEXPECTEDERROR = (STPRT_ERROR_OFFSET + 10);
			public const Int32 STPRT_ERROR = (STPRT_ERROR_OFFSET + 11);
			public const Int32 STPRT_RETRYERROR = (STPRT_ERROR_OFFSET + 12);
			public const Int32 STPRT_UNSUPPORTEDFEATURE = (STPRT_ERROR_OFFSET + 13);
		}

		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_ImageFromFile(String pPathFile, ref IntPtr pImage, Byte nAlternate);

		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_ImageToFile(String pPathFile, IntPtr Image);

		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_CreateImageFromMapping(IntPtr pHandle, IntPtr pMapping);

		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_FilterImageForOperation(IntPtr Handle, ref MAPPING pMapping, UInt32 Operation, Int32 bTruncateLeadFFForUpgrade);

		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_GetImageNbElement(IntPtr Handle, out UInt32 pNbElements);

		/// <summary>
		/// The native side writes into the StringBuilder's buffer, so the caller must set its
		/// capacity first.
		/// </summary>
		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_GetImageName(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)] StringBuilder Name);

		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_SetImageName(IntPtr Handle, [MarshalAs(UnmanagedType.LPStr)] String Name);

		/// <summary>
		/// With bInsert false the element at dwRank is replaced; ProgWrapper uses this to write
		/// back an element after shifting its address.
		/// </summary>
		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_SetImageElement(IntPtr Handle, UInt32 dwRank, [MarshalAs(UnmanagedType.Bool)] bool bInsert, IMAGEELEMENT Element);

		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_GetImageElement(IntPtr Handle, UInt32 dwRank, ref IMAGEELEMENT pElement);

		/// <summary>
		/// ProgWrapper calls this twice: first with pMapping as IntPtr.Zero to learn Size, then
		/// with a marshalled MAPPING whose pSectors holds Size sectors.
		/// </summary>
		[DllImport("Files.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern UInt32 FILES_GetMemoryMapping(String pPathFile, ref UInt16 Size, ref String MapName, ref UInt16 PacketSize, IntPtr pMapping, ref byte PagesPerSector);
	} ;
}
