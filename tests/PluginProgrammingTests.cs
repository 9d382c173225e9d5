using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Family16x, MentorMP Power and Tiny20M targets programmed through ProgramTarget.exe (StandAloneProgrammer)
/// and the device stand-ins on a serial line (ports 80-84)
/// </summary>
public class PluginProgrammingTests : TestFiles
{
    private static readonly string Targets = Path.Combine(SerialLine.Build, "Targets");

    /// <summary>Data that does not start on a page boundary, with a gap, and one byte (its time budget is under one page frame)</summary>
    private static readonly Tuple<long, byte[]>[][] UnalignedAndShort =
    {
        new[] { Tuple.Create(0x1010L, Data(0x220, 3)), Tuple.Create(0x8000L, Data(8, 5)) },
        new[] { Tuple.Create(0xC000L, new byte[] { 0x5A }) }
    };

    /// <summary>
    /// Family16x is fed Intel hex (intel: true); the other plug-ins get S-record files.
    /// </summary>
    [Fact]
    public void Family16xProgramsUnalignedAndShortIntelHexFiles()
    {
        ProgramAndCheck(new SerialLine(80, "family16x"), 57600, "SM-Profibus", "Family16x_Flash.dll", true, "", UnalignedAndShort[0]);
        // The one-byte region at 0xC000, with the /erase option and another target at 38400.
        ProgramAndCheck(new SerialLine(80, "family16x"), 38400, "MP-Keypad", "Family16x_Flash.dll", true, "/erase", UnalignedAndShort[1]);
    }

    [Fact]
    public void Family16xRangeErasesAndProgramsOnlyTheBlocksInTheRange()
    {
        // Then the range 0x4000-0x80FF: the 16 KB block at 0x4000 (two 8 KB sectors) is erased whole, the block at 0 is kept
        var first = WriteHexFile("first", true, Tuple.Create(0L, Data(256, 1)), Tuple.Create(0x6000L, Data(256, 2)), Tuple.Create(0x8000L, Data(256, 3)));
        var second = WriteHexFile("second", true, Tuple.Create(0L, Data(256, 4)), Tuple.Create(0x4000L, Data(256, 5)), Tuple.Create(0x8000L, Data(256, 6)));
        using (var line = new SerialLine(83, "family16x"))
        {
            foreach (var options in new[] { first, second + " /range:4000-80FF" })
            {
                Assert.Contains("Completed successfully", SerialLine.Run("ProgramTarget.exe", $"{line.Port} 57600 \"SM-CAN\" {Path.Combine(Targets, "Family16x_Flash.dll")} {options}"));
            }
            line.Dispose();
            // 0x6000 comes out erased: the first file's data there was in the 16 KB block the
            // ranged run erased and did not rewrite.
            AssertImage(line.ImageFile, Tuple.Create(0L, Data(256, 1)), Tuple.Create(0x4000L, Data(256, 5)),
                        Tuple.Create(0x6000L, Enumerable.Repeat((byte)0xFF, 256).ToArray()), Tuple.Create(0x8000L, Data(256, 6)));
        }
    }

    [Fact]
    public void MentorMpPowerAsksForTheCableAndProgramsUnalignedAndShortSRecordFiles()
    {
        foreach (var regions in UnalignedAndShort)
        {
            // This plug-in shows an "Action required" dialog, answered with Return, before each
            // run goes on.
            ProgramAndCheck(new SerialLine(81, "mentorpower"), 115200, "Mentor MP Power", "MentorMPPower_Flash.dll", false, "", regions, "Action required");
        }
    }

    [Fact]
    public void Tiny20MProgramsUnalignedAndShortSRecordFilesAfterTheBaudRateChange()
    {
        foreach (var regions in UnalignedAndShort)
        {
            ProgramAndCheck(new SerialLine(82, "tiny"), 38400, "SM-I/O 32", "Tiny20MFamily_Flash.dll", false, "", regions);
        }
    }

    [Fact]
    public void APageAnsweredWithAnUnknownStatusFails()
    {
        // 0x02 is none of the boot loaders' answers: 0x01 programmed, 0x03-0x06 failures
        var runs = new[]
        {
            Tuple.Create(80, "family16x", 57600, "SM-Profibus", "Family16x_Flash.dll", WriteHexFile("fw.hex", true, UnalignedAndShort[1])),
            Tuple.Create(81, "mentorpower", 115200, "Mentor MP Power", "MentorMPPower_Flash.dll", WriteHexFile("fw.mot", false, UnalignedAndShort[1])),
            Tuple.Create(82, "tiny", 38400, "SM-I/O 32", "Tiny20MFamily_Flash.dll", WriteHexFile("fw.mot", false, UnalignedAndShort[1]))
        };
        foreach (var run in runs)
        {
            using (var line = new SerialLine(run.Item1, run.Item2, "status=02"))
            {
                var output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} {run.Item3} \"{run.Item4}\" {Path.Combine(Targets, run.Item5)} {run.Item6}",
                                            run.Item2 == "mentorpower" ? new[] { "Action required" } : new string[0]);
                // 0000C000 is the address of the one-byte region, the only one in each file.
                Assert.Contains("Programming failed at address 0000C000 - invalid response", output);
            }
        }
    }

    [Fact]
    public void ConnectionTimesOutWhenNoDeviceAnswers()
    {
        using (var line = new SerialLine(84, null))
        {
            var output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} 9600 \"FXMP25 Power\" {Path.Combine(Targets, "Tiny20MFamily_Flash.dll")} {WriteHexFile("fw", false, UnalignedAndShort[1])}");
            Assert.Contains("Couldn't connect to target", output);
            Assert.Contains("Programming failed", output);
        }
    }
}
