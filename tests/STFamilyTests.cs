using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// STFamily_Flash (STM32 through the STBLLIB and Files stand-ins) run by StandAloneProgrammer with the STM32 boot ROM
/// stand-in on a serial line (ports 75-78). Every progress message is collected: the console example polls them
/// and can miss the completion message, which the thread pool may deliver just before "Closing serial port".
/// </summary>
public class STFamilyTests : IDisposable
{
    private static readonly string Plugin = Path.Combine(SerialLine.Build, "Targets", "STFamily_Flash.dll");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "spflash-stfamily-" + Guid.NewGuid().ToString("N"));

    /// <summary>Two regions, the later one first, with lengths that are no multiple of 4</summary>
    private static readonly Tuple<uint, byte[]>[] Regions =
    {
        Tuple.Create(0x08001002u, Enumerable.Range(0, 50).Select(i => (byte)(i * 13 + 1)).ToArray()),
        Tuple.Create(0x08000000u, Enumerable.Range(0, 301).Select(i => (byte)(i * 7 + 3)).ToArray())
    };

    public STFamilyTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    /// <summary>Writes the regions as Intel hex (with extended linear address records) or as S3 records</summary>
    private string WriteFile(string name, bool intel)
    {
        var text = new StringBuilder();
        Action<byte[]> record = bytes => text.Append(string.Concat(bytes.Select(b => b.ToString("X2"))))
            .Append(((byte)(intel ? -bytes.Sum(b => b) : ~bytes.Sum(b => b))).ToString("X2")).Append('\n');
        foreach (var region in Regions)
        {
            if (intel)
            {
                text.Append(':');
                record(new byte[] { 2, 0, 0, 4, (byte)(region.Item1 >> 24), (byte)(region.Item1 >> 16) });
            }
            for (int i = 0; i < region.Item2.Length; i += 16)
            {
                uint address = region.Item1 + (uint)i;
                var data = region.Item2.Skip(i).Take(16);
                text.Append(intel ? ":" : "S3");
                record((intel ? new[] { (byte)data.Count(), (byte)(address >> 8), (byte)address, (byte)0 }
                              : new[] { (byte)(data.Count() + 5), (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address }).Concat(data).ToArray());
            }
        }
        text.Append(intel ? ":00000001FF\n" : "S70508000000F2\n");
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text.ToString());
        return path;
    }

    /// <summary>Programs a file through StandAloneProgrammer; returns the error message (null on success) and every message reported</summary>
    private static string Program(string port, string target, string file, List<string> messages)
    {
        var done = new ManualResetEventSlim();
        Exception error = null;
        new StandAloneProgrammer(port, "115200", target, Plugin, false, 0, 0, true).ProgramTarget(file,
            (s, e) => { lock (messages) messages.Add(((PluginEventMessage)e.UserState).Description); },
            (s, e) => { error = e.Error; done.Set(); }, null);
        Assert.True(done.Wait(60000), "the run did not end");
        Func<bool> completed = () => { lock (messages) return messages.Any(m => m != null && m.StartsWith("Completed successfully")); };
        for (int i = 0; error == null && i < 500 && !completed(); i++)
        {
            Thread.Sleep(20);
        }
        return error?.Message;
    }

    /// <summary>The stand-in's flash image (S3 records), address to byte</summary>
    private static Dictionary<long, byte> Flash(string imageFile)
    {
        var flash = new Dictionary<long, byte>();
        foreach (var line in File.ReadAllLines(imageFile))
        {
            var bytes = Enumerable.Range(0, line.Length / 2 - 1).Select(i => Convert.ToByte(line.Substring(2 + i * 2, 2), 16)).ToArray();
            for (int i = 5; i < bytes.Length - 1; i++)
            {
                flash[(bytes[1] << 24 | bytes[2] << 16 | bytes[3] << 8 | bytes[4]) + i - 5] = bytes[i];
            }
        }
        return flash;
    }

    [Theory]
    [InlineData("Unidrive M100 - M400 User")]
    [InlineData("Unidrive M100 - M400 Large Frame Power")]
    [InlineData("Unidrive M100 - M400 Frame A - D Power")]
    [InlineData("STM32F1 (256Kb High Density)")]
    [InlineData("STM32F1 (128Kb Med Density)")]
    [InlineData("STM32F1 (256Kb High Density) - Verified")]
    [InlineData("SI I/O")]
    public void EachTargetIsProgrammedFromIntelHexAndS19Files(string target)
    {
        foreach (var intel in new[] { true, false })
        {
            var messages = new List<string>();
            using (var line = new SerialLine(75, "stm32boot"))
            {
                Assert.Null(Program(line.Port, target, WriteFile(intel ? "app.hex" : "app.s19", intel), messages));
                line.Dispose();
                var flash = Flash(line.ImageFile);
                Assert.All(Regions, r => Assert.Equal(r.Item2, r.Item2.Select((b, i) => flash[r.Item1 + i])));
            }
            Assert.Contains(messages, m => m != null && m.StartsWith("Completed successfully in"));
            // Only the verified target reads the flash back, element by element
            Assert.Equal(target.EndsWith("Verified") ? 2 : 0, messages.Count(m => m != null && m.StartsWith("Verifying Sector Status  0 ")));
        }
    }

    [Fact]
    public void ASilentTargetAndAFileInNeitherFormatEndWithTheCodesMessages()
    {
        using (var line = new SerialLine(76, "stm32boot", "silent"))
        {
            Assert.Equal("An unexpected error occurred Communication failed - verify target connection",
                Program(line.Port, "SI I/O", WriteFile("app.hex", true), new List<string>()));
        }
        foreach (var name in new[] { "app.txt", "text.hex" })
        {
            File.WriteAllText(Path.Combine(_dir, name), "Neither Intel hex nor S-records\n");
            using (var line = new SerialLine(name == "app.txt" ? 77 : 78, "stm32boot"))
            {
                Assert.Equal("An unexpected error occurred Programming flash failed",
                    Program(line.Port, "Unidrive M100 - M400 User", Path.Combine(_dir, name), new List<string>()));
                line.Dispose();
                Assert.Empty(File.ReadAllText(line.ImageFile));
            }
        }
    }
}
