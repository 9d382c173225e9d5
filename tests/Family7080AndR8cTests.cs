using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// Family7080_Flash (SH-2 boot mode, plain and packed files) and R8CFamily_Flash (R8C keypads, ID code) programming
/// targets through ProgramTarget.exe (StandAloneProgrammer) and the sh2boot / r8cboot stand-ins; serial ports 85-89
/// </summary>
public class Family7080AndR8cTests : IDisposable
{
    private static readonly string Family7080 = Path.Combine(SerialLine.Build, "Targets", "Family7080_Flash.dll");
    private static readonly string R8c = Path.Combine(SerialLine.Build, "Targets", "R8CFamily_Flash.dll");
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "spflash-7080-r8c-" + Guid.NewGuid().ToString("N"));

    public Family7080AndR8cTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        Directory.Delete(_dir, true);
    }

    /// <summary>Data without 0xFF (a programmed 0xFF stays erased)</summary>
    private static byte[] Data(int length, int seed)
    {
        return Enumerable.Range(0, length).Select(i => (byte)((seed + i * 7) % 255)).ToArray();
    }

    /// <summary>Writes data as S3 records of 16 bytes</summary>
    private string WriteSRecords(string name, long start, byte[] data)
    {
        var text = new StringBuilder();
        for (int offset = 0; offset < data.Length; offset += 16)
        {
            long address = start + offset;
            var bytes = new[] { (byte)(Math.Min(16, data.Length - offset) + 5), (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)address }
                .Concat(data.Skip(offset).Take(16)).ToArray();
            text.Append("S3").Append(string.Concat(bytes.Select(b => b.ToString("X2")))).Append(((byte)~bytes.Sum(b => b)).ToString("X2")).Append('\n');
        }
        return WriteFile(name, text.ToString());
    }

    private string WriteFile(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>Asserts that an image written by a stand-in holds exactly the data at start</summary>
    private static void AssertImage(string imageFile, long start, byte[] data)
    {
        var image = new MotorolaHexFile();
        image.Load(imageFile);
        Assert.Equal(start, image.StartAddress);
        Assert.Equal(data.Length, image.DataLength());
        byte[] block;
        image.GetDataBlock(start, data.Length, 0xFF, out block, false);
        Assert.Equal(data, block);
    }

    private static string Program(SerialLine line, int baud, string target, string plugin, string file, string options = "")
    {
        return SerialLine.Run("ProgramTarget.exe", $"{line.Port} {baud} \"{target}\" {plugin} {file} {options}", 60000);
    }

    [Fact]
    public void Family7080ProgramsEachTargetFromAPlainFileIntoTheUserMat()
    {
        // Not on a 128-byte block boundary: the data ends in a third block
        var data = Data(0xA0, 1);
        var file = WriteSRecords("app.mot", 0x1070, data);
        var targets = new[] { "SM-Applications Plus", "SM-Applications Lite V2", "SM-Register", "Mentor MP", "Unidrive M600-M800",
            "Renesas SH-7211 (10.0MHz)", "Renesas SH-7080 (7.17MHz)", "Renesas SH-7216 (12.5MHz)" };
        foreach (var target in targets)
        {
            string output;
            var line = new SerialLine(85, "sh2boot");
            using (line)
            {
                output = Program(line, target.StartsWith("SM-R") ? 9600 : 115200, target, Family7080, file);
            }
            Assert.Contains("Completed successfully", output);
            AssertImage(line.ImageFile, 0x1070, data);
            Assert.Equal("", File.ReadAllText(line.ImageFile + ".boot"));
        }
    }

    [Fact]
    public void Family7080ProgramsAPackedFileBootPartIntoTheUserBootMatAndAppPartIntoTheUserMat()
    {
        // Both parts off 128-byte block boundaries, each ending in one more block
        var boot = Data(0x130, 5);
        var app = Data(0x1F0, 9);
        var packed = Path.Combine(_dir, "packed.mot");
        SerialLine.Run("PackTargetHexFiles.exe", $"-boot {WriteSRecords("boot.mot", 0x70, boot)} -app {WriteSRecords("app.mot", 0x20064, app)} -out {packed}");

        string output;
        var line = new SerialLine(86, "sh2boot");
        using (line)
        {
            output = Program(line, 57600, "Unidrive M600-M800", Family7080, packed);
        }
        Assert.Contains("Completed successfully", output);
        AssertImage(line.ImageFile + ".boot", 0x70, boot);
        AssertImage(line.ImageFile, 0x20064, app);
    }

    [Fact]
    public void R8cProgramsEachKeypadFromAnSRecordFileAt9600AndAtAHigherRate()
    {
        var targets = new[] { "Unidrive M600-M800 Standard Keypad", "Unidrive M400 Keypad", "Renesas R8C Series" };
        var bauds = new[] { 9600, 115200, 38400 };
        for (int i = 0; i < targets.Length; i++)
        {
            // Page-aligned for the first, not for the others: then the data ends in one more page
            long start = i == 0 ? 0x8000 : 0xC010 + i * 0x100;
            var data = Data(0x200, i);
            var file = WriteSRecords("keypad.mot", start, data);
            string output;
            var line = new SerialLine(87, "r8cboot");
            using (line)
            {
                output = Program(line, bauds[i], targets[i], R8c, file);
            }
            Assert.Contains("Completed successfully", output);
            AssertImage(line.ImageFile, start, data);
        }
    }

    [Fact]
    public void R8cKeypadWithAnIdCodeIsErasedAndProgrammedWithTheRightCode()
    {
        var data = Data(0x180, 3);
        var file = WriteSRecords("keypad.mot", 0x8000, data);
        string output;
        var line = new SerialLine(88, "r8cboot", "id=4B455950414453");
        using (line)
        {
            output = Program(line, 57600, "Unidrive M400 Keypad", R8c, file, "/code:4B455950414453");
        }
        Assert.Contains("Completed successfully", output);
        AssertImage(line.ImageFile, 0x8000, data);
    }

    [Fact]
    public void R8cKeypadWithAnIdCodeIsNotProgrammedWithoutACode()
    {
        // In process, with the completion event: in a console host StandAloneProgrammer's events run on the thread pool,
        // so the message GetProgress (ProgramTarget.exe) ends with may be the plug-in's last progress message instead
        var file = WriteSRecords("keypad.mot", 0x8000, Data(0x100, 3));
        Exception error = null;
        var line = new SerialLine(88, "r8cboot", "id=4B455950414453");
        using (line)
        using (var completed = new ManualResetEvent(false))
        {
            new StandAloneProgrammer(line.Port, "9600", "Unidrive M600-M800 Standard Keypad", R8c, false, 0, 0, false)
                .ProgramTarget(file, (sender, e) => { }, (sender, e) => { error = e.Error; completed.Set(); }, null);
            Assert.True(completed.WaitOne(10000));
        }
        Assert.Equal("Operation cancelled - invalid ID code", error.Message);
        Assert.Equal("", File.ReadAllText(line.ImageFile));
    }

    [Fact]
    public void SilentTargetEndsWithCouldNotConnect()
    {
        var file = WriteSRecords("fw.mot", 0, Data(0x10, 0));
        string family7080, r8c;
        var line = new SerialLine(89, null);
        using (line)
        {
            family7080 = Program(line, 115200, "SM-Register", Family7080, file);
            r8c = Program(line, 115200, "Renesas R8C Series", R8c, file);
        }
        Assert.Contains("Couldn't connect to target\n", family7080);
        Assert.Contains("Programming failed", family7080);
        Assert.Contains("Couldn't connect to target - timed out", r8c);
        Assert.Contains("Programming failed", r8c);
    }
}
