using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// Family16x, MentorMP Power and Tiny20M targets programmed through ProgramTarget.exe (StandAloneProgrammer)
/// and the device stand-ins on a serial line (ports 80-84)
/// </summary>
public class PluginProgrammingTests : IDisposable
{
    private static readonly string Targets = Path.Combine(SerialLine.Build, "Targets");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "spflash-plugins-" + Guid.NewGuid().ToString("N"));

    public PluginProgrammingTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    private static byte[] Data(int length, int seed)
    {
        return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
    }

    /// <summary>Writes regions (address, data) as Intel hex (addresses below 0x10000) or S2 records</summary>
    private string WriteFile(string name, bool intel, params Tuple<int, byte[]>[] regions)
    {
        var text = new StringBuilder();
        foreach (var region in regions)
        {
            for (int i = 0; i < region.Item2.Length; i += 16)
            {
                int address = region.Item1 + i;
                var chunk = region.Item2.Skip(i).Take(16).ToArray();
                var bytes = (intel ? new[] { (byte)chunk.Length, (byte)(address >> 8), (byte)address, (byte)0 }
                                   : new[] { (byte)(chunk.Length + 4), (byte)(address >> 16), (byte)(address >> 8), (byte)address }).Concat(chunk).ToArray();
                int sum = bytes.Sum(b => b);
                text.Append(intel ? ":" : "S2").Append(string.Concat(bytes.Select(b => b.ToString("X2"))))
                    .Append(((byte)(intel ? -sum : ~sum)).ToString("X2")).Append('\n');
            }
        }
        text.Append(intel ? ":00000001FF\n" : "S804000000FB\n");
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text.ToString());
        return path;
    }

    /// <summary>A file that does not start on a page boundary, with a gap, and a one-byte file (its time budget is under one page frame)</summary>
    private string[] UnalignedAndShortFiles(bool intel)
    {
        return new[]
        {
            WriteFile("unaligned", intel, Tuple.Create(0x1010, Data(0x220, 3)), Tuple.Create(0x8000, Data(8, 5))),
            WriteFile("short", intel, Tuple.Create(0xC000, new byte[] { 0x5A }))
        };
    }

    /// <summary>
    /// Asserts that the image holds exactly the file's data: each page with file data holds it (0xFF elsewhere in the page),
    /// no other page is programmed
    /// </summary>
    private static void AssertImageHolds(string file, string imageFile, bool intel)
    {
        Assert.NotEmpty(File.ReadAllLines(imageFile));
        var image = new MotorolaHexFile();
        image.Load(imageFile);
        Func<long, byte[]> fileBlock;
        long start, end;
        if (intel)
        {
            var hex = new IntelHexFile();
            hex.Load(file);
            start = hex.StartAddress & ~0xFFL;
            end = hex.StartAddress + hex.DataLength();
            fileBlock = a => { byte[] b; return hex.GetDataBlock(a, 256, 0xFF, out b, false) ? b : null; };
        }
        else
        {
            var mot = new MotorolaHexFile();
            mot.Load(file);
            start = mot.StartAddress & ~0xFFL;
            end = mot.StartAddress + mot.DataLength();
            fileBlock = a => { byte[] b; return mot.GetDataBlock(a, 256, 0xFF, out b, false) ? b : null; };
        }
        Assert.True(image.StartAddress >= start && image.StartAddress + image.DataLength() <= ((end + 255) & ~0xFFL), "image outside the file's pages");
        for (long page = start; page < end; page += 256)
        {
            byte[] programmed;
            bool hasData = image.GetDataBlock(page, 256, 0xFF, out programmed, false);
            var expected = fileBlock(page);
            Assert.Equal(expected != null, hasData);
            if (expected != null)
            {
                Assert.Equal(expected, programmed);
            }
        }
    }

    /// <summary>Programs each file on a fresh line and checks the run's completion and the image</summary>
    private void ProgramAndCheck(int port, string protocol, string baud, string target, string plugin, bool intel, string options, params string[] files)
    {
        foreach (var file in files)
        {
            using (var line = new SerialLine(port, protocol))
            {
                // MentorMP Power asks for the programming cable in a MessageBox: press Enter on it as a user does (Xvfb)
                bool running = true;
                var answer = Task.Run(() =>
                {
                    while (running && protocol == "mentorpower")
                    {
                        Process.Start(new ProcessStartInfo("xdotool", "search --onlyvisible --name \"Action required\" windowfocus key Return") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
                        Thread.Sleep(300);
                    }
                });
                var output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} {baud} \"{target}\" {Path.Combine(Targets, plugin)} {file} {options}", 30000);
                running = false;
                answer.Wait();
                line.Dispose();
                Assert.Contains("Completed successfully", output);
                Assert.Contains("Programming finished", output);
                AssertImageHolds(file, line.ImageFile, intel);
            }
        }
    }

    [Fact]
    public void Family16xProgramsUnalignedAndShortIntelHexFiles()
    {
        var files = UnalignedAndShortFiles(true);
        ProgramAndCheck(80, "family16x", "57600", "SM-Profibus", "Family16x_Flash.dll", true, "", files[0]);
        ProgramAndCheck(80, "family16x", "38400", "MP-Keypad", "Family16x_Flash.dll", true, "/erase", files[1]);
    }

    [Fact]
    public void Family16xRangeErasesAndProgramsOnlyTheBlocksInTheRange()
    {
        // Then the range 0x4000-0x80FF: the 16 KB block at 0x4000 (two 8 KB sectors) is erased whole, the block at 0 is kept
        var first = WriteFile("first", true, Tuple.Create(0, Data(256, 1)), Tuple.Create(0x6000, Data(256, 2)), Tuple.Create(0x8000, Data(256, 3)));
        var second = WriteFile("second", true, Tuple.Create(0, Data(256, 4)), Tuple.Create(0x4000, Data(256, 5)), Tuple.Create(0x8000, Data(256, 6)));
        using (var line = new SerialLine(83, "family16x"))
        {
            foreach (var options in new[] { $"{first}", $"{second} /range:4000-80FF" })
                Assert.Contains("Completed successfully", SerialLine.Run("ProgramTarget.exe", $"{line.Port} 57600 \"SM-CAN\" {Path.Combine(Targets, "Family16x_Flash.dll")} {options}"));
            line.Dispose();
            var image = new MotorolaHexFile();
            image.Load(line.ImageFile);
            Assert.Equal(0x8100, image.DataLength());
            foreach (var region in new[] { Tuple.Create(0, Data(256, 1)), Tuple.Create(0x4000, Data(256, 5)), Tuple.Create(0x6000, Enumerable.Repeat((byte)0xFF, 256).ToArray()), Tuple.Create(0x8000, Data(256, 6)) })
            {
                byte[] programmed;
                image.GetDataBlock(region.Item1, 256, 0xFF, out programmed, false);
                Assert.Equal(region.Item2, programmed);
            }
        }
    }

    [Fact]
    public void MentorMpPowerProgramsUnalignedAndShortSRecordFiles()
    {
        var files = UnalignedAndShortFiles(false);
        ProgramAndCheck(81, "mentorpower", "115200", "Mentor MP Power", "MentorMPPower_Flash.dll", false, "", files);
    }

    [Fact]
    public void Tiny20MProgramsUnalignedAndShortSRecordFilesAfterTheBaudRateChange()
    {
        var files = UnalignedAndShortFiles(false);
        ProgramAndCheck(82, "tiny", "38400", "SM-I/O 32", "Tiny20MFamily_Flash.dll", false, "", files);
    }

    [Fact]
    public void ConnectionTimesOutWhenNoDeviceAnswers()
    {
        var file = UnalignedAndShortFiles(false)[1];
        using (var line = new SerialLine(84, null))
        {
            var output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} 9600 \"FXMP25 Power\" {Path.Combine(Targets, "Tiny20MFamily_Flash.dll")} {file}");
            Assert.Contains("Couldn't connect to target", output);
            Assert.Contains("Programming failed", output);
        }
    }
}
