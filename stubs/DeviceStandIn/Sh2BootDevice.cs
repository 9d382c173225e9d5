// Stand-in for the Renesas SH-2 boot mode ROM (SH7080, SH7211, SH7216: SM-Applications Plus and Lite V2,
// SM-Register, Mentor MP, Unidrive M600-M800) that the Family7080_Flash plug-in drives. It answers exactly
// what Family7080Flash.cs sends, nothing more: bit-rate matching, device and clock-mode inquiry/selection,
// programming size (128 bytes), bit-rate change (the device end of a pty has no bit rate), erase, user boot
// MAT (0x42) and user MAT (0x43) selection, 0x50 programming frames and the end frame 0x50 FFFFFFFF.
// The user MAT is the image file; the user boot MAT is written to the image file + ".boot".
using System.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// SH-2 boot mode
    /// </summary>
    public class Sh2BootDevice : Device
    {
        /// <summary>
        /// Programming size reported to the 0x27 inquiry
        /// </summary>
        private const int ProgrammingSize = 128;

        /// <summary>
        /// Device code ("7080") and product name reported to the 0x20 inquiry
        /// </summary>
        private static readonly byte[] DeviceCodeAndName = { 0x37, 0x30, 0x38, 0x30, 0x53, 0x48, 0x37, 0x30, 0x38, 0x30 };

        private readonly MemoryArea _userBootMat = new MemoryArea();
        private bool _userBootMatSelected;

        /// <summary>
        /// Answers commands until an end frame, that is one MAT's download: a packed file takes two
        /// </summary>
        protected override void Serve()
        {
            _userBootMat.ImageFile = ImageFile + ".boot";
            while (true)
            {
                byte command = ReadByte();
                switch (command)
                {
                    case 0x00: // bit-rate matching
                        Write(0x00);
                        break;
                    case 0x55: // end of bit-rate matching
                        Write(0xE6);
                        break;
                    case 0x20: // supported device inquiry: one device
                        Reply(new byte[] { 0x30, (byte)(DeviceCodeAndName.Length + 2), 0x01, (byte)DeviceCodeAndName.Length }.Concat(DeviceCodeAndName).ToArray());
                        break;
                    case 0x10: // device selection
                        var device = ReadBytes(6);
                        Acknowledge(command, device, device.Skip(1).Take(4).SequenceEqual(DeviceCodeAndName.Take(4)) ? (byte)0x06 : (byte)0x21, 0x90);
                        break;
                    case 0x21: // clock mode inquiry: one mode
                        Reply(0x31, 0x01, 0x00);
                        break;
                    case 0x11: // clock mode selection
                        Acknowledge(command, ReadBytes(3), 0x06, 0x91);
                        break;
                    case 0x27: // programming size inquiry
                        Reply(0x37, 0x02, ProgrammingSize >> 8, ProgrammingSize & 0xFF);
                        break;
                    case 0x3F: // new bit rate selection
                        Acknowledge(command, ReadBytes(9), 0x06, 0xBF);
                        break;
                    case 0x06: // confirmation at the new bit rate
                        Write(0x06);
                        break;
                    case 0x40: // transition to the programming/erasure state: both MATs erased
                        EraseAll();
                        _userBootMat.Erase();
                        Write(0x06);
                        break;
                    case 0x42: // user boot MAT programming selection
                    case 0x43: // user MAT programming selection
                        _userBootMatSelected = command == 0x42;
                        Write(0x06);
                        break;
                    case 0x50: // 128-byte programming, or the end frame
                        var address = ReadBytes(4);
                        if (address.All(b => b == 0xFF))
                        {
                            Acknowledge(command, address.Concat(ReadBytes(1)).ToArray(), 0x06, 0xD0);
                            _userBootMat.Save();
                            return;
                        }
                        var data = address.Concat(ReadBytes(ProgrammingSize + 1)).ToArray();
                        if (Acknowledge(command, data, 0x06, 0xD0))
                        {
                            long start = ((long)address[0] << 24) | ((long)address[1] << 16) | ((long)address[2] << 8) | address[3];
                            for (int i = 0; i < ProgrammingSize; i++)
                            {
                                // Writing 0xFF leaves a cell erased
                                if (data[4 + i] != 0xFF)
                                {
                                    if (_userBootMatSelected)
                                    {
                                        _userBootMat.Store(start + i, data[4 + i]);
                                    }
                                    else
                                    {
                                        Program(start + i, data, 4 + i, 1);
                                    }
                                }
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Sends a response with its checksum (all bytes add up to 0)
        /// </summary>
        private void Reply(params byte[] bytes)
        {
            Write(bytes.Concat(new[] { (byte)-bytes.Sum(b => b) }).ToArray());
        }

        /// <summary>
        /// Answers a command frame: the given answer when its checksum is right, else the error code and 0x11
        /// </summary>
        private bool Acknowledge(byte command, byte[] frame, byte answer, byte error)
        {
            bool checksumRight = (byte)(command + frame.Sum(b => b)) == 0;
            if (checksumRight && answer == 0x06)
            {
                Write(0x06);
            }
            else
            {
                Write(error, checksumRight ? answer : (byte)0x11);
            }
            return checksumRight;
        }

        /// <summary>
        /// A second memory area with its own image file
        /// </summary>
        private sealed class MemoryArea : Device
        {
            public void Store(long address, byte value)
            {
                Flash[address] = value;
            }

            public void Erase()
            {
                EraseAll();
            }

            public void Save()
            {
                SaveImage();
            }

            protected override void Serve()
            {
            }
        }
    }
}
