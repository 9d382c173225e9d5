using System;
using System.IO;
using System.Text;

namespace BIN2MOT
{
    /// <summary>
    /// Converts a binary file into Motorola S-record text. It writes an S0 header holding the
    /// output file name, data records of at most 32 bytes each, and an S9 end record only if one is
    /// asked for. Every numeric switch is read as hex.
    /// </summary>
    class Program
    {
        const int InputFileNameArgNumber = 0;
        const string OutputFileNameArg = "/o:";
        const string InputBaseAddressArg = "/iba";
        const string OutputBaseAddressArg = "/oba";
        const string DataLengthArg = "/l";
        const string S9RecordValueArg = "/s9";
        const string HelpArg = "/?";

        static void Main(string[] args)
        {
            //Show help

            if (args.Length < 1 || ArgumentIsPresent(args, HelpArg))
            {
                ShowHelp();
                return;
            }
            //Get the input file
            var inputFileName = args[InputFileNameArgNumber];

            //Check it exists
            if (!File.Exists(inputFileName))
            {
                OutputError(string.Format(System.Globalization.CultureInfo.CurrentCulture, "The input file {0} doesn't exist", inputFileName));
                return;
            }

            // Defaults read from offset 0, number output addresses from 0 and copy to end of file,
            // since a dataLength of int.MaxValue is never reached.
            var inputBaseAddress = 0;
            var outputBaseAddress = 0;
            var dataLength = int.MaxValue;
            ushort s9RecordValue = 0;

            var showS9Record = false;

            string outputFileName;

            // Bad hex or a value too large for int or ushort throws from Parse below. The catch
            // turns it into one error message plus the help text.
            try
            {
                //Create the default output file name (input file folder + \ + input file name + mot)
                if (Path.IsPathRooted(inputFileName))
                {
                    // Rooted inputs keep their own folder. Relative ones get ".\" so the default
                    // name always carries a directory part.
                    outputFileName = Path.GetDirectoryName(inputFileName) + "\\" + Path.GetFileNameWithoutExtension(inputFileName) + ".mot";
                }
                else
                {
                    outputFileName = ".\\" +
                                     Path.ChangeExtension(inputFileName, ".mot");
                }

                //Now check for overriding arguments
                var outputFileArgumentValue = GetArgumentValue(args, OutputFileNameArg, ':');
                //Override with the output file name if set
                if (outputFileArgumentValue != null)
                {
                    //Make sure we create the output folder if necessary
                    var dirName = Path.GetDirectoryName(outputFileArgumentValue);
                    // An empty directory name means the current folder, so nothing is created.
                    if (!string.IsNullOrEmpty(dirName) && !Directory.Exists(dirName))
                    {
                        Directory.CreateDirectory(dirName);
                    }
                    outputFileName = outputFileArgumentValue;
                    //Add the default filename if only a path was specified
                    if (string.IsNullOrEmpty(Path.GetFileName(outputFileName)))
                    {
                        outputFileName = outputFileName.TrimEnd(new[] { '\\' });
                        outputFileName = string.Format("{0}\\{1}.{2}", outputFileName, Path.GetFileNameWithoutExtension(inputFileName), "mot");
                    }
                }

                //If we don't have an output file we're unable to continue
                if (string.IsNullOrEmpty(outputFileName))
                {
                    OutputError("Unable to create output file name, please fully specify it as the second argument");
                    return;
                }


                //Now the rest of the arguments remain
                var value = GetArgumentValue(args, InputBaseAddressArg, ':');
                if (value != null)
                {
                    // Hex with no prefix, e.g. "/iba:100" starts reading at byte 256.
                    inputBaseAddress = int.Parse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                }

                value = GetArgumentValue(args, OutputBaseAddressArg, ':');
                if (value != null)
                {
                    outputBaseAddress = int.Parse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                }

                value = GetArgumentValue(args, DataLengthArg, ':');
                if (value != null)
                {
                    dataLength = int.Parse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                }

                value = GetArgumentValue(args, S9RecordValueArg, ':');
                if (value != null)
                {
                    s9RecordValue = ushort.Parse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
                    // Without /s9 no end record is written; with it the parsed value fills the
                    // record's 16-bit address field.
                    showS9Record = true;
                }
            }
            catch (Exception)
            {
                OutputError("Bad input argument(s)");
                ShowHelp();
                return;
            }


            //Open our input file then
            using (var inputFileStream = new FileStream(inputFileName, FileMode.Open, FileAccess.Read))
            {
                // An offset equal to the length would leave no data, so it is rejected too; an
                // empty file is always rejected here.
                if (inputFileStream.Length <= inputBaseAddress)
                {
                    OutputError("Input file is too short for supplied input base address value");
                    return;
                }

                // StreamWriter replaces any existing output file.
                using (var sw = new StreamWriter(outputFileName))
                {
                    //First output our S0 Header record
                    sw.WriteLine(CreateS0Record(Path.GetFileName(outputFileName)));

                    //Move the stream along to the base address
                    inputFileStream.Seek(inputBaseAddress, SeekOrigin.Begin);

                    // Output addresses count from /oba by bytes written, independent of the input
                    // offset, so /iba and /oba together relocate the data.
                    var outputBufferAddress = outputBaseAddress;
                    //Loop over the input file reading data off it and generating
                    //S1 records as we go
                    var totalBytesRead = 0;
                    // 32 matches the per-record limit enforced by CreateDataRecord.
                    var dataBuffer = new byte[32];

                    while (totalBytesRead < dataLength)
                    {

                        //read in our data
                        var bytesRead = inputFileStream.Read(dataBuffer, 0, 32);
                        // Read returns 0 at end of file, which ends the loop when /l asks for more
                        // than remains.
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        totalBytesRead += bytesRead;
                        //Handle scenario where we read more than our data length
                        if (totalBytesRead > dataLength)
                        {
                            // Trims the last block so exactly dataLength bytes go out. With /l:28
                            // (40 bytes), reads of 32 and 32 total 64, so the second record keeps
                            // 32 - 24 = 8 bytes.
                            bytesRead -= totalBytesRead - dataLength;
                        }

                        //Write our data record out
                        sw.WriteLine(CreateDataRecord(outputBufferAddress, dataBuffer, bytesRead));
                        outputBufferAddress += bytesRead;
                    }

                    if (showS9Record)
                    {
                        sw.WriteLine(CreateS9Record(s9RecordValue));
                    }

                }

            }

            Console.WriteLine("Completed OK");
        }

        /// <summary>
        /// Only the argument is upper-cased, so argumentName must already be upper case to match; a
        /// prefix match is enough.
        /// </summary>
        private static bool ArgumentIsPresent(System.Collections.Generic.IEnumerable<string> args, string argumentName)
        {
            foreach (var s in args)
            {
                if (s.ToUpperInvariant().StartsWith(argumentName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Count 03 covers two address bytes plus the checksum. Value 0x1234 gives "S9031234B6",
        /// since 03+12+34 = 0x49 and its complement is 0xB6.
        /// </summary>
        private static string CreateS9Record(ushort s9RecordValue)
        {
            var sb = new StringBuilder("03");
            sb.Append(s9RecordValue.ToString("X4"));
            sb.Append(ComputeChecksum(sb.ToString()));

            // The type is prepended only after the checksum, because ComputeChecksum parses every
            // character pair as hex.
            sb.Insert(0, "S9");

            return sb.ToString();
        }

        private static void ShowHelp()
        {
            Console.Write(Resources.Help);
            Console.WriteLine();
        }

        private static string CreateS0Record(string fileName)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }

            var sb = new StringBuilder();

            //maximum S0 record name length is 11 characters

            if (fileName.Length > 11)
            {
                fileName = fileName.Substring(0, 11);
            }

            //The record length includes count of address bytes (always 4), count
            //of data bytes, count of the checksum byte leaving the high nibble
            //of the record type byte ("S") off.  This gives a maximum value below 255
            var recordSize = (4 + (fileName.Length * 2) + 2) / 2;   //address = 4 always

            //length
            sb.Append(recordSize.ToString("X2"));
            //address
            sb.Append("0000");
            //The record data, in this instance the file name in ascii characters
            foreach (var c in fileName)
            {
                // Each character becomes two hex digits of its code. "a.mot" (5 chars) gives a
                // count of (4+10+2)/2 = 8: two address bytes, five name bytes and one checksum
                // byte.
                var i = (int)c;
                sb.Append(i.ToString("X2"));
            }
            //Add the checksum
            sb.Append(ComputeChecksum(sb.ToString()));

            // Prepended last for the same reason as in CreateS9Record: the checksum input must be
            // hex pairs only.
            sb.Insert(0, "S0");

            return sb.ToString();
        }

        /// <summary>
        /// Builds an S1, S2 or S3 record depending on whether the address fits in 2, 3 or 4 bytes.
        /// </summary>
        private static string CreateDataRecord(
            int address, byte[] bytes, int bytesToWrite)
        {
            if (bytesToWrite > 32)
            {
                throw new ArgumentException(
                    "Too many bytes present in data for a single S1 record");
            }

            if (bytesToWrite > bytes.Length)
            {
                throw new ArgumentException(
                    "Record data is shorter than the number of requested bytes");
            }



            //Determine record type first
            //Default S1, 2 byte address
            var addressCharSize = 2;
            var addressFormatString = "X4";
            var recordType = "S1";

            //Now check for more sophisticated instances
            //Each bit up to 16 requires an extra hex char
            //Each type increase requires a higher type
            if (address > 65535)
            {
                // 65535 and 16777215 are 0xFFFF and 0xFFFFFF, the largest 2- and 3-byte addresses.
                if (address > 16777215)
                {
                    recordType = "S3";
                    addressFormatString = "X8";
                    addressCharSize = 4;    // 4 bytes
                }
                else
                {
                    recordType = "S2";
                    addressFormatString = "X6";
                    addressCharSize = 3;    // 3 bytes
                }
            }

            // Count = data bytes + address bytes + 1 checksum byte. For example, 32 bytes at
            // 0x1000 give 32+2+1 = 35, written "23".
            var sb = new StringBuilder((bytesToWrite + 1 + addressCharSize).ToString("X2"));   //length
            sb.Append(address.ToString(addressFormatString));     //address

            //The record data
            for (var i = 0; i < bytes.Length && i < bytesToWrite; i++)
            {
                var b = bytes[i];
                sb.Append(b.ToString("X2"));
            }
            //Add the checksum
            sb.Append(ComputeChecksum(sb.ToString()));

            sb.Insert(0, recordType);

            return sb.ToString();
        }

        /// <summary>
        /// Generates the 1's complement of the sum of the data's bytes
        /// </summary>
        /// <param name="input"></param>
        /// <returns>a Motorola checksum</returns>
        private static string ComputeChecksum(string input)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            // An odd length would leave half a byte unparsed; every caller here passes whole hex
            // pairs.
            if ((input.Length & 0x01) != 0)
            {
                throw new ArgumentException("input string has odd length");
            }

            var sum = 0;

            //Loop 2 chars at a time
            for (var i = 0; i < input.Length; i += 2)
            {
                var pairString = input.Substring(i, 2);
                var pairValue = byte.Parse(
                    pairString, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture);
                sum += pairValue;
            }
            //Output the 1's complement of the checksum
            var result = (byte)~sum;
            // The cast keeps the low 8 bits of the complemented sum, e.g. a sum of 0x149 gives
            // 0xB6.
            return result.ToString("X2");
        }

        private static void OutputError(string errorMessage)
        {
            Console.WriteLine(string.Format("BIN2MOT error : {0}", errorMessage));
        }

        /// <summary>
        /// Accepts "/iba:100" or "/iba 100" (value in the next array slot). Returns null when the
        /// switch is absent or is last with nothing after it.
        /// </summary>
        private static string GetArgumentValue(string[] args, string argument, char seperator)
        {
            var upperArgument = argument.ToUpperInvariant();

            //Find the desired value
            var i = 0;
            for (; i < args.Length; i++)
            {
                // The first argument whose upper-case form starts with the name wins.
                if (args[i].ToUpperInvariant().StartsWith(upperArgument))
                    break;
            }

            //Handle exception of arg not present
            if (i >= args.Length)
            {
                return null;
            }

            //Handle trimming excess whitespace
            var theArgument = args[i];
            var theArgumentUpper = theArgument.Trim(new[] { ' ', seperator }).ToUpperInvariant();

            // Trimming spaces and the separator from both sides makes "/iba:" alone equal "/IBA",
            // so the value is taken from the next argument.
            if (theArgumentUpper == upperArgument.Trim(new[] { ' ', seperator }))
            {
                //Handle the exception that the arg's value is in the next array pos
                if (i >= args.Length - 1)
                {
                    return null;
                }
                return args[i + 1];
            }
            //Extract the value manually
            return args[i].Substring(args[i].IndexOf(seperator) + 1);
        }
    }
}
