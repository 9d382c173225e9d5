// Stand-in for the STM32 USART boot ROM (AN3155; not ST's code), as STFamily_Flash reaches it through the STBLLIB stand-in.
using System.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// STM32F1 system-memory boot loader: syncs on 0x7F, then answers GET, GET_ID, READ, WRITE,
    /// global ERASE and readout protect / unprotect (each ending in a reset: it waits for 0x7F again),
    /// with its flash at 0x08000000. Option "silent": never answers the sync.
    /// </summary>
    public class Stm32BootDevice : Device
    {
        private const byte Ack = 0x79;
        private const byte Nack = 0x1F;

        /// <summary>
        /// Boot loader version 2.2 and the commands its GET lists (STM32F1)
        /// </summary>
        private static readonly byte[] GetAnswer = { Ack, 0x0B, 0x22, 0x00, 0x01, 0x02, 0x11, 0x21, 0x31, 0x43, 0x63, 0x73, 0x82, 0x92, Ack };

        private bool _readProtected;

        protected override void Serve()
        {
            // After a reset the boot loader waits for 0x7F to find the baud rate
            while (ReadByte() != 0x7F || Options.Contains("silent"))
            {
            }
            Write(Ack);

            while (true)
            {
                byte command = ReadByte();
                if ((ReadByte() ^ command) != 0xFF)
                {
                    Write(Nack);
                    continue;
                }
                switch (command)
                {
                    case 0x00: // GET
                        Write(GetAnswer);
                        break;
                    case 0x02: // GET_ID: product ID 0x414 (high density)
                        Write(Ack, 0x01, 0x04, 0x14, Ack);
                        break;
                    case 0x11: // READ MEMORY
                        long address = ReadProtectedOrAddress();
                        if (address >= 0)
                        {
                            byte count = ReadByte();
                            if ((ReadByte() ^ count) != 0xFF)
                            {
                                Write(Nack);
                                break;
                            }
                            Write(Ack);
                            Write(Enumerable.Range(0, count + 1).Select(i => ReadFlash(address + i)).ToArray());
                        }
                        break;
                    case 0x31: // WRITE MEMORY
                        address = ReadProtectedOrAddress();
                        if (address >= 0)
                        {
                            byte count = ReadByte();
                            byte[] data = ReadBytes(count + 1);
                            if (data.Aggregate(count, (sum, b) => (byte)(sum ^ b)) != ReadByte())
                            {
                                Write(Nack);
                                break;
                            }
                            Program(address, data, 0, data.Length);
                            Write(Ack);
                        }
                        break;
                    case 0x43: // ERASE: only the global form, FF 00
                        if (_readProtected)
                        {
                            Write(Nack);
                            break;
                        }
                        Write(Ack);
                        if (ReadByte() == 0xFF && ReadByte() == 0x00)
                        {
                            EraseAll();
                            Write(Ack);
                        }
                        else
                        {
                            Write(Nack);
                        }
                        break;
                    case 0x82: // READOUT PROTECT, then reset
                        Write(Ack);
                        _readProtected = true;
                        Write(Ack);
                        return;
                    case 0x92: // READOUT UNPROTECT: mass erase, then reset
                        Write(Ack);
                        EraseAll();
                        _readProtected = false;
                        Write(Ack);
                        return;
                    default:
                        Write(Nack);
                        break;
                }
            }
        }

        /// <summary>
        /// After a READ or WRITE command: NACK while read-protected, else ACK, then the address and its XOR
        /// (ACK and the address, or NACK and -1)
        /// </summary>
        private long ReadProtectedOrAddress()
        {
            if (_readProtected)
            {
                Write(Nack);
                return -1;
            }
            Write(Ack);
            byte[] bytes = ReadBytes(5);
            if ((bytes[0] ^ bytes[1] ^ bytes[2] ^ bytes[3]) != bytes[4])
            {
                Write(Nack);
                return -1;
            }
            Write(Ack);
            return (long)bytes[0] << 24 | (long)bytes[1] << 16 | (long)bytes[2] << 8 | bytes[3];
        }
    }
}
