using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using SPFlashPlugIn;
using Xunit;

// The programs' dialogs are answered with keys sent to the focused window: test classes running at once would take it from each other
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test helper: a serial line with a device stand-in on it, started and closed as README tells users
/// (stubs/SerialLine/start-line.sh and its pid file), and the built programs run as a user runs them
/// </summary>
public sealed class SerialLine : IDisposable
{
    /// <summary>
    /// Found once by climbing from the test assembly's folder; Build and every program path rest on
    /// it.
    /// </summary>
    public static readonly string Root = FindRoot();
    public static readonly string Build = Path.Combine(Root, "build");
    private readonly string _pidFile;

    /// <summary>Starts line n with the stand-in of the protocol at its device end (none: nothing there) and waits until it is ready</summary>
    public SerialLine(int number, string protocol, params string[] options)
    {
        Port = "/dev/ttyS" + number;
        // Each line number has its own pid file, image file and port, so lines of different
        // numbers can run side by side.
        _pidFile = "/tmp/spflash-line" + number + ".pid";
        ImageFile = Path.Combine(Path.GetTempPath(), "spflash-image" + number + ".mot");
        // A stale image from an earlier run would otherwise satisfy AssertImage. File.Delete does
        // not throw when the file is missing.
        File.Delete(ImageFile);
        // Without a protocol only the number is passed, and the script is waited for until it
        // exits. With a protocol the script keeps running and its output is read until the " ready
        // on " line.
        var script = Process.Start(new ProcessStartInfo(Path.Combine(Root, "stubs/SerialLine/start-line.sh"),
                                                        protocol == null ? $"{number}" : $"{number} {protocol} {ImageFile} {string.Join(" ", options)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = protocol != null
        });
        Assert.True(protocol == null ? script.WaitForExit(10000)
                                     : Task.Run(() => { while (!script.StandardOutput.ReadLine().Contains(" ready on ")) { } }).Wait(20000), "the line did not start");
    }

    public string Port { get; }

    /// <summary>The file the stand-in writes its flash image to (S3 records)</summary>
    public string ImageFile { get; }

    /// <summary>Closes the line (socat, the first pid); waits for the stand-in (the second) to write its image and end</summary>
    public void Dispose()
    {
        if (!File.Exists(_pidFile))
        {
            return;
        }
        // A pid whose process has already ended gives ArgumentException and becomes null, so only
        // running processes are waited for.
        var processes = File.ReadAllLines(_pidFile).Select(pid => { try { return Process.GetProcessById(int.Parse(pid)); } catch (ArgumentException) { return null; } }).ToList();
        // Deleted first, so a second Dispose returns at once.
        File.Delete(_pidFile);
        processes[0]?.Kill();
        foreach (var process in processes.Where(p => p != null))
        {
            // A process counts as running while its /proc stat can be read and the state after the
            // name's closing parenthesis is not Z (zombie: ended, not yet reaped).
            Func<bool> running = () => { try { return !File.ReadAllText($"/proc/{process.Id}/stat").Contains(") Z "); } catch (IOException) { return false; } };
            // Up to 50 × 100 ms = 5 s for each process.
            for (int i = 0; i < 50 && running(); i++)
            {
                Thread.Sleep(100);
            }
            if (running())
            {
                process.Kill(); // a stand-in left running would keep the test run from ending
            }
        }
        File.Delete(Port);
    }

    /// <summary>
    /// Runs a built program (build/name) under Mono as the README says, answering the given dialogs in turn with Return,
    /// and returns its output
    /// </summary>
    public static string Run(string name, string arguments, params string[] dialogs)
    {
        return Run(name, arguments, out _, dialogs);
    }

    /// <summary>Runs a built program as Run above does, and gives its exit code too</summary>
    public static string Run(string name, string arguments, out int exitCode, params string[] dialogs)
    {
        // The program path is quoted so that a Root holding spaces stays one argument.
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(Build, name)}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardInput = true
        };
        // Lets Mono map Windows-style paths (backslashes, letter case) onto the file system.
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Build, "libptyshim.so");
        using (var process = Process.Start(info))
        {
            // Input is closed at once, so a program reading the console gets end of input and does
            // not wait.
            process.StandardInput.Close();
            // Output is read while the program runs, so a full pipe cannot stall it while dialogs
            // are answered.
            var output = process.StandardOutput.ReadToEndAsync();
            // Dialogs are answered in the given order on another thread, each after the one before
            // it has closed.
            var answers = Task.Run(() => Array.ForEach(dialogs, dialog => Answer(process.Id, dialog)));
            // After two minutes the program is killed and waited for, so ExitCode can still be
            // read.
            if (!process.WaitForExit(120000))
            {
                process.Kill();
                process.WaitForExit();
            }
            // Rethrows, wrapped, any assertion that failed in Answer.
            answers.Wait();
            exitCode = process.ExitCode;
            return output.Result;
        }
    }

    /// <summary>
    /// Waits for a dialog of the process, focuses it and runs the xdotool commands ({0}: the dialog; none: press Return) until
    /// that window closes. Not chained to the search: keys chained to a window are synthetic events, which Mono's dialogs ignore
    /// </summary>
    public static void Answer(int pid, string dialog, params string[] commands)
    {
        string search = $"search --onlyvisible --pid {pid} --name \"{dialog}\"";
        // Empty lines are dropped, so no match gives an empty array.
        Func<string[]> shown = () => Xdotool(search).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.True(WaitFor(() => shown().Any()), dialog + " not shown");
        // The first window found is the one answered, even when several match.
        string window = shown()[0];
        // At most five tries, each ending once the window has closed or WaitFor's 30 s have
        // passed.
        for (int i = 0; i < 5 && shown().Contains(window); i++)
        {
            Thread.Sleep(1000); // keys sent as a dialog opens are lost
            Xdotool($"windowfocus {window} sleep 0.5");
            foreach (var command in commands.DefaultIfEmpty("key Return"))
            {
                // {0} becomes the window id.
                Xdotool(string.Format(command, window));
            }
            WaitFor(() => !shown().Contains(window)); // a slow dialog is waited for: keys sent again after it closed would reach the next dialog
        }
    }

    /// <summary>Runs xdotool; again when a window that closed during a search stopped it with an X error (BadWindow)</summary>
    private static string Xdotool(string arguments)
    {
        for (int i = 0; ; i++)
        {
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                // At most five runs; the fifth run's output is returned even after an X error.
                if (i == 4 || !xdotool.StandardError.ReadToEnd().Contains("X Error"))
                {
                    return output;
                }
            }
        }
    }

    /// <summary>Waits up to 30 seconds for the condition</summary>
    public static bool WaitFor(Func<bool> condition)
    {
        // 300 × 100 ms = 30 s. The condition is checked once more after the loop, so a condition
        // met during the last sleep still gives true.
        for (int i = 0; i < 300 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        return condition();
    }

    private static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "SPFlash.sln")))
        {
            // BaseDirectory ends with "/", and GetDirectoryName("a/b/") gives "a/b". Trimming the
            // slash makes each step go up one folder.
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return dir;
    }
}

/// <summary>
/// Test helper: a test class's own folder (its name has capital letters) with the files the tests write, removed at the end
/// </summary>
public abstract class TestFiles : IDisposable
{
    /// <summary>
    /// A new GUID ("N": 32 hex digits) per instance, and xUnit makes an instance per test, so tests
    /// never share files.
    /// </summary>
    protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SPFlash-Tests-" + Guid.NewGuid().ToString("N"))).FullName;

    public virtual void Dispose()
    {
        Directory.Delete(Dir, true);
    }

    /// <summary>Data without 0xFF (a programmed 0xFF stays erased)</summary>
    public static byte[] Data(int length, int seed)
    {
        // (i * 7 + seed) % 255 lies in 0..254 and is never 0xFF; seed 1 gives 1, 8, 15, ...
        return Enumerable.Range(0, length).Select(i => (byte)((i * 7 + seed) % 255)).ToArray();
    }

    protected string Write(string name, byte[] bytes)
    {
        string path = Path.Combine(Dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    protected string Write(string name, string text)
    {
        return Write(name, Encoding.ASCII.GetBytes(text));
    }

    /// <summary>Writes regions (address, data) as S3 records, or as Intel hex (addresses below 0x10000)</summary>
    protected string WriteHexFile(string name, bool intel, params Tuple<long, byte[]>[] regions)
    {
        var text = new StringBuilder();
        foreach (var region in regions)
        {
            // 16 data bytes per record; the last record of a region holds the rest.
            for (int i = 0; i < region.Item2.Length; i += 16)
            {
                long address = region.Item1 + i;
                var chunk = region.Item2.Skip(i).Take(16);
                // The S3 count covers the 4 address bytes, the data and the checksum, so it is
                // data + 5. The Intel record has a 16-bit address and type 0 (data). The cast to
                // byte keeps each value's low 8 bits.
                var bytes = (intel ? new[] { chunk.Count(), address >> 8, address, 0 } : new[] { chunk.Count() + 5, address >> 24, address >> 16, address >> 8, address })
                    .Select(b => (byte)b).Concat(chunk).ToArray();
                int sum = bytes.Sum(b => b);
                // S-records take the one's complement of the byte sum and Intel hex its two's
                // complement. The end records below show this: sum 0x05 gives 0xFA, sum 0x01 gives
                // 0xFF.
                text.Append(intel ? ":" : "S3").Append(string.Concat(bytes.Select(b => b.ToString("X2")))).Append(((byte)(intel ? -sum : ~sum)).ToString("X2")).Append('\n');
            }
        }
        // The end record: Intel's end-of-file, or S7 with start address 0.
        return Write(name, text.Append(intel ? ":00000001FF\n" : "S70500000000FA\n").ToString());
    }

    /// <summary>
    /// Asserts that the image a stand-in wrote holds each region's data (0xFF: erased), and nothing outside the 256-byte pages
    /// from the first region to the last
    /// </summary>
    public static void AssertImage(string imageFile, params Tuple<long, byte[]>[] regions)
    {
        var image = new MotorolaHexFile();
        image.Load(imageFile);
        // Pages are 256 bytes. For Regions the image must lie between 0x08000000 and (0x08001034 +
        // 0xFF) & ~0xFF = 0x08001100.
        Assert.True(image.StartAddress >= (regions.Min(r => r.Item1) & ~0xFFL)
                    && image.StartAddress + image.DataLength() <= ((regions.Max(r => r.Item1 + r.Item2.Length) + 0xFF) & ~0xFFL), "image outside the data's pages");
        foreach (var region in regions)
        {
            // Gaps read as 0xFF. false keeps the records, which true would remove as they are
            // used.
            image.GetDataBlock(region.Item1, region.Item2.Length, 0xFF, out byte[] block, false);
            Assert.Equal(region.Item2, block);
        }
    }

    /// <summary>
    /// Programs the regions, written as a file, through ProgramTarget.exe and a plug-in of build/Targets; closes the line and
    /// asserts the run's completion and the image
    /// </summary>
    protected void ProgramAndCheck(SerialLine line, int baud, string target, string plugin, bool intel, string options, Tuple<long, byte[]>[] regions, params string[] dialogs)
    {
        string output, file = WriteHexFile("fw", intel, regions);
        using (line)
        {
            output = SerialLine.Run("ProgramTarget.exe", $"{line.Port} {baud} \"{target}\" {Path.Combine(SerialLine.Build, "Targets", plugin)} {file} {options}", dialogs);
        }
        Assert.Contains("Completed successfully", output);
        Assert.Contains("Programming finished", output);
        AssertImage(line.ImageFile, regions);
    }

    /// <summary>The two drive models of the rating archives, with their Control tables (their Power tables: reversed)</summary>
    public static readonly Dictionary<string, byte[]> RatingTables = new Dictionary<string, byte[]>
    {
        { "M600-03400078", Data(100, 1) }, { "M700-05400270", Data(700, 2) }
    };

    /// <summary>
    /// A rating archive with password CTRatingData: the models' Control and Power tables and, if asked, the Control and Power
    /// indexes (a model is found by the drive's rating, 11.72, and voltage, 11.33; the version is in 11.(versionParam))
    /// </summary>
    protected string WriteRatingArchive(string name, bool withIndex, string versionParam = "73")
    {
        // The rating is the model name from its seventh character on: "M700-05400270" gives
        // 5400270.
        string index = "<RatingTableArchive><DriveModels>" + string.Concat(RatingTables.Keys.Select(model => $"<DriveModel fileName=\"{model}\" "
            + $"version=\"1.2.0.0\"><Parameter name=\"Rating\" value=\"{model.Substring(6)}\"/><Parameter name=\"Voltage\" value=\"400\"/></DriveModel>"))
            + "</DriveModels><ParameterIndex><Parameter name=\"Rating\" menu=\"11\" param=\"72\"/><Parameter name=\"Voltage\" menu=\"11\" param=\"33\"/></ParameterIndex>"
            + $"<VersionNumberParameter menu=\"11\" param=\"{versionParam}\"/></RatingTableArchive>";
        // Each Power table is its Control table reversed, as AssertTablesReceived expects.
        var entries = RatingTables.SelectMany(t => new[] { Tuple.Create("Control/" + t.Key + ".bin", t.Value), Tuple.Create("Power/" + t.Key + ".bin", Enumerable.Reverse(t.Value).ToArray()) }).ToList();
        if (withIndex)
        {
            entries.Add(Tuple.Create("Control/Rating Table Index.xml", Encoding.UTF8.GetBytes(index)));
            entries.Add(Tuple.Create("Power/Rating Table Index.xml", Encoding.UTF8.GetBytes(index)));
        }
        string path = Path.Combine(Dir, name);
        using (var zip = new ZipOutputStream(File.Create(path)) { Password = "CTRatingData" })
        {
            foreach (var entry in entries)
            {
                zip.PutNextEntry(new ZipEntry(entry.Item1));
                zip.Write(entry.Item2, 0, entry.Item2.Length);
            }
        }
        return path;
    }

    /// <summary>Asserts that the ECMP stand-in received the model's Control table at /power/101 and its Power table at /power/001</summary>
    public static void AssertTablesReceived(SerialLine line, string model)
    {
        // Received files lie in a folder named like the image without its extension:
        // spflash-image93.mot gives spflash-image93.
        string received = Path.ChangeExtension(line.ImageFile, null);
        Assert.Equal(RatingTables[model], File.ReadAllBytes(received + "/power/101"));
        Assert.Equal(Enumerable.Reverse(RatingTables[model]), File.ReadAllBytes(received + "/power/001"));
    }
}
