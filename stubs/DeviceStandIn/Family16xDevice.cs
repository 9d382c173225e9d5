// Stand-in for a Family16x target (solutions module, keypad, M'Ax, C16x board with external AMD flash):
// the Infineon C16x boot-strap loader, then the SPZ boot loader the Family16x_Flash plug-in downloads into it.
// It answers exactly what Family16XFlash.cs sends, nothing more.
namespace DeviceStandIn
{
    /// <summary>
    /// C16x boot-strap loader and SPZ boot loader with an AMD flash
    /// </summary>
    public class Family16xDevice : Device
    {
        /// <summary>
        /// One programming run: boot strap (0x00 → identification byte 0x55, 704 loader bytes → 0x00), then the
        /// SPZ boot loader's commands until the page download ends
        /// </summary>
        protected override void Serve()
        {
            while (ReadByte() != 0x00)
            {
            }
            Write(0x55);
            ReadBytes(704);
            Write(0x00);
            while (true)
            {
                switch (ReadByte())
                {
                    case 0x00:
                        // Boot loader running
                        Write(0x00);
                        break;
                    case 0x01:
                        // Flash manufacturer: AMD
                        Write(0x01);
                        break;
                    case 0x06:
                        EraseBlock(ReadByte());
                        Write(0x02);
                        break;
                    case 0x03:
                        Write(0x01);
                        ReceivePages();
                        return;
                }
            }
        }

        /// <summary>
        /// Erases the AMD boot-block sector whose address is code &lt;&lt; 14: 16 KB at 0 and at 0x4000 (the two 8 KB sectors 0x4000 and 0x6000 share code 1), 32 KB at 0x8000, else 64 KB
        /// </summary>
        private void EraseBlock(byte code)
        {
            long address = (long)code << 14;
            long size = code <= 1 ? 0x4000 : code == 2 ? 0x8000 : 0x10000;
            for (long a = address; a < address + size; a++)
            {
                Flash.Remove(a);
            }
        }
    }
}
