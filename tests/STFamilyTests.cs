using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// STFamily_Flash (STM32 through the STBLLIB and Files stand-ins) run by StandAloneProgrammer with the STM32 boot ROM
/// stand-in on a serial line (ports 75-76). Every progress message is collected: the console example polls them
/// and can miss the completion message, which the thread pool may deliver just before "Closing serial port".
/// </summary>
public class STFamilyTests : TestFiles
{
    /// <summary>
    /// The plug-in is loaded from the build output, so the solution has to be built before these
    /// tests run.
    /// </summary>
    private static readonly string Plugin = Path.Combine(SerialLine.Build, "Targets", "STFamily_Flash.dll");

    /// <summary>Two regions, the later one first, with lengths that are no multiple of 4</summary>
    private static readonly Tuple<long, byte[]>[] Regions = { Tuple.Create(0x08001002L, Data(50, 1)), Tuple.Create(0x08000000L, Data(301, 3)) };

    /// <summary>Programs a file through StandAloneProgrammer; returns the error message (null on success) and every message reported</summary>
    private static string Program(string port, string target, string file, List<string> messages)
    {
        // The completion callback may run on another thread; the wait handle and the locks on
        // messages keep the test thread in step with it.
        var done = new ManualResetEventSlim();
        Exception error = null;
        new StandAloneProgrammer(port, "115200", target, Plugin, false, 0, 0, true).ProgramTarget(file,
            (s, e) => { lock (messages) messages.Add(((PluginEventMessage)e.UserState).Description); },
            (s, e) => { error = e.Error; done.Set(); }, null);
        // A run that never reports its end fails here after 60 seconds and does not hang the test
        // run.
        Assert.True(done.Wait(60000), "the run did not end");
        Func<bool> completed = () => { lock (messages) return messages.Any(m => m != null && m.StartsWith("Completed successfully")); };
        // The completion message can arrive after the run has ended, so it is waited for: up to
        // 500 × 20 ms = 10 s, and not at all when the run failed.
        for (int i = 0; error == null && i < 500 && !completed(); i++)
        {
            Thread.Sleep(20);
        }
        return error?.Message;
    }

    [Theory]
    [InlineData("Unidrive M100 - M400 User")]
    [InlineData("STM32F1 (256Kb High Density) - Verified")]
    public void TargetIsProgrammedFromAnS19File(string target)
    {
        var messages = new List<string>();
        using (var line = new SerialLine(75, "stm32boot"))
        {
            Assert.Null(Program(line.Port, target, WriteHexFile("app.s19", false, Regions), messages));
            line.Dispose();
            AssertImage(line.ImageFile, Regions);
        }
        Assert.Contains(messages, m => m != null && m.StartsWith("Completed successfully in"));
        // Only the verified target reads the flash back, element by element
        Assert.Equal(target.EndsWith("Verified") ? 2 : 0, messages.Count(m => m != null && m.StartsWith("Verifying Sector Status  0 ")));
    }

    [Fact]
    public void AFileLargerThanTheFlashIsNotProgrammed()
    {
        // M100 - M400 User: 256 KB of flash from 0x08000000; the data runs 0x100 bytes past its end
        using (var line = new SerialLine(75, "stm32boot"))
        {
            // 0x0803FF00 + 0x200 = 0x08040100, which is 0x100 past 0x08000000 + 0x40000.
            Assert.Equal("An unexpected error occurred Programming flash failed",
                Program(line.Port, "Unidrive M100 - M400 User", WriteHexFile("app.s19", false, Tuple.Create(0x0803FF00L, Data(0x200, 1))), new List<string>()));
        }
    }

    [Fact]
    public void ASilentTargetEndsWithTheCodesMessage()
    {
        using (var line = new SerialLine(76, "stm32boot", "silent"))
        {
            Assert.Equal("An unexpected error occurred Communication failed - verify target connection",
                Program(line.Port, "SI I/O", WriteHexFile("app.s19", false, Regions), new List<string>()));
        }
    }
}
