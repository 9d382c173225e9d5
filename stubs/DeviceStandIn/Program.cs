// Stand-in for the devices SPFlash programs (not the maker's firmware): chooses the boot protocol to play.
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceStandIn
{
    /// <summary>
    /// DeviceStandIn protocol device-path image-file [options]
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The boot protocols, by the name given on the command line
        /// </summary>
        private static readonly Dictionary<string, Func<Device>> Protocols = new Dictionary<string, Func<Device>>
        {
            { "family16x", () => new Family16xDevice() },
            { "mentorpower", () => new MentorPowerDevice() },
            { "tiny", () => new TinyDevice() },
            { "sh2boot", () => new Sh2BootDevice() },
            { "r8cboot", () => new R8cBootDevice() },
            { "ecmp", () => new EcmpDevice() },
            { "stm32boot", () => new Stm32BootDevice() },
        };

        private static int Main(string[] args)
        {
            Func<Device> create;
            if (args.Length < 3 || !Protocols.TryGetValue(args[0], out create))
            {
                Console.WriteLine("Usage: DeviceStandIn protocol device-path image-file [options]");
                Console.WriteLine("Protocols: " + string.Join(", ", Protocols.Keys));
                return 1;
            }
            var device = create();
            device.ImageFile = args[2];
            device.Options = args.Skip(3).ToArray();
            device.Run(args[1]);
            return 0;
        }
    }
}
