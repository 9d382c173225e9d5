// Stand-in for the Renesas R8C standard serial I/O mode boot ROM of the Unidrive M600-M800 Standard Keypad,
// the Unidrive M400 Keypad and R8C microcontrollers, with the keypad boot code's terminate command 01 D0,
// that the R8CFamily_Flash plug-in drives. It answers exactly what R8CFamilyFlash.cs sends, nothing more:
// bit-rate selection B0-B4 echoed (the device end of a pty has no bit rate), ID check F5, status read 70,
// erase all A7 D0 and 256-byte page programming 41. Option id=<14 hex digits> sets the 7-byte ID code;
// without it the device is unprotected and every ID check passes.
using System;
using System.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// R8C standard serial I/O mode
    /// </summary>
    public class R8cBootDevice : Device
    {
        /// <summary>
        /// ID check result in status register 1 (SRD1 bits 3-2): 00 not checked, 01 mismatch, 11 verified
        /// </summary>
        private byte _idCheck;

        /// <summary>
        /// Answers commands until the terminate command 01 D0
        /// </summary>
        protected override void Serve()
        {
            string idOption = Options.FirstOrDefault(o => o.StartsWith("id="));
            byte[] idCode = idOption == null ? null : Enumerable.Range(0, 7).Select(i => Convert.ToByte(idOption.Substring(3 + i * 2, 2), 16)).ToArray();
            while (true)
            {
                byte command = ReadByte();
                switch (command)
                {
                    case 0xB0: // bit-rate selection: 9600, 19200, 38400, 57600, 115200
                    case 0xB1:
                    case 0xB2:
                    case 0xB3:
                    case 0xB4:
                        Write(command);
                        break;
                    case 0xF5: // ID check: address 00FFDF, length 7, ID code
                        var frame = ReadBytes(11);
                        _idCheck = idCode == null || idCode.SequenceEqual(frame.Skip(4)) ? (byte)0x0C : (byte)0x04;
                        break;
                    case 0x70: // status read: SRD (ready), SRD1
                        Write(0x80, _idCheck);
                        break;
                    case 0xA7: // erase all unlocked blocks
                        if (ReadByte() == 0xD0 && _idCheck == 0x0C)
                        {
                            EraseAll();
                        }
                        break;
                    case 0x41: // page program: A15-A8, A23-A16, 256 bytes
                        var page = ReadBytes(258);
                        if (_idCheck == 0x0C)
                        {
                            long start = ((long)page[1] << 16) | ((long)page[0] << 8);
                            for (int i = 0; i < 256; i++)
                            {
                                // Writing 0xFF leaves a cell erased
                                if (page[2 + i] != 0xFF)
                                {
                                    Program(start + i, page, 2 + i, 1);
                                }
                            }
                        }
                        break;
                    case 0x01: // terminate (keypad boot code)
                        if (ReadByte() == 0xD0)
                        {
                            Write(0x01);
                            return;
                        }
                        break;
                }
            }
        }
    }
}
