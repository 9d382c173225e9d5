/*
 * Converts a Motorola S-record file into a flat binary image from the command line, then reports
 * the image's length, path and CRC-32. Main first lets CheckForHelpDisplay show usage. Otherwise
 * GetParameters fills the static fields from the arguments, and CreateBinFile reads them to build
 * and write the image, setting BinaryFileLength and BinFileCrc. Main then prints those values. The
 * static fields are the only channel between these steps, so CreateBinFile must run after
 * GetParameters. Any exception is reduced to its message, printed, and sets the exit code to 1.
 */
using System;
using System.IO;
using System.Reflection;
using SPFlashPlugIn;

namespace SPFlash
{
    class Program
    {
        // SP flash utility verions and release date
        public static string Version = "V01.00.01.00";
        public static string Date = "26/10/11";

        // SP flash 
        public static long MaskLength;
        /// <summary>
        /// Length of the image actually written, set by CreateBinFile as the larger of the mask
        /// length and the end of the data after the offset; Main only reads it for the report.
        /// </summary>
        public static long BinaryFileLength;
        public static byte Padding;
        /// <summary>
        /// Signed shift added to every record address to get its index in the output array; with
        /// /O-256, data at address 256 lands at index 0.
        /// </summary>
        public static int Offset;
        public static string InputMotPath;
        public static string OutputBinPath;
        public static bool QuietFlag;
        public static bool OffsetFlag;
        /// <summary>
        /// CRC-32 of the file as written to disk, filled by CreateBinFile and printed by Main as
        /// eight hex digits.
        /// </summary>
        public static uint BinFileCrc;


        static void Main(string[] args)
        {
            try
            {
                // A true result means usage was shown, so no conversion runs and the exit code
                // stays 0.
                if (!CheckForHelpDisplay(args))
                {                                                            
                    // Retrieve input parameters
                    GetParameters(args);

                    // Output the bin file
                    CreateBinFile();

                    // Inform user of success
                    if (!QuietFlag)
                    {
                        System.Console.WriteLine("MOT2BIN " + Version + System.Environment.NewLine + 
                                                "Brightline Drives - " + Date + System.Environment.NewLine + 
                                                "File length: " + BinaryFileLength + " Bytes" + System.Environment.NewLine +
                                                "Location   : " + OutputBinPath + System.Environment.NewLine + 
                                                "CRC        : 0x" + String.Format("{0:X8}", BinFileCrc) + " (Big-endian)" + System.Environment.NewLine +
                                                "Binary file created successfully.");
                    }
                    else
                    {
                        System.Console.WriteLine("Binary file created successfully.");
                    }
                }
            }
            catch (Exception err)
            {
                System.Console.WriteLine("Error: " + err.Message);
                // A non-zero exit code lets calling scripts detect that any step failed; only the
                // message survives, because the inner catches rethrow just err.Message.
                System.Environment.ExitCode = 1;
            }
        }    

     
        /// <summary>
        /// Retrieves input parameters
        /// </summary>
        static void GetParameters(string[] args)
        {
            // default case:
            InputMotPath = "";			// .Mot file path 
            OutputBinPath = "";			// .Bin file path 
            // A zero mask means the image is only as long as the data end requires, and the
            // padding pre-fill loop does nothing.
            MaskLength = 0;             // length of .Bin file
            Padding = 0xFF;             // value to pad data up to mask length with
            Offset = 0;                 // offset to add to (and subtract from) data start address
            QuietFlag = false;          // do not display bin file crc, byte length etc.
            OffsetFlag = false;         // add offset to data start address
            
            // Options are matched case-insensitively by prefix, and their numbers are parsed as
            // decimal. A later repeat of an option or file type overrides an earlier one, and
            // arguments with any other extension are ignored.
            for (uint i = 0; i < args.Length; i++)
            {
                // Check command line arguments
                if (args[i].ToLower().StartsWith("/l"))
                {
                    try
                    {
                        // Convert.ToUInt32 rejects empty, negative, non-numeric or over-large
                        // text, and each of these is reported as the /Ln error.
                        MaskLength = Convert.ToUInt32(args[i].Substring(2));
                    }
                    catch
                    {
                        throw new Exception("Invalid binary file length (/Ln)");
                    }
                }
                else if (args[i].ToLower().StartsWith("/p"))
                {
                    try
                    {
                        // Accepts decimal 0 to 255; anything else makes Convert.ToByte throw,
                        // which is reported as the /Pn error.
                        Padding = Convert.ToByte(args[i].Substring(2));
                        if (Padding > 255) { throw new Exception(); }
                    }
                    catch
                    {
                        throw new Exception("Invalid padding (/Pn)");
                    }
                }
                else if (args[i].ToLower().StartsWith("/o"))
                {
                    try
                    {
                        // Negative values are accepted, shifting data toward address 0.
                        Offset = Convert.ToInt32(args[i].Substring(2));
                        OffsetFlag = true;
                    }
                    catch
                    {
                        throw new Exception("Invalid offset (/On)");
                    }
                }
                else if (args[i].ToLower().StartsWith("/q"))
                {
                    QuietFlag = true;
                }
                else
                {
                    try
                    {
                        if (args[i] != "")
                        {
                            if (Path.GetExtension(args[i]).ToLower() == ".mot")
                            {
                                Assembly app = Assembly.GetEntryAssembly();
                                string workingDir = Path.GetDirectoryName(app.Location);
                                if (workingDir == null)
                                {
                                    throw new Exception("Unable to obtain directory name");
                                }
                                // The process working directory is switched to the executable's
                                // folder before resolving, so a relative path such as ..\MyMot.mot
                                // is taken relative to the executable, not the shell's current
                                // folder.
                                Directory.SetCurrentDirectory(workingDir);

                                // Rebuilds the absolute path from its folder and file name; the
                                // file must already exist or conversion stops here.
                                InputMotPath = Path.GetDirectoryName(Path.GetFullPath(args[i])) + "\\" + Path.GetFileName(args[i]);
                                if (!File.Exists(InputMotPath))
                                {
                                    throw new Exception("Invalid mot file path");
                                }
                            }
                            else if (Path.GetExtension(args[i]).ToLower() == ".bin")
                            {
                                // Resolved against whatever current directory is in effect now,
                                // which is the executable's folder only if a .mot argument came
                                // earlier on the command line.
                                OutputBinPath = Path.GetDirectoryName(Path.GetFullPath(args[i])) + "\\" + Path.GetFileName(args[i]);

                                // create directory if it doesn't exist
                                if (!Directory.Exists(OutputBinPath))
                                {
                                    // Creates the folder that will hold the .bin file;
                                    // CreateDirectory leaves an existing folder untouched.
                                    string dirname = Path.GetDirectoryName(OutputBinPath);
                                    if (dirname == null)
                                    {
                                        throw new Exception("Unable to obtain directory name");
                                    }
                                    Directory.CreateDirectory(dirname);
                                }
                            }
                        }
                    }
                    catch (Exception err)
                    {
                        throw new Exception(err.Message);
                    }
                }
            }

            // check parameters
            if (InputMotPath == "")
            {
                // The input file is the only required argument.
                throw new Exception("Mot file path missing");
            }
            if (OutputBinPath == "")
            {
                // The default output sits beside the input with the same base name, e.g.
                // C:\fw\app.mot gives C:\fw\app.bin.
                OutputBinPath = Path.GetDirectoryName(Path.GetFullPath(InputMotPath)) + "\\" + Path.GetFileNameWithoutExtension(InputMotPath) + ".bin";
            }
        }


        /// <summary>
        /// Extracts data from an input MOT file and outputs a bin file
        /// </summary>
        static void CreateBinFile()
        {
            try
            {
                MotorolaHexFile motHexFile = new MotorolaHexFile();
                motHexFile.Load(InputMotPath);

                // Convert.ToInt32 throws OverflowException when the lowest record address exceeds
                // Int32.MaxValue, and that surfaces as an error message.
                long motStartAddress = Convert.ToInt32(motHexFile.StartAddress);
                // Span from the lowest record address to the end of the highest-addressed record,
                // gaps included.
                long motDataLength = motHexFile.DataLength();
                long motDataStart = motHexFile.StartAddress;
                long bytesRead = 0;

                // Determine the data file length (max of MaskLength and data length)
                if (motDataStart + motDataLength + Offset > MaskLength)
                {
                    BinaryFileLength = motDataStart + motDataLength + Offset;
                }
                else
                {
                    BinaryFileLength = MaskLength;
                }

                // Allocate memory for the binary data
                byte[] binFileContents = new byte[BinaryFileLength];       

                // Write padding to block length
                for (int i = 0; i < MaskLength; i++)
                {
                    if (i < BinaryFileLength)
                    {
                        binFileContents[i] = Padding;
                    }
                }

                // Walks the data in 256-byte chunks from the first record address. The loop stops
                // once the copied count reaches the data span, so the last chunk may run past the
                // data end.
                while (bytesRead < motDataLength)
                {
                    byte[] chunk;
                    // Removing used records keeps later searches short. The last argument is the
                    // room left before the mask end, so gap bytes inside a chunk get the padding
                    // only up to the mask and remain 0 beyond it.
                    motHexFile.GetDataBlock(motStartAddress, 256, Padding, out chunk, true, MaskLength - motStartAddress - Offset);
                    
                    long dataLength;
                    // Clips the final chunk so it cannot write past the array. With start 256,
                    // length 1000 and no mask, the fourth chunk starts at 1024 and copies 1256 -
                    // 1024 = 232 bytes, so bytesRead reaches exactly 1000.
                    if ((BinaryFileLength - (motStartAddress + Offset)) > 256)
                    {
                        dataLength = 256;
                    }
                    else
                    {
                        dataLength = BinaryFileLength - (motStartAddress + Offset);
                    }

                    for (int i = 0; i < dataLength; i++)
                    {
                        // The destination index is the record address plus the offset, so that sum
                        // must be at least 0 or the array write throws.
                        binFileContents[motStartAddress + Offset + i] = chunk[i];
                    }

                    bytesRead += dataLength;
                    motStartAddress += dataLength;
                }
                
                // Write the bin file
                FileStream bin = File.Create(OutputBinPath, 256, FileOptions.None);
                BinaryWriter binWriter = new BinaryWriter(bin);
                // Writes the whole array in one call; File.Create truncates any existing file at
                // that path.
                binWriter.Write(binFileContents);
                // Closing flushes the bytes to disk before the CRC is computed from the file by
                // its path.
                binWriter.Close();
                bin.Close();

                // Return the Crc to use when loading this flash module                
                BinFileCrc = CrcGenerator.Crc32File(OutputBinPath);
                
            }
            catch (Exception err)
            {
                // Only the message is kept, so Main prints a single error line whatever the
                // exception type.
                throw new Exception(err.Message);
            }
        }
               
        /// <summary>
        /// Display usage prompt when required
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private static bool CheckForHelpDisplay(string[] args)
        {
            bool helpFlag = false;
            // Scans every argument, so /? anywhere takes precedence over all other options.
            for (uint i = 0; i < args.Length; i++)
            {
                // check command line arguments
                if (args[i].ToLower().StartsWith("/?"))
                {
                    helpFlag = true;
                }
            }
            // No arguments also counts as a help request, preceded by a beep and an error line.
            if (helpFlag || args.Length == 0)
            {
                if (args.Length == 0)
                {
                    System.Console.Beep();
                    System.Console.WriteLine("ERROR: Not enough arguments." + System.Environment.NewLine);
                }

                System.Console.WriteLine("MOT2BIN.exe for Brightline Drives " + Version + " (" + Date + ")" + System.Environment.NewLine +
                                        System.Environment.NewLine + "Syntax: MOT2BIN [/option] motfile [binfile]" + System.Environment.NewLine +
                                        "  motfile is the Motorola S Record input file" + System.Environment.NewLine +
                                        "  binfile is the binary file to create" + System.Environment.NewLine + System.Environment.NewLine +
                                        "  option  may be any of the following:" + System.Environment.NewLine + System.Environment.NewLine +

                                        "    /Ln  Padding mask length (bytes)" + System.Environment.NewLine +
                                        "    /Pn  Pad data for mask (0-255)" + System.Environment.NewLine +
                                        "    /On  Address offset (to add to Motorola records)" + System.Environment.NewLine +
                                        "    /Q   Do not display bin file CRC (big-endian), length, status..." + System.Environment.NewLine +
                                        "         except errors and success message." + System.Environment.NewLine + System.Environment.NewLine +
                                        "    /?   Display this message" + System.Environment.NewLine + System.Environment.NewLine +

                                        "Example: " + System.Environment.NewLine +
                                        "    MOT2BIN.exe /L262144 /O256 /P255 /Q \"C:\\MyMot.mot\" \"C:\\bin\\MyBin.bin\"" + System.Environment.NewLine + 
                                        "    MOT2BIN.exe /O-256 \"MyMot.mot\" " + System.Environment.NewLine +
                                        "    MOT2BIN.exe \"..\\MyMot.mot\" \"..\\output\\bin\\MyBin.bin\"" + System.Environment.NewLine +
                                        System.Environment.NewLine + "Press ENTER to exit..." + System.Environment.NewLine);
                // Blocks until Enter is pressed; returning true then tells Main to skip
                // conversion.
                System.Console.ReadLine();

                return true;
            }

            return false;
        }
    }
}
