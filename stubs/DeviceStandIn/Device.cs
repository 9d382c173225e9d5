// Stand-in for the devices SPFlash programs (not the maker's firmware): the base of each boot-protocol class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DeviceStandIn
{
    /// <summary>
    /// A device at the device end of the serial line: reads the host's bytes, answers them
    /// and keeps a flash image (0xFF where nothing was programmed) that it writes to a file
    /// </summary>
    public abstract class Device
    {
        private Stream _input;
        private Stream _output;

        /// <summary>
        /// Programmed memory, address to byte; addresses not present read as erased (0xFF)
        /// </summary>
        protected readonly SortedDictionary<long, byte> Flash = new SortedDictionary<long, byte>();

        /// <summary>
        /// Gets or sets the file the flash image is written to
        /// </summary>
        public string ImageFile { get; set; }

        /// <summary>
        /// Options given after the image file on the command line
        /// </summary>
        public string[] Options { get; set; }

        /// <summary>
        /// Opens the device end of the line and runs the protocol until the line closes
        /// </summary>
        public void Run(string devicePath)
        {
            _input = new FileStream(devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _output = new FileStream(devicePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            Console.WriteLine("{0} ready on {1}", GetType().Name, devicePath);
            try
            {
                while (true)
                {
                    Serve();
                    SaveImage();
                }
            }
            catch (IOException)
            {
                // The line was closed
            }
            finally
            {
                SaveImage();
            }
        }

        /// <summary>
        /// Answers the host for one programming run
        /// </summary>
        protected abstract void Serve();

        /// <summary>
        /// Reads one byte from the host, waiting for it
        /// </summary>
        protected byte ReadByte()
        {
            int value = _input.ReadByte();
            if (value < 0)
            {
                throw new EndOfStreamException();
            }
            return (byte)value;
        }

        /// <summary>
        /// Reads a number of bytes from the host
        /// </summary>
        protected byte[] ReadBytes(int count)
        {
            var bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = ReadByte();
            }
            return bytes;
        }

        /// <summary>
        /// Sends bytes to the host
        /// </summary>
        protected void Write(params byte[] bytes)
        {
            _output.Write(bytes, 0, bytes.Length);
            _output.Flush();
        }

        /// <summary>
        /// Erases the whole flash image
        /// </summary>
        protected void EraseAll()
        {
            Flash.Clear();
        }

        /// <summary>
        /// Programs bytes into the flash image
        /// </summary>
        protected void Program(long address, byte[] data, int offset, int count)
        {
            for (int i = 0; i < count; i++)
            {
                Flash[address + i] = data[offset + i];
            }
        }

        /// <summary>
        /// Receives the SPZ / H8 boot loaders' 259-byte page frames [address &gt;&gt; 14][(address &gt;&gt; 8) &amp; 0x3F][256 data][checksum]
        /// (all bytes summing to 0), answering 0x01 (0x06 on a checksum error; option status=&lt;hex&gt;: that byte instead of 0x01),
        /// until the frame of page 0xFF 0x00 that ends the download; the pages are programmed when that frame arrives, a download
        /// cut short programs nothing.
        /// The device end of a pty has no bit rate: each frame is answered no sooner than its 259 bytes take on the wire
        /// at 115200 baud (the fastest rate the plug-ins offer), as on a real line
        /// </summary>
        protected void ReceivePages()
        {
            var pages = new List<byte[]>();
            string status = Array.Find(Options, o => o.StartsWith("status="));
            while (true)
            {
                var frame = ReadBytes(259);
                Thread.Sleep(259 * 10 * 1000 / 115200);
                byte sum = 0;
                foreach (var b in frame)
                {
                    sum += b;
                }
                Write(sum != 0 ? (byte)0x06 : status == null ? (byte)0x01 : Convert.ToByte(status.Substring(7), 16));
                if (sum == 0 && frame[0] == 0xFF && frame[1] == 0x00)
                {
                    break;
                }
                if (sum == 0)
                {
                    pages.Add(frame);
                }
            }
            foreach (var frame in pages)
            {
                Program(((long)frame[0] << 14) | ((long)frame[1] << 8), frame, 2, 256);
            }
        }

        /// <summary>
        /// Reads a byte of the flash image
        /// </summary>
        protected byte ReadFlash(long address)
        {
            byte value;
            return Flash.TryGetValue(address, out value) ? value : (byte)0xFF;
        }

        /// <summary>
        /// Writes the programmed bytes to the image file as S3 records, 16 bytes a record at most
        /// </summary>
        protected void SaveImage()
        {
            if (ImageFile == null)
            {
                return;
            }
            var text = new StringBuilder();
            var record = new List<byte>();
            long start = 0;
            long next = -1;
            foreach (var pair in Flash)
            {
                if (pair.Key != next || record.Count == 16)
                {
                    AppendRecord(text, start, record);
                    start = pair.Key;
                }
                record.Add(pair.Value);
                next = pair.Key + 1;
            }
            AppendRecord(text, start, record);
            File.WriteAllText(ImageFile, text.ToString());
        }

        private static void AppendRecord(StringBuilder text, long address, List<byte> data)
        {
            if (data.Count == 0)
            {
                return;
            }
            var bytes = new List<byte> { (byte)(data.Count + 5), (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address };
            bytes.AddRange(data);
            int sum = 0;
            text.Append("S3");
            foreach (var b in bytes)
            {
                text.Append(b.ToString("X2"));
                sum += b;
            }
            text.Append(((byte)~sum).ToString("X2")).Append('\n');
            data.Clear();
        }
    }
}
