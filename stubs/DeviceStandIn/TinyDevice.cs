// Stand-in for a Renesas H8/Tiny target (SM-I/O 32, SM-Lon, FXMP25, Affinity BA, H8 Tiny board, Mentor MP Power stage):
// the H8 boot mode, then the boot loader the Tiny20MFamily_Flash plug-in downloads into it.
// It answers exactly what Tiny20MFamilyFlash.cs sends, nothing more; the device end of a pty has no bit rate,
// so a change of bit rate only changes the BRR value the boot loader reports.
namespace DeviceStandIn
{
    /// <summary>
    /// H8/Tiny boot mode and boot loader
    /// </summary>
    public class TinyDevice : Device
    {
        /// <summary>
        /// One programming run: boot mode (0x00 → 0x00 until 0x55, flash erased → 0xAA, loader length echoed,
        /// loader bytes echoed → 0xAA), then the boot loader's commands until the page download ends
        /// </summary>
        protected override void Serve()
        {
            byte command;
            while ((command = ReadByte()) != 0x55)
            {
                if (command == 0x00)
                {
                    Write(0x00);
                }
            }
            EraseAll();
            Write(0xAA);
            var length = ReadBytes(2);
            Write(length);
            Write(ReadBytes((length[0] << 8) | length[1]));
            Write(0xAA);

            // BRR of the serial interface at 20 MHz: 0x40 is 9600 baud
            byte bitRateRegister = 0x40;
            while (true)
            {
                switch (ReadByte())
                {
                    case 0x00:
                        Write(0x00);
                        break;
                    case 0x04:
                        Write(bitRateRegister);
                        break;
                    case 0x05:
                        bitRateRegister = ReadByte();
                        break;
                    case 0x03:
                        Write(0x01);
                        ReceivePages();
                        return;
                }
            }
        }
    }
}
