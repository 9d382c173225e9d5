/*
 * Runs the BIN2MOT, MOT2BIN and PackTargetHexFiles executables through SerialLine.Run and checks
 * their console text and output files. It then loads S-record and Intel hex text into
 * MotorolaHexFile and IntelHexFile and reads the data back with GetDataBlock. Input files come
 * from Write, which places them under Dir. The reader tests rely on two behaviours of
 * GetDataBlock: it fills bytes that no record covers with the given value, and when its last
 * argument is true it removes the records it used. Later reads in the same test therefore see only
 * what earlier reads left.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// BIN2MOT, MOT2BIN and PackTargetHexFiles run as a user runs them, and the hex-file readers they and the plug-ins rest on
/// </summary>
public class ToolAndReaderTests : TestFiles
{
    /// <summary>
    /// Reads length bytes at address, with 0xFF for uncovered bytes. It passes false so the records
    /// stay for later reads, and it drops the bool result.
    /// </summary>
    private static byte[] Block(MotorolaHexFile file, long address, int length)
    {
        byte[] block;
        file.GetDataBlock(address, length, 0xFF, out block, false);
        return block;
    }

    [Fact]
    public void Bin2MotConvertsBinaryToSRecordsAtTheOutputBaseAddress()
    {
        // The 100 bytes are i*7 wrapped to a byte; since 7 and 256 share no factor, every offset
        // holds a different value, so a shifted slice cannot pass by accident.
        var data = Enumerable.Range(0, 100).Select(i => (byte)(i * 7)).ToArray();
        var input = Write("fw.bin", data);
        var output = Path.Combine(Dir, "out", "fw.mot");

        // As the asserts read it, /iba:4 and /l:40 take 0x40 bytes from input offset 4, and
        // /oba:12000 places them at 0x12000.
        var text = SerialLine.Run("BIN2MOT.exe", $"{input} /iba:4 /oba:12000 /l:40 /o:{output} /s9:1234");

        Assert.Contains("Completed OK", text);
        var lines = File.ReadAllLines(output);
        Assert.StartsWith("S0", lines[0]);
        Assert.Equal("S9031234B6", lines.Last());
        var mot = new MotorolaHexFile();
        mot.Load(output);
        Assert.Equal(0x12000, mot.StartAddress);
        Assert.Equal(0x40, mot.DataLength());
        Assert.Equal(data.Skip(4).Take(0x40), Block(mot, 0x12000, 0x40));

        // A second conversion runs on an input that cannot be written to, and it must still
        // complete.
        File.SetAttributes(input, FileAttributes.ReadOnly);
        Process.Start("chattr", "+i " + input).WaitForExit(); // read-only for root too
        try
        {
            Assert.Contains("Completed OK", SerialLine.Run("BIN2MOT.exe", $"{input} /o:{output}"));
        }
        finally
        {
            // Clearing the immutable flag in finally keeps the file from staying locked after a
            // failing assert.
            Process.Start("chattr", "-i " + input).WaitForExit();
        }
    }

    [Fact]
    public void Bin2MotShowsHelpAndReportsAMissingFile()
    {
        Assert.Contains("Usage:", SerialLine.Run("BIN2MOT.exe", "/?"));
        // With no arguments at all, BIN2MOT still prints its option list.
        Assert.Contains("/s9:", SerialLine.Run("BIN2MOT.exe", ""));
        Assert.Contains("doesn't exist", SerialLine.Run("BIN2MOT.exe", Path.Combine(Dir, "missing.bin")));
    }

    [Fact]
    public void Mot2BinWritesThePaddedBinaryAndPrintsItsCrc()
    {
        // An S0 header, then one S1 record whose data reads back as the ASCII digits 1 to 9.
        var input = Write("check.mot", "S0080000632E6D6F7416\nS10C000031323334353637383916\n");
        var output = Path.Combine(Dir, "check.bin");

        var text = SerialLine.Run("MOT2BIN.exe", $"{input} {output}");

        Assert.Equal("123456789", File.ReadAllText(output));
        Assert.Contains("File length: 9 Bytes", text);
        // 0xCBF43926 is the standard CRC-32 check value of "123456789".
        Assert.Contains("CRC        : 0xCBF43926", text);

        // /L16 pads to 16 bytes using the /P0 byte, so the 9 digits are followed by 7 zeros; with
        // /Q the console shows only the success line.
        text = SerialLine.Run("MOT2BIN.exe", $"/L16 /P0 /Q {input} {output}");
        Assert.Equal("Binary file created successfully.", text.Trim());
        Assert.Equal(Enumerable.Range('1', 9).Select(i => (byte)i).Concat(new byte[7]), File.ReadAllBytes(output));

        // The same records under upper-case .MOT and .BIN names must give the same CRC and output.
        text = SerialLine.Run("MOT2BIN.exe", $"{Write("UPPER.MOT", File.ReadAllText(input))} {Path.Combine(Dir, "UPPER.BIN")}");
        Assert.Contains("CRC        : 0xCBF43926", text);
        Assert.Equal("123456789", File.ReadAllText(Path.Combine(Dir, "UPPER.BIN")));
    }

    [Fact]
    public void Mot2BinShowsHelpAndReportsBadArguments()
    {
        Assert.Contains("Syntax: MOT2BIN", SerialLine.Run("MOT2BIN.exe", "/?"));
        Assert.Contains("Error: Invalid binary file length (/Ln)", SerialLine.Run("MOT2BIN.exe", "/Lx " + Write("a.mot", "S1040000AA51\n")));
        // This overload also returns the exit code, which is 1 for a missing input.
        Assert.Contains("Error: Invalid mot file path", SerialLine.Run("MOT2BIN.exe", Path.Combine(Dir, "missing.mot"), out int exitCode));
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void PackTargetHexFilesMergesAndSplitsBootAndAppFiles()
    {
        var boot = Write("boot.mot", "S1040000AA51\n");
        var app = Write("app.mot", "S1041000BB30\nS9030000FC\n");
        var packed = Path.Combine(Dir, "packed.mot");

        // -BOOT and -app are accepted in either case. Each input's lines follow its section marker
        // line in the packed file.
        SerialLine.Run("PackTargetHexFiles.exe", $"-BOOT {boot} -app {app} -out {packed}");
        Assert.Equal(new[] { "--BootSectionStart--", "S1040000AA51", "--AppSectionStart--", "S1041000BB30", "S9030000FC" }, File.ReadAllLines(packed));

        // With -in, the packed file is split back into the named files, which must match the
        // inputs text for text.
        SerialLine.Run("PackTargetHexFiles.exe", $"-boot {boot}.split -app {app}.split -in {packed}");
        Assert.Equal(File.ReadAllText(boot), File.ReadAllText(boot + ".split"));
        Assert.Equal(File.ReadAllText(app), File.ReadAllText(app + ".split"));
        // With neither -out nor -in, the command line is rejected.
        Assert.StartsWith("Incorrect command line.", SerialLine.Run("PackTargetHexFiles.exe", "-boot a -app b"));
    }

    [Fact]
    public void MotorolaReaderFillsGapsAndRemovesUsedRecords()
    {
        var mot = new MotorolaHexFile();
        // The records are out of address order, leaving a gap at 0x1-0xF and a lone record at
        // 0x30. An S2 record with 24-bit address 0x10000 ends at 0x10002, so DataLength is 0x10003
        // from the lowest address 0.
        mot.Load(Write("gap.mot", "S0030000FC\nS1050010BBCC63\nS1040000AA51\nS1040030DDEE\nS207010000001122C4\n"));

        Assert.Equal(0, mot.StartAddress);
        Assert.Equal(0x10003, mot.DataLength());
        Assert.Equal(new byte[] { 0xAA, 0xFF, 0xFF, 0xFF }, Block(mot, 0, 4));
        Assert.Equal(new byte[] { 0xFF, 0xBB, 0xCC, 0xFF }, Block(mot, 0xF, 4));

        byte[] block;
        // No data lies in 0x20-0x2F, so the result is false and the block is all fill value 0x00.
        Assert.False(mot.GetDataBlock(0x20, 16, 0x00, out block, true));
        Assert.Equal(new byte[16], block);
        // a block removes the records it used up: not the one before it, and every one it passed
        Assert.True(mot.GetDataBlock(0x10, 4, 0x00, out block, true));
        Assert.Equal(new byte[] { 0xBB, 0xCC, 0x00, 0x00 }, block);
        // The record at 0x10 is gone, while the one at 0x00 remains.
        Assert.Equal(new byte[] { 0xAA }.Concat(Enumerable.Repeat((byte)0xFF, 0x13)), Block(mot, 0, 0x14));
        // This read uses and removes the records at 0x00 and 0x30, so the same range afterwards
        // finds nothing.
        Assert.True(mot.GetDataBlock(0, 0x40, 0xFF, out block, true));
        Assert.False(mot.GetDataBlock(0, 0x40, 0xFF, out block, false));
        // The S2 record survived the earlier removals; its three bytes are followed by one fill
        // byte.
        Assert.True(mot.GetDataBlock(0x10000, 4, 0xFF, out block, true));
        Assert.Equal(new byte[] { 0x00, 0x11, 0x22, 0xFF }, block);

        // An S3 record with a 32-bit address just below 0x80000000 must be readable at that
        // address.
        mot.Parse("S3097FFFFFF0010203047F\n");
        Assert.Equal(new byte[] { 1, 2, 3, 4 }.Concat(Enumerable.Repeat((byte)0xFF, 12)), Block(mot, 0x7FFFFFF0, 16));
    }

    [Theory]
    [InlineData("S1040000AA52", typeof(FileLoadException))]
    [InlineData("S1050000AA51", typeof(FileLoadException))]
    [InlineData("S104000AA51", typeof(InvalidDataException))]
    [InlineData("", typeof(InvalidOperationException))]
    public void MotorolaReaderRejectsBadRecords(string record, Type exception)
    {
        // Each bad line follows a valid record. The cases are a checksum changed by one, a byte
        // count one too high, an odd number of hex digits, and an empty line.
        Assert.Throws(exception, () => new MotorolaHexFile().Parse("S1040000AA51\n" + record + "\n"));
    }

    [Fact]
    public void IntelReaderAppliesExtendedAddressesAndRejectsBadRecords()
    {
        var hex = new IntelHexFile();
        // A type 04 record sets the upper address half to 0x0800, so the data record at offset
        // 0x0010 lands at 0x08000010.
        hex.Load(Write("a.hex", ":020000040800F2\n:0400100001020304E2\n:00000001FF\n"));

        Assert.Equal(0x08000010, hex.StartAddress);
        byte[] block;
        Assert.True(hex.GetDataBlock(0x0800000E, 4, 0xFF, out block, false));
        // Reading from two bytes before the data gives two fill bytes, then the first two data
        // bytes.
        Assert.Equal(new byte[] { 0xFF, 0xFF, 1, 2 }, block);
        // Upper half 0x7FFF plus offset 0xFFF0 gives 0x7FFFFFF0.
        hex.Parse(":020000047FFF7C\n:04FFF0000102030403\n:00000001FF\n");
        Assert.True(hex.GetDataBlock(0x7FFFFFF0, 16, 0xFF, out block, false));
        Assert.Equal(new byte[] { 1, 2, 3, 4 }.Concat(Enumerable.Repeat((byte)0xFF, 12)), block);

        // This is the valid data record with its checksum raised by one.
        Assert.Throws<FileLoadException>(() => hex.Parse(":0400100001020304E3\n"));
        Assert.Throws<InvalidDataException>(() => hex.Parse(":0400100001020304E\n"));
        // A file containing a type 02 record fails to load with FileLoadException.
        Assert.Throws<FileLoadException>(() => hex.Load(Write("mixed.hex", ":020000021000EC\n:00000001FF\n")));
    }
}
