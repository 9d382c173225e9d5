using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Code_Tables.ECMP;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// The ECMP targets, the LCD keypad script and the rating-table updater, through StandAloneProgrammer / ProgramTarget.exe
/// and the ECMP stand-in on a serial line (ports 70-74); then the ECMP request/response rules they rest on
/// </summary>
public class EcmpTests : TestFiles
{
    private const string IndexError = "An error occurred locating the new rating data in the archive provided";
    private static readonly string Targets = Path.Combine(SerialLine.Build, "Targets");
    private static readonly string[] Drive = { "11.63=0", "11.71=2", "11.72=5400270", "11.33=400", "11.73=1020000" };

    [Fact]
    public void LcdKeypadScriptPutsEachFileAtItsPathAndRunsTheNestedPlugin()
    {
        // Three files of different sizes; the last follows the firmware line, so the script has to
        // carry on after the nested R8C plug-in returns.
        var files = new[] { Write("lang.bin", Data(600, 3)), Write("menu.bin", Data(37, 4)), Write("after.bin", Data(256, 5)) };
        string firmware = Write("keypad.mot", "S1130100000102030405060708090A0B0C0D0E0F73\nS9030000FC\n");
        // Each script line is an ECMP path and a local file, optionally followed by a bit rate;
        // the firmware line adds the nested plug-in DLL and its target name.
        string script = Write("script.txt", $"$ keypad update\n/fs/lang.bin, {files[0]}\n/fs/menu.bin, {files[1]}, 57600\n"
            + $"/FW/APP, {firmware}, 9600, {Path.Combine(Targets, "R8CFamily_Flash.dll")}, Unidrive M600-M800 Standard Keypad\n/fs/after.bin, {files[2]}\n");
        using (var line = Line(70))
        {
            var messages = ProgramInProcess(line.Port, script);
            foreach (var file in files)
            {
                Assert.Contains($"Downloading file {file} to keypad complete", messages);
                // Compares byte for byte, so a truncated or padded transfer of any file fails the
                // test.
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Received(line, "/fs/" + Path.GetFileName(file))));
            }
            Assert.Contains(messages, m => m.StartsWith("Completed successfully"));
            Assert.Equal("S31500000100000102030405060708090A0B0C0D0E0F71", File.ReadAllText(line.ImageFile).Trim());
        }
    }

    [Fact]
    public void LcdKeypadScriptWithAMissingFileEndsWithTheCodesMessage()
    {
        string first = Write("lang.bin", Data(10, 6));
        string missing = Path.Combine(Dir, "missing.bin");
        string script = Write("script.txt", $"/fs/lang.bin, {first}\n/fs/missing.bin, {missing}\n/fs/after.bin, {first}\n");
        using (var line = Line(71))
        {
            // ProgramInProcess appends the error's message after all progress messages, so the
            // last entry is the failure text.
            Assert.Equal("File not found - " + missing, ProgramInProcess(line.Port, script).Last());
            Assert.True(File.Exists(Received(line, "/fs/lang.bin")));
            // lang.bin arrived but after.bin did not, which shows the run stopped at the missing
            // file rather than skipping it.
            Assert.False(File.Exists(Received(line, "/fs/after.bin")));
        }
    }

    [Fact]
    public void RatingUpdateIdentifiesTheDriveAndDownloadsItsTables()
    {
        string archive = WriteRatingArchive("ratings.zip", true);
        using (var line = Line(72, Drive))
        {
            string output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} 115200 \"Unidrive M600-M800 Rating Data\" {Path.Combine(Targets, "RatingTableUpdater.dll")} {archive}",
                                           "Drive Address", "Action Required");
            Assert.Contains("Programming finished", output);
            AssertTablesReceived(line, "M700-05400270");
        }
    }

    [Fact]
    public void ProgramCodeTableUpdatesTheDriveAtTheGivenSlaveAddress()
    {
        string archive = WriteRatingArchive("ratings.zip", true);
        using (var line = Line(73, Drive.Concat(new[] { "address=5" }).ToArray()))
        {
            string output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} 115200 \"Unidrive M600-M800 Rating Data\" {Path.Combine(Targets, "RatingTableUpdater.dll")} {archive} /codetable:5,1",
                                           "Action Required");
            Assert.Contains("Rating data update completed successfully", output);
            AssertTablesReceived(line, "M700-05400270");
        }
    }

    [Fact]
    public void RatingUpdateRefusesAnArchiveWithoutIndexOrWithABadIndexAndADriveMatchingNoModel()
    {
        string withoutIndex = WriteRatingArchive("tables.zip", false);
        string archive = WriteRatingArchive("ratings.zip", true);
        string badIndex = WriteRatingArchive("badindex.zip", true, "x73");
        // Rating 999 matches no model, so even the good archive cannot locate its rating data.
        using (var line = Line(74, Drive.Select(o => o.StartsWith("11.72=") ? "11.72=999" : o).ToArray()))
        {
            // Three refusals on one line: an archive without an index, a good archive with an
            // unmatched drive, and a bad index under the Selectable target.
            foreach (var run in new[] { Tuple.Create(withoutIndex, ""), Tuple.Create(archive, ""), Tuple.Create(badIndex, " (Selectable)") })
            {
                string output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} 115200 \"Unidrive M600-M800 Rating Data{run.Item2}\" {Path.Combine(Targets, "RatingTableUpdater.dll")} {run.Item1} /codetable:1,1");
                Assert.Contains(IndexError, output);
                Assert.Contains("Programming failed", output);
            }
            // No received-files folder may appear, so nothing was downloaded in any of the three
            // runs.
            Assert.False(Directory.Exists(Path.ChangeExtension(line.ImageFile, null)));
        }
    }

    [Fact]
    public void ECmpFunctionsAwaitTheReplyOnAPortLeftWithItsInfiniteReadTimeout()
    {
        // The port's read timeout is never set, so it keeps SerialPort's infinite default; the 60
        // s task wait turns a lost reply into a failure instead of a hang.
        using (var line = Line(72, Drive))
        using (var port = new System.IO.Ports.SerialPort(line.Port, 115200))
        {
            decimal rating = 0;
            var read = Task.Run(() => new ECmpFunctions(port) { SlaveAddress = 1 }.ReadParameter(11, 72, out rating));
            Assert.True(read.Wait(60000), "no reply");
            Assert.Equal(ECmpRequest.ParameterAccessStatuses.Ok, read.Result);
            Assert.Equal(5400270m, rating);
        }
    }

    [Fact]
    public void EcmpCrcsAreModbusSentLowByteFirstAndStandardCrc32()
    {
        // Checks the function's returned value for a standard Modbus read-holding-registers frame.
        Assert.Equal(0x7417, Code_Tables.ECMP.CrcGenerator.ModbusRtuCRC(new byte[] { 0x01, 0x03, 0x00, 0x6B, 0x00, 0x03 }, 6));
        uint crc = uint.MaxValue;
        foreach (var b in Encoding.ASCII.GetBytes("123456789"))
        {
            Code_Tables.ECMP.CrcGenerator.CRC32Byte(ref crc, b);
        }
        // CRC-32 runs from all ones and is complemented at the end; 0xCBF43926 is the standard
        // check value for "123456789".
        Assert.Equal(0xCBF43926u, ~crc);
    }

    [Fact]
    public void FileRepliesGiveSignedFileStatusesForTheirOwnRequestOnly()
    {
        var stream = new MemoryStream();
        var close = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0, ECmpRequest.AddressingScheme.Intercept, 0);
        close.CreateFileCloseRequest(stream, 0x0102, 700, 0xCBF43926);
        // Expected bytes show the 0x0102 handle, length 700 as 0x02 0xBC and the CRC as CB F4 39
        // 26, high byte first.
        Assert.Equal(new byte[] { 1, 1, close.TransactionId, 0x01, 0x80, 0x23, 0, 0x01, 0x02, 0, 0, 0x02, 0xBC, 0xCB, 0xF4, 0x39, 0x26 }, stream.ToArray());
        Assert.Equal(ECmpRequest.FileStatus.Ok, FileStatus(close, 0xA3, 0x01));
        // 0xF3 and 0xF2 have the high bit set, so read as signed bytes they are negative statuses.
        Assert.Equal(ECmpRequest.FileStatus.CrcError, FileStatus(close, 0xA3, 0xF3));
        Assert.Equal(ECmpRequest.FileStatus.InvalidLength, FileStatus(close, 0xA3, 0xF2));
        // Reply code 0xA2 does not belong to a close request, so the reply is rejected.
        Assert.Throws<InvalidDataException>(() => FileStatus(close, 0xA2, 0x01));
        object reply;
        // 0xFF in the fourth byte is reported as SlaveNotReady instead of being parsed as a file
        // reply.
        Assert.Equal(ECmpRequest.ResponseStatus.SlaveNotReady, close.ProcessResponse(new MemoryStream(new byte[] { 1, 1, close.TransactionId, 0xFF, 0 }), out reply));

        var open = ECmpRequest.Create(stream, ECmpRequest.AddressingScheme.Intercept, 0, ECmpRequest.AddressingScheme.Intercept, 0);
        open.CreateFileOpenRequest(stream, "/power/101", ECmpRequest.FileAccessMode.Read);
        open.ProcessResponse(new MemoryStream(new byte[] { 1, 1, open.TransactionId, 0, 0, 0xA0, 0, 0xFB, 0, 0 }), out reply);
        Assert.Equal(ECmpRequest.FileStatus.FileNotFound, ((ECmpFileResponseWith16BitData)reply).Status);
        // Carries the close request's transaction id, so the open request must not take it as its
        // own reply.
        var late = new MemoryStream(new byte[] { 1, 1, close.TransactionId, 0, 0, 0xA0, 0, 0x01, 0, 7 }); // an open's reply of the earlier transaction
        Assert.Throws<InvalidDataException>(() => open.ProcessResponse(late, out reply));
    }

    [Fact]
    public void FileDataArrivingInPiecesIsReadWholeAndIdentifyTextEndsAtItsZero()
    {
        // A length of 4 precedes the four data bytes; reading one byte at a time must still yield
        // all four.
        var piecemeal = new OneByteAtATime(new byte[] { 0x03, 0x00, 0x04, 0x0A, 0x0B, 0x0C, 0x0D });
        Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, ECmpFileResponseWithDataArray.CreateFromStream(piecemeal).Data);
        // The trailing zero ends the text, so the value is "M7" without a terminator.
        var identify = ECmpIdentifyResponse.CreateFromStream(new MemoryStream(new byte[] { 0, 4, 1, 2, 0, 0, 3, 2, (byte)'M', (byte)'7', 0 }));
        Assert.Equal("M7", identify.AttributeValue);
    }

    /// <summary>
    /// Type 1 reads 0xFF as -1, type 4 reads FF FE as unsigned 65534, type 5 reads four bytes as
    /// signed -2, type 20 is the IEEE float 1.5; a nonzero second byte (0xFC) gives status -4 and
    /// value 0.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 1, 0, 1, 0xFF }, -1, 0)]
    [InlineData(new byte[] { 1, 0, 4, 0xFF, 0xFE }, 65534, 0)]
    [InlineData(new byte[] { 1, 0, 5, 0xFF, 0xFF, 0xFF, 0xFE }, -2, 0)]
    [InlineData(new byte[] { 1, 0, 6, 0x00, 0x0F, 0x90, 0x60 }, 1020000, 0)]
    [InlineData(new byte[] { 1, 0, 20, 0x3F, 0xC0, 0x00, 0x00 }, 1.5, 0)]
    [InlineData(new byte[] { 1, 0xFC }, 0, -4)]
    public void ReadReplyValueFollowsItsDataTypeAndStatus(byte[] payload, double value, int status)
    {
        var response = ECmpReadResponse.CreateFromStream(new MemoryStream(payload));
        Assert.Equal(value, (double)response.Value);
        Assert.Equal((ECmpRequest.ParameterAccessStatuses)status, response.Status);
    }

    private static ECmpRequest.FileStatus FileStatus(ECmpRequest request, byte code, byte status)
    {
        object reply;
        // Minimal reply with the request's own transaction id, the reply code and one status byte.
        request.ProcessResponse(new MemoryStream(new byte[] { 1, 1, request.TransactionId, 0, 0, code, 0, status }), out reply);
        return ((ECmpFileStatusResponse)reply).Status;
    }

    /// <summary>A stream that hands out its bytes one a read, as a serial line may</summary>
    private sealed class OneByteAtATime : MemoryStream
    {
        public OneByteAtATime(byte[] bytes) : base(bytes)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Caps every read at one byte, however many the caller asked for.
            return base.Read(buffer, offset, Math.Min(count, 1));
        }
    }

    /// <summary>The ECMP stand-in on line n, its folder of received files emptied</summary>
    private static SerialLine Line(int number, params string[] options)
    {
        var line = new SerialLine(number, "ecmp", options);
        // Removes files from earlier runs so the assertions only see what this test's run
        // received.
        if (Directory.Exists(Path.ChangeExtension(line.ImageFile, null)))
        {
            Directory.Delete(Path.ChangeExtension(line.ImageFile, null), true);
        }
        return line;
    }

    /// <summary>Where the stand-in keeps the file it received at an ECMP path</summary>
    private static string Received(SerialLine line, string ecmpPath)
    {
        // The ECMP path is appended as it stands, e.g. /fs/lang.bin under the folder.
        return Path.ChangeExtension(line.ImageFile, null) + ecmpPath;
    }

    /// <summary>
    /// Runs the LCD keypad target through StandAloneProgrammer in this process, its events raised in order on the worker
    /// thread; returns every message, then the error's message if the run failed
    /// </summary>
    private static List<string> ProgramInProcess(string port, string script)
    {
        var messages = new List<string>();
        var done = new ManualResetEventSlim();
        Task.Run(() =>
        {
            // With InlineContext, progress and completion callbacks run at once on this worker
            // thread, so messages keep their order without a UI loop.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            new StandAloneProgrammer(port, "115200", "GT8 and Olympian LCD Keypad", Path.Combine(Targets, "Lcd_Keypad.dll"), false, 0, 0, false)
                .ProgramTarget(script, (s, e) => { if (e.UserState is PluginEventMessage m) messages.Add(m.Description); },
                    (s, e) => { if (e.Error != null) messages.Add(e.Error.Message); done.Set(); }, null);
        }).Wait();
        // done is set only by the completion callback, so this waits up to 60 s for the run's end.
        Assert.True(done.Wait(60000));
        return messages;
    }

    private sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
            // Runs the callback immediately on the posting thread instead of queuing it.
            d(state);
        }
    }
}
