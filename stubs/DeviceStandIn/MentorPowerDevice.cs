// Stand-in for a Mentor MP drive's power stage processor reached through its control board: the control board
// takes the Modbus RTU frame that makes it bridge the line, then the power stage's H8 boot mode and the boot loader
// the MentorMPPower_Flash plug-in downloads answer as on an H8/Tiny (TinyDevice).
// It answers exactly what MentorMpPowerFlash.cs sends, nothing more.
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// Control board bridge, then H8 boot mode and boot loader
    /// </summary>
    public class MentorPowerDevice : TinyDevice
    {
        /// <summary>
        /// Modbus RTU write single register: slave 1, register 0x2655 = 1 (bridge mode on); no reply is read
        /// </summary>
        private static readonly byte[] BridgeFrame = { 0x01, 0x06, 0x26, 0x55, 0x00, 0x01, 0x53, 0x52 };

        /// <summary>
        /// One programming run: waits for the bridge frame, then answers as the H8 power stage processor
        /// </summary>
        protected override void Serve()
        {
            var received = new List<byte>();
            while (!received.SequenceEqual(BridgeFrame))
            {
                received.Add(ReadByte());
                if (received.Count > BridgeFrame.Length)
                {
                    received.RemoveAt(0);
                }
            }
            base.Serve();
        }
    }
}
