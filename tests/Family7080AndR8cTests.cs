using System;
using System.IO;
using System.Threading;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// Family7080_Flash (SH-2 boot mode, plain and packed files) and R8CFamily_Flash (R8C keypads, ID code) programming
/// targets through ProgramTarget.exe (StandAloneProgrammer) and the sh2boot / r8cboot stand-ins; serial ports 85-89
/// </summary>
public class Family7080AndR8cTests : TestFiles
{
    private static readonly string Family7080 = Path.Combine(SerialLine.Build, "Targets", "Family7080_Flash.dll");
    private static readonly string R8c = Path.Combine(SerialLine.Build, "Targets", "R8CFamily_Flash.dll");

    private static string Program(SerialLine line, int baud, string target, string plugin, string file, string options = "")
    {
        return SerialLine.Run("ProgramTarget.exe", $"{line.Port} {baud} \"{target}\" {plugin} {file} {options}");
    }

    [Fact]
    public void Family7080ProgramsAPlainFileIntoTheUserMat()
    {
        // Not on a 128-byte block boundary: the data ends in a third block
        var line = new SerialLine(85, "sh2boot");
        // 0x1070 + 0xA0 ends at 0x110F, so blocks 0x1000, 0x1080 and 0x1100 are written.
        ProgramAndCheck(line, 115200, "SM-Applications Plus", "Family7080_Flash.dll", false, "", new[] { Tuple.Create(0x1070L, Data(0xA0, 1)) });
        // A plain file puts nothing in the user boot mat.
        Assert.Equal("", File.ReadAllText(line.ImageFile + ".boot"));
    }

    [Fact]
    public void Family7080ProgramsAPackedFileBootPartIntoTheUserBootMatAndAppPartIntoTheUserMat()
    {
        // Both parts off 128-byte block boundaries, each ending in one more block
        var boot = Tuple.Create(0x70L, Data(0x130, 5));
        // Boot 0x70-0x19F spans four blocks though 0x130 bytes fill three. App 0x20064-0x20253
        // spans five though 0x1F0 bytes fill four.
        var app = Tuple.Create(0x20064L, Data(0x1F0, 9));
        var packed = Path.Combine(Dir, "packed.mot");
        SerialLine.Run("PackTargetHexFiles.exe", $"-boot {WriteHexFile("boot.mot", false, boot)} -app {WriteHexFile("app.mot", false, app)} -out {packed}");

        string output;
        var line = new SerialLine(86, "sh2boot");
        using (line)
        {
            output = Program(line, 57600, "Unidrive M600-M800", Family7080, packed);
        }
        Assert.Contains("Completed successfully", output);
        AssertImage(line.ImageFile + ".boot", boot);
        AssertImage(line.ImageFile, app);
    }

    [Fact]
    public void R8cProgramsAKeypadFromAnSRecordFileAt9600()
    {
        // Not page-aligned: the data ends in one more page
        ProgramAndCheck(new SerialLine(87, "r8cboot"), 9600, "Unidrive M600-M800 Standard Keypad", "R8CFamily_Flash.dll", false, "", new[] { Tuple.Create(0xC110L, Data(0x200, 0)) });
    }

    [Fact]
    public void R8cKeypadWithAnIdCodeIsErasedAndProgrammedWithTheRightCodeAfterTheBaudRateChange()
    {
        ProgramAndCheck(new SerialLine(88, "r8cboot", "id=4B455950414453"), 57600, "Unidrive M400 Keypad", "R8CFamily_Flash.dll", false, "/code:4B455950414453",
                        new[] { Tuple.Create(0x8000L, Data(0x180, 3)) });
    }

    [Fact]
    public void R8cKeypadWithAnIdCodeIsNotProgrammedWithoutACode()
    {
        // In process, with the completion event: in a console host StandAloneProgrammer's events run on the thread pool,
        // so the message GetProgress (ProgramTarget.exe) ends with may be the plug-in's last progress message instead
        var file = WriteHexFile("keypad.mot", false, Tuple.Create(0x8000L, Data(0x100, 3)));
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
        // The image stays empty: nothing was written.
        Assert.Equal("", File.ReadAllText(line.ImageFile));
    }

    [Fact]
    public void SilentTargetEndsWithCouldNotConnect()
    {
        var file = WriteHexFile("fw.mot", false, Tuple.Create(0L, Data(0x10, 0)));
        string family7080, r8c;
        // No device: nothing answers on the line.
        using (var line = new SerialLine(89, null))
        {
            family7080 = Program(line, 115200, "SM-Register", Family7080, file);
            r8c = Program(line, 115200, "Renesas R8C Series", R8c, file);
        }
        // Family7080 ends its message right after "target", while R8C adds " - timed out".
        Assert.Contains("Couldn't connect to target\n", family7080);
        Assert.Contains("Programming failed", family7080);
        Assert.Contains("Couldn't connect to target - timed out", r8c);
        Assert.Contains("Programming failed", r8c);
    }
}
