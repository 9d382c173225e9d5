// Stand-in for a Unidrive M600-M800 drive or a GT8 / Olympian LCD keypad answering ECMP (Modbus RTU function 66),
// as Code_Tables.ECMP.ECmpFunctions drives it for the RatingTableUpdater and Lcd_Keypad plug-ins. It answers
// exactly what they send, nothing more: parameter read 10 (values given as options menu.param=value, e.g. 11.63=0;
// other parameters do not exist), file open 20 (create; read of a file written before), write 22, close 23
// (checking the length and CRC-32, else the InvalidLength / CrcError statuses) and delete 25. Option address=<n>
// sets the slave address (default 1); frames for other addresses or with a bad CRC get no answer. Each file closed
// correctly is written under the folder named by the image file without its extension, at its ECMP path
// (image /tmp/x.mot, path /power/101: /tmp/x/power/101). A frame starting with 00 instead of a slave address is
// the LCD keypad's /FW/APP line entering the keypad's R8C boot ROM, played by the base class until it terminates.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>
    /// ECMP drive / keypad, with the keypad's R8C boot ROM behind it
    /// </summary>
    public class EcmpDevice : R8cBootDevice
    {
        /// <summary>
        /// Files written and closed correctly, by ECMP path
        /// </summary>
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();

        /// <summary>
        /// Open files by handle: path and, for a file being created, the bytes written so far
        /// </summary>
        private readonly Dictionary<ushort, KeyValuePair<string, MemoryStream>> _handles = new Dictionary<ushort, KeyValuePair<string, MemoryStream>>();

        private ushort _lastHandle;

        /// <summary>
        /// Answers one ECMP request frame, or a whole R8C boot run when the frame starts with 00
        /// </summary>
        protected override void Serve()
        {
            byte slave = ReadByte();
            if (slave == 0x00)
            {
                base.Serve();
                return;
            }
            var frame = new List<byte> { slave };
            frame.AddRange(ReadBytes(7)); // 42, destination and source scheme 01 01, transaction, maximum length, request code
            byte code = frame[7];
            switch (code)
            {
                case 0x10: // read: 00 00 count, then menu and parameter (16 bits each) per parameter
                    frame.AddRange(ReadBytes(3));
                    frame.AddRange(ReadBytes(frame[10] * 4));
                    break;
                case 0x20: // file open: 00 mode 00 length(16) path
                    frame.AddRange(ReadBytes(5));
                    frame.AddRange(ReadBytes((frame[11] << 8) | frame[12]));
                    break;
                case 0x22: // file write: 00 handle(16) count(16) data
                    frame.AddRange(ReadBytes(5));
                    frame.AddRange(ReadBytes((frame[11] << 8) | frame[12]));
                    break;
                case 0x23: // file close: 00 handle(16) length(32) crc(32)
                    frame.AddRange(ReadBytes(11));
                    break;
                case 0x25: // file delete: 00 handle(16)
                    frame.AddRange(ReadBytes(3));
                    break;
            }
            var crc = ReadBytes(2);
            ushort expected = ModbusCrc(frame);
            if (crc[0] != (byte)expected || crc[1] != (byte)(expected >> 8) || slave != Address)
            {
                return;
            }

            byte[] body = frame.Skip(8).ToArray();
            byte[] payload;
            switch (code)
            {
                case 0x10:
                    payload = ReadParameter((body[3] << 8) | body[4], (body[5] << 8) | body[6]);
                    break;
                case 0x20:
                    payload = OpenFile(body[1], Encoding.ASCII.GetString(body, 5, body.Length - 5));
                    break;
                case 0x22:
                    payload = WriteFile((ushort)((body[1] << 8) | body[2]), body, 5);
                    break;
                case 0x23:
                    payload = CloseFile((ushort)((body[1] << 8) | body[2]), ReadUInt32(body, 3), ReadUInt32(body, 7));
                    break;
                case 0x25:
                    payload = DeleteFile((ushort)((body[1] << 8) | body[2]));
                    break;
                default:
                    return;
            }

            // Response: schemes 01 01, transaction, status Ok, 00, response code, 00, payload, CRC low byte first
            var reply = new List<byte> { slave, 0x42, 0x01, 0x01, frame[4], 0x00, 0x00, (byte)(0x80 | code), 0x00 };
            reply.AddRange(payload);
            ushort replyCrc = ModbusCrc(reply);
            reply.Add((byte)replyCrc);
            reply.Add((byte)(replyCrc >> 8));
            Write(reply.ToArray());
        }

        /// <summary>
        /// Gets the slave address (option address=n, default 1)
        /// </summary>
        private int Address
        {
            get
            {
                string option = Options.FirstOrDefault(o => o.StartsWith("address="));
                return option == null ? 1 : int.Parse(option.Substring(8));
            }
        }

        /// <summary>
        /// One parameter: count 1, status Ok, data type Int32, value; or status DoesNotExist (-4)
        /// </summary>
        private byte[] ReadParameter(int menu, int parameter)
        {
            string option = Options.FirstOrDefault(o => o.StartsWith(menu + "." + parameter + "="));
            if (option == null)
            {
                return new byte[] { 0x01, 0xFC };
            }
            int value = int.Parse(option.Substring(option.IndexOf('=') + 1));
            return new byte[] { 0x01, 0x00, 0x05, (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>
        /// File status and handle: create (2) always opens a new file; read (1) opens a file written before, else FileNotFound (-5)
        /// </summary>
        private byte[] OpenFile(byte mode, string path)
        {
            if (mode == 0x01 && !_files.ContainsKey(path))
            {
                return new byte[] { 0xFB, 0x00, 0x00 };
            }
            _lastHandle++;
            _handles[_lastHandle] = new KeyValuePair<string, MemoryStream>(path, mode == 0x02 ? new MemoryStream() : null);
            return new byte[] { 0x01, (byte)(_lastHandle >> 8), (byte)_lastHandle };
        }

        /// <summary>
        /// File status: Ok, or InvalidFileHandle (-1) for a handle not open for creating
        /// </summary>
        private byte[] WriteFile(ushort handle, byte[] body, int offset)
        {
            KeyValuePair<string, MemoryStream> file;
            if (!_handles.TryGetValue(handle, out file) || file.Value == null)
            {
                return new byte[] { 0xFF };
            }
            file.Value.Write(body, offset, body.Length - offset);
            return new byte[] { 0x01 };
        }

        /// <summary>
        /// File status: a file created is kept if the length and the CRC-32 given match it (Ok), else
        /// InvalidLength (-14) or CrcError (-13); a file opened for reading closes Ok
        /// </summary>
        private byte[] CloseFile(ushort handle, uint length, uint crc)
        {
            KeyValuePair<string, MemoryStream> file;
            if (!_handles.TryGetValue(handle, out file))
            {
                return new byte[] { 0xFF };
            }
            _handles.Remove(handle);
            if (file.Value != null)
            {
                byte[] data = file.Value.ToArray();
                if (data.Length != length)
                {
                    return new byte[] { 0xF2 };
                }
                if (Crc32(data) != crc)
                {
                    return new byte[] { 0xF3 };
                }
                _files[file.Key] = data;
                string path = LocalPath(file.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            return new byte[] { 0x01 };
        }

        /// <summary>
        /// File status: Ok, the file of the handle is deleted and the handle closed
        /// </summary>
        private byte[] DeleteFile(ushort handle)
        {
            KeyValuePair<string, MemoryStream> file;
            if (!_handles.TryGetValue(handle, out file))
            {
                return new byte[] { 0xFF };
            }
            _handles.Remove(handle);
            _files.Remove(file.Key);
            File.Delete(LocalPath(file.Key));
            return new byte[] { 0x01 };
        }

        /// <summary>
        /// The local file for an ECMP path, in the folder named by the image file
        /// </summary>
        private string LocalPath(string ecmpPath)
        {
            return Path.Combine(Path.ChangeExtension(ImageFile, null), ecmpPath.TrimStart('/'));
        }

        private static uint ReadUInt32(byte[] bytes, int offset)
        {
            return (uint)((bytes[offset] << 24) | (bytes[offset + 1] << 16) | (bytes[offset + 2] << 8) | bytes[offset + 3]);
        }

        /// <summary>
        /// CRC-16/MODBUS (polynomial 0xA001 reflected, initial value 0xFFFF), sent low byte first
        /// </summary>
        private static ushort ModbusCrc(IEnumerable<byte> bytes)
        {
            int crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            return (ushort)crc;
        }

        /// <summary>
        /// CRC-32 (polynomial 0xEDB88320 reflected, initial value and final XOR 0xFFFFFFFF)
        /// </summary>
        private static uint Crc32(byte[] bytes)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
