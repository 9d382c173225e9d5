/*
 * Runs a bootloader session over UART through STMWrapper and handles flash images through
 * FilesWrapper. StartComm opens and configures the port. GetTargetInfo starts the bootloader.
 * GetFileInfo reads a file's sector mapping. DownloadToTarget loads, shifts, filters and writes
 * the image element by element, and VerifyDownloadCode checks the same image against the target.
 * The methods share Handle, mapping, NbElements and addressBin, so GetFileInfo must run before
 * DownloadToTarget, and DownloadToTarget before VerifyDownloadCode.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Globalization;
using SPFlashPlugIn;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;

namespace STM32Programmer
{
	public class ProgWrapper
	{

		/// <summary>
		/// Filled by GetFileInfo; PacketSize is also forwarded to STMWrapper.SetPaketSize.
		/// </summary>
		byte PagesPerSector;
		ushort Size;
		ushort PacketSize;
		int iStatus2;
		int iStatus;
		/// <summary>
		/// Passed unchanged to the filter call and to every STBL_DNLOAD and STBL_VERIFY call in
		/// DownloadToTarget.
		/// </summary>
		int optimize;
		/// <summary>
		/// Element count of the filtered image, set by DownloadToTarget and used by
		/// VerifyDownloadCode as its loop bound.
		/// </summary>
		UInt32 NbElements;
		/// <summary>
		/// Start address of the first mapped sector, recorded only for .bin files and added to
		/// every element address of a .bin image.
		/// </summary>
		int addressBin;

		string MapName = "0";

		/// <summary>
		/// This instance owns the unmanaged buffer at pSectors: each GetMemoryMapping frees and
		/// replaces it, and the finalizer frees it.
		/// </summary>
		FilesWrapper.MAPPING mapping;
		FilesWrapper.MAPPINGSECTOR[] sectors;

		IntPtr Handle;

		public ProgWrapper()
		{
			// Receives the image handle from FILES_ImageFromFile in DownloadToTarget;
			// VerifyDownloadCode reads the same image through it.
			Handle = new IntPtr();

			this.mapping = new FilesWrapper.MAPPING();
			// Closes a port left open, so StartComm begins from a closed port.
			if (STMWrapper.COM_is_Open() == 1)
			{
				STMWrapper.COM_Close();
			}
		}

		~ProgWrapper()
		{
			// FreeHGlobal ignores IntPtr.Zero, so this also runs cleanly when no mapping was ever
			// read.
			Marshal.FreeHGlobal(mapping.pSectors);
		}

		public int StartComm(Int16 portName, int baudRate, Int16 dataBits, Int16 parity, float nbStopBit, bool control, UInt32 timeout)
		{

			int iStatus = 0;

			// Interface type, flow control and port settings are applied before COM_Open. Their
			// statuses are overwritten, so only the open check and SetTimeOut decide the result.
			iStatus = STMWrapper.TARGET_SetComIntType((Int32)STMWrapper.INTERFACE_TYPE.UART);
			iStatus = STMWrapper.STBL_SetFlowControl(control);
			iStatus = STMWrapper.SetCOMSettings(portName, baudRate, dataBits, parity, nbStopBit);
			iStatus = STMWrapper.COM_Open();
			// Waits 100 ms so the port has time to open before COM_is_Open is checked.
			Thread.Sleep(100);
			iStatus = STMWrapper.COM_is_Open();
			if (iStatus != (int)STATE_CODE.HW_NOERROR)
			{
				return iStatus;
			}


			if (iStatus != STMWrapper.ERRORS.SUCCESS)
			{
				return iStatus;
			}
			iStatus = STMWrapper.SetTimeOut(timeout);

			if (iStatus != STMWrapper.ERRORS.SUCCESS)
			{
				return iStatus;
			}

			int iEcho = 0;

			// Turns echo off (0) after the timeout succeeds; its status is not checked, so the
			// SetTimeOut status is returned.
			STMWrapper.STBL_SetEcho(iEcho);

			return iStatus;
		}

		public int GetTargetInfo()
		{
			byte blVersion = 0;
			// Any nonzero result from STBL_Init_BL makes this method return 1, whatever the code
			// was.
			if (STMWrapper.STBL_Init_BL() != 0)
			{
				return 1;
			}
			Thread.Sleep(500);

			STMWrapper.Commands cmd = new STMWrapper.Commands();

			//get target ID
			iStatus2 = STMWrapper.GetDevCmd(out blVersion, out cmd);

			// On failure the port is closed before GetDevCmd's status is returned, so StartComm
			// must run again before further calls.
			if (iStatus2 != STMWrapper.ERRORS.SUCCESS)
			{
				if (STMWrapper.COM_is_Open() == 1)
				{
					STMWrapper.COM_Close();
				}
				return iStatus2;
			}

			uint Dev_Id = 0;

			if ((STMWrapper.GetAckValue() != STMWrapper.ACKS.ST75) && (STMWrapper.GetAckValue() == STMWrapper.ACKS.ST79) && cmd.GET_ID_CMD != 0)
			{
				byte NbBytes = 0;
				if (STMWrapper.STBL_GET_ID(out NbBytes, IntPtr.Zero) == 0)
				{
					byte[] ID = new byte[NbBytes];
					if (STMWrapper.STBL_GET_ID(out NbBytes, IntPtr.Zero) == 0)
					{
						Dev_Id = 0;
						for (int i = 0; i < NbBytes; i++)
						{
							Dev_Id = Dev_Id << 8;
							Dev_Id += ID[i];
						}
					}
				}
			}

			return iStatus2;
		}

		public int GetFileInfo(string pPathFile)
		{
			if (File.Exists(pPathFile))
			{
				// Writes Size, PacketSize, PagesPerSector, sectors, mapping and possibly
				// addressBin, which DownloadToTarget later uses.
				iStatus2 = (int)GetMemoryMapping(pPathFile, out Size, MapName, ref PacketSize, ref PagesPerSector, out sectors);
				iStatus = STMWrapper.SetPaketSize(PacketSize);
			}
			else
			{
				// A missing file skips SetPaketSize, so the field iStatus keeps its earlier value
				// and is added to this code.
				iStatus2 = FilesWrapper.ERRORS.FILES_UNABLETOOPENFILE;
			}

			// The sum of both statuses is returned, so a caller can test it against zero but
			// cannot split it back into its parts.
			int iStatusTotal = iStatus2 + iStatus;

			return iStatusTotal;
		}

		//Get Sector List
		uint GetMemoryMapping(string pPathFile, out ushort Size, string MapName, ref ushort PacketSize, ref byte PagesPerSector, out FilesWrapper.MAPPINGSECTOR[] sectors)
		{

			// Local status and the out/ref parameters hide the fields of the same names;
			// GetFileInfo passes the fields in, so they are updated through the parameters.
			uint iStatus = 0;
			Size = 0;


			// First pass with no mapping buffer only reports the sector count in Size.
			iStatus = FilesWrapper.FILES_GetMemoryMapping(pPathFile, ref Size, ref MapName, ref PacketSize, IntPtr.Zero, ref PagesPerSector);

			Marshal.FreeHGlobal(mapping.pSectors);
			// Sized for Size records, e.g. 8 sectors take 8 × Marshal.SizeOf(MAPPINGSECTOR) bytes;
			// the previous buffer is freed first so repeated calls do not keep it.
			mapping.pSectors = Marshal.AllocHGlobal(Size * Marshal.SizeOf(typeof(FilesWrapper.MAPPINGSECTOR)));


			IntPtr pMapping = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FilesWrapper.MAPPING)));
			Marshal.StructureToPtr(mapping, pMapping, true);

			// Second pass fills the sectors through the pSectors pointer copied into pMapping;
			// only this call's status is returned.
			iStatus = FilesWrapper.FILES_GetMemoryMapping(pPathFile, ref Size, ref MapName, ref PacketSize, pMapping, ref PagesPerSector);

			mapping = (FilesWrapper.MAPPING)Marshal.PtrToStructure(pMapping, typeof(FilesWrapper.MAPPING));
			sectors = new FilesWrapper.MAPPINGSECTOR[mapping.NbSectors];
			IntPtr sectorsStruct = mapping.pSectors;
			for (int i = 0; i < mapping.NbSectors; i++)
			{
				if (i == 0 && Path.GetExtension(pPathFile) == ".bin")
				{
					addressBin = (int)((FilesWrapper.MAPPINGSECTOR)Marshal.PtrToStructure(sectorsStruct, typeof(FilesWrapper.MAPPINGSECTOR))).dwStartAddress;
				}
					
				IntPtr ptrSector = sectorsStruct;
				// Record i sits at pSectors + i × SizeOf(MAPPINGSECTOR), so the pointer advances
				// one stride per record.
				sectorsStruct = sectorsStruct + Marshal.SizeOf(typeof(FilesWrapper.MAPPINGSECTOR));
				sectors[i] = (FilesWrapper.MAPPINGSECTOR)Marshal.PtrToStructure(ptrSector, typeof(FilesWrapper.MAPPINGSECTOR));
			}

			// Only the temporary MAPPING block is freed; mapping.pSectors must stay allocated for
			// FILES_FilterImageForOperation in DownloadToTarget.
			Marshal.FreeHGlobal(pMapping);

			return iStatus;
		}

		//Download To Target
		public int DownloadToTarget(string pathToImage, BackgroundWorker worker, ref int WorkerCnt, bool UseVerboseMessaging)
		{

			if (File.Exists(pathToImage))
			{
				if (FilesWrapper.FILES_ImageFromFile(pathToImage, ref Handle, 1) == (uint)FilesWrapper.ERRORS.FILES_NOERROR)
				{
					iStatus2 = 0;
					String nameImage = "IMAGE";
					FilesWrapper.FILES_SetImageName(Handle, nameImage);

					string extension = Path.GetExtension(pathToImage);
					// Only .bin images get their addresses shifted; other formats keep the
					// addresses the library read from the file.
					if ((FilesWrapper.FILES_GetImageNbElement(Handle, out NbElements) == (uint)FilesWrapper.ERRORS.FILES_NOERROR) && (NbElements > 0) && (extension == ".bin"))
					{
						//memory ok, we just have to modify the addresses
						for (uint i = 0; i < NbElements; i++)
						{
							FilesWrapper.IMAGEELEMENT element = new FilesWrapper.IMAGEELEMENT();
							if (FilesWrapper.FILES_GetImageElement(Handle, i, ref element) == (uint)FilesWrapper.ERRORS.FILES_NOERROR)
							{
								// The first FILES_GetImageElement call supplies dwDataLength; the
								// buffer is sized from it, and the second call copies the bytes
								// in.
								element.Data = Marshal.AllocHGlobal((int)element.dwDataLength);
								if (FilesWrapper.FILES_GetImageElement(Handle, i, ref element) == (uint)FilesWrapper.ERRORS.FILES_NOERROR)
								{
									// E.g. addressBin 0x08000000 and element address 0x100 give
									// 0x08000100.
									element.dwAddress = element.dwAddress + (uint)addressBin;
									FilesWrapper.FILES_SetImageElement(Handle, i, false, element);
								}
								Marshal.FreeHGlobal(element.Data);
							}
						}
					}
					
					
					iStatus2 = 0;
					uint filteredNbElements = 0;

					//second param is a structure that is returned when the file has been opened
					iStatus2 = (int)FilesWrapper.FILES_FilterImageForOperation(Handle, ref mapping, (uint)FilesWrapper.FilesConstants.OPERATION_UPLOAD, optimize);
					if (iStatus2 == FilesWrapper.ERRORS.FILES_NOERROR)
					{
						iStatus2 = (int)FilesWrapper.FILES_GetImageNbElement(Handle, out filteredNbElements);
					}
				}
				else
				{
					Console.WriteLine("cannot open file {0}\n", pathToImage);
					if (STMWrapper.COM_is_Open() == 1)
					{
						STMWrapper.COM_Close();
					}
					return FilesWrapper.ERRORS.FILES_UNEXPECTEDERROR;
				}

				var progressbarPercent = 0;
				// The count is read again after filtering, so the loop and VerifyDownloadCode see
				// the filtered element count.
				if ((FilesWrapper.FILES_GetImageNbElement(Handle, out NbElements) == (uint)FilesWrapper.ERRORS.FILES_NOERROR) && (iStatus2 == FilesWrapper.ERRORS.FILES_NOERROR))
				{
					// Starts at 1, so an image with no elements returns 1 instead of 0.
					uint iStatus = 1;
					for (uint i = 0; i < NbElements; i++)
					{

						Trace.WriteLine(String.Format(CultureInfo.CurrentCulture, "Writing {0} elements", NbElements));
						FilesWrapper.IMAGEELEMENT element = new FilesWrapper.IMAGEELEMENT();

						if (worker.CancellationPending == true)
						{
							return (int)ProgStates.PROG_CANCEL;
						}

						// Writing covers 0–90 of the progress range, e.g. i = 5 of 10 gives 45.
						progressbarPercent = (int)(90 * i / NbElements);

						if (FilesWrapper.FILES_GetImageElement(Handle, i, ref element) == (uint)FilesWrapper.ERRORS.FILES_NOERROR)
						{
							element.Data = Marshal.AllocHGlobal((int)element.dwDataLength);
							if (FilesWrapper.FILES_GetImageElement(Handle, i, ref element) == (uint)FilesWrapper.ERRORS.FILES_NOERROR)
							{
								byte[] dataToFlash = new byte[(int)(element.dwDataLength)];
								Marshal.Copy(element.Data, dataToFlash, 0, (int)(element.dwDataLength));
								Marshal.FreeHGlobal(element.Data);

								iStatus = STMWrapper.STBL_DNLOAD(element.dwAddress, dataToFlash, element.dwDataLength, optimize);

								string message;
								// A nonzero download status is retried as a verify of the same
								// bytes. If that verify passes, writing continues and the
								// Programmed message shows status 0.
								if (iStatus != 0)
								{
									message = String.Format("Verifying page {1} ({2:X}), Status {0} ", iStatus, i, element.dwAddress);
									worker.ReportProgress(WorkerCnt + progressbarPercent, new PluginEventMessage(PluginEventMessage.EventTypes.Note, UseVerboseMessaging ? message : null));

									iStatus = STMWrapper.STBL_VERIFY(element.dwAddress, dataToFlash, element.dwDataLength, optimize);

									if (iStatus != 0)
									{
										if (STMWrapper.COM_is_Open() == 1)
										{
											STMWrapper.COM_Close();
										}
										// A failed verify closes the port and returns PROG_CANCEL,
										// leaving WorkerCnt unchanged.
										return (int)ProgStates.PROG_CANCEL;
									}
									else
									{
										worker.ReportProgress(WorkerCnt + progressbarPercent, new PluginEventMessage(PluginEventMessage.EventTypes.Note, UseVerboseMessaging ? "Verified OK - continuing" : null));
									}
								}

								message = String.Format("Programmed page {1} ({2:X}), Status {0} ", iStatus, i, element.dwAddress);
								worker.ReportProgress(WorkerCnt + progressbarPercent, new PluginEventMessage(PluginEventMessage.EventTypes.Note, UseVerboseMessaging ? message : null));
							}
							else
							{
								Marshal.FreeHGlobal(element.Data);
							}
						}
					}
					// Adds only the last element's share, e.g. 10 elements end at i = 9, adding
					// 81.
					WorkerCnt = WorkerCnt + progressbarPercent;

					return (int)iStatus;
				}
				else
				{
					return (int)ProgStates.PROG_DOWNLOAD;
				}
			}
			else
			{
				return (int)ProgStates.PROG_DOWNLOAD;
			}
		}

		//Verify Download
		public int VerifyDownloadCode(BackgroundWorker worker, ref int WorkerCnt, bool UseVerboseMessaging)
		{
			uint Status = 0;
			int verifyProgress = 0;
			// Stops at the first nonzero Status, which becomes the return value; with NbElements 0
			// it returns 0.
			for (uint i = 0; (int)i < (int)NbElements && Status == 0; ++i)
			{

				FilesWrapper.IMAGEELEMENT element = new FilesWrapper.IMAGEELEMENT();
				element.dwDataLength = 1;
				if (worker.CancellationPending == true)
				{
					return (int)ProgStates.PROG_CANCEL;
				}

				if (FilesWrapper.FILES_GetImageElement(Handle, i, ref element) == (uint)FilesWrapper.ERRORS.FILES_NOERROR)
				{
					element.Data = Marshal.AllocHGlobal((int)element.dwDataLength);
					if (FilesWrapper.FILES_GetImageElement(Handle, i, ref element) == (uint)FilesWrapper.ERRORS.FILES_NOERROR)
					{
						byte[] dataToVerify = new byte[(int)(element.dwDataLength)];
						Marshal.Copy(element.Data, dataToVerify, 0, (int)(element.dwDataLength));
						Marshal.FreeHGlobal(element.Data);

						byte bToUpgrade = 1;
						Status = STMWrapper.STBL_VERIFY(element.dwAddress, dataToVerify, element.dwDataLength, bToUpgrade);

						// On failure the port is closed, but progress is still reported for this
						// element before the loop condition ends the run.
						if (Status != 0)
							if (STMWrapper.COM_is_Open() == 1)
							{
								STMWrapper.COM_Close();
							}

						String message = "Verifying Sector Status  " + Status.ToString() + "  -  page " + i.ToString() + "  -  Address  " + String.Format("{0:X}", element.dwAddress);


						// Float division gives 0–100, e.g. i = 3 of 4 gives 75. WorkerCnt itself
						// is not advanced by this method.
						verifyProgress = (int)(100 * ((float)i / NbElements));


						if (UseVerboseMessaging == true)
						{
							worker.ReportProgress(WorkerCnt + verifyProgress, new PluginEventMessage(PluginEventMessage.EventTypes.Note, message));
						}
						else
						{
							worker.ReportProgress(WorkerCnt + verifyProgress, new PluginEventMessage(PluginEventMessage.EventTypes.Note, null));
						}
					}
					else
					{
						Marshal.FreeHGlobal(element.Data);
					}
				}

			}

			return (int)Status;
		}

		public byte EraseTarget(BackgroundWorker worker)
		{
			IntPtr pPagesNumbers = new IntPtr(0);
			// Cancellation is checked once, before the erase starts; PROG_CANCEL is narrowed to
			// byte to fit the return type.
			if (worker.CancellationPending == true)
			{
				return (byte)ProgStates.PROG_CANCEL;
			}

			// Sends 0xFFFF with a null page-list pointer and returns the bootloader's byte status
			// unchanged.
			byte iStatus = STMWrapper.STBL_ERASE(0xFFFF, pPagesNumbers);

			return iStatus;
		}
	}
}
