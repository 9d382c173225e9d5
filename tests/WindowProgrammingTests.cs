using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using C1.Win.C1Ribbon;
using ICSharpCode.SharpZipLib.Zip;
using SPFlash;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// The window's programming jobs: Form1 as Program creates it (as with showalltargets), the plug-ins of build/Targets, file,
/// target, baud rate and port chosen, Start clicked; device stand-ins on ports 90-93; dialogs answered with xdotool.
/// In WindowTests' collection (xunit's name for it): one Targets folder, one Settings, so one class at a time
/// </summary>
[Collection("Test collection for WindowTests")]
public class WindowProgrammingTests : IDisposable, IClassFixture<WindowProgrammingTests.Fixture>
{
    private const string OneShot = "OneShotProgramButton_Click", Cyclic = "CyclicProgramRibbonButtonClick";
    private const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static, Instance = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "spflash-winprog-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<int> _progress = new List<int>();
    private readonly Form1 _form;
    private static Control Ui;
    private BackgroundWorker _recorded;
    private int _completed;

    /// <summary>
    /// While these tests run: the Targets folder; WindowTests' UI thread held (its timer closes every modal form of the process);
    /// the WinForms synchronization context (in Mono one control for the process: the first UI thread's) posting to this UI thread
    /// </summary>
    public sealed class Fixture : IDisposable
    {
        private static readonly FieldInfo InvokeControl = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Static);
        private readonly WindowTests.TargetsFolder _targets = new WindowTests.TargetsFolder();
        private readonly ManualResetEvent _release = new ManualResetEvent(false);
        private readonly object _invokeControl;

        public Fixture()
        {
            var windowTestsUi = (Control)typeof(WindowTests).GetField("Ui", Static).GetValue(null);
            var ready = new ManualResetEvent(false);
            var thread = new Thread(() => { Ui = new Control(); Ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.WaitOne();
            ready.Reset();
            windowTestsUi.BeginInvoke(new Action(() => { ready.Set(); _release.WaitOne(); }));
            ready.WaitOne();
            _invokeControl = InvokeControl.GetValue(null);
            InvokeControl.SetValue(null, Ui);
        }

        public void Dispose()
        {
            InvokeControl.SetValue(null, _invokeControl);
            _release.Set();
            _targets.Dispose();
        }
    }

    public WindowProgrammingTests()
    {
        _form = OnUi(() =>
        {
            var form = (Form1)typeof(Form1).Assembly.GetType("SPFlash.Program").GetMethod("CreateMainForm", Static).Invoke(null, null);
            form.Load += delegate
            {
                // What Form1Load does when the first argument is showalltargets
                typeof(Form1).GetField("_showAllTargets", Instance).SetValue(form, true);
                Get<RibbonGroup>(form, "eraseRibbonGroup").Visible = Get<RibbonGroup>(form, "programRangeRibbonGroup").Visible = true;
                Get<RibbonButton>(form, "cyclicProgramRibbonButton").Visible = true;
                Call(form, "ShowAvailableTargets", null, true);
            };
            form.Show();
            return form;
        });
    }

    /// <summary>Runs on the UI thread; fails, naming the windows, if a dialog blocks it</summary>
    private static T OnUi<T>(Func<T> func)
    {
        var call = Ui.BeginInvoke(func);
        if (!call.AsyncWaitHandle.WaitOne(30000))
            throw new TimeoutException("The window is blocked: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
        return (T)Ui.EndInvoke(call);
    }

    private static T Get<T>(Form1 form, string field) => (T)typeof(Form1).GetField(field, Instance).GetValue(form);
    private static object Call(Form1 form, string method, params object[] args) => typeof(Form1).GetMethod(method, Instance).Invoke(form, args);

    /// <summary>Selects the file (as the file dialog does), the target in the gallery, baud rate and port</summary>
    private void Choose(string file, string target, string baud, string port)
    {
        OnUi(() =>
        {
            Call(_form, "OpenFirmwareFile", file);
            var gallery = Get<RibbonGallery>(_form, "targetGallery");
            gallery.SelectedIndex = gallery.Items.IndexOf(gallery.Items.First(i => i.Text == target));
            var baudRates = Get<RibbonComboBox>(_form, "BaudRateComboBox");
            baudRates.SelectedIndex = baudRates.Items.IndexOf(baud);
            Call(_form, "ShowAvailableComPorts"); // the port scan, as each second
            var ports = Get<RibbonComboBox>(_form, "comPortComboBox");
            return ports.SelectedIndex = ports.Items.IndexOf(port);
        });
    }

    /// <summary>Clicks Start (or, running, Cancel); records the progress bar and the completions of a new run</summary>
    private void Click(string handler)
    {
        OnUi(() =>
        {
            Call(_form, handler, null, EventArgs.Empty);
            var worker = Get<BackgroundWorker>(_form, "_workerThread");
            if (worker != null && worker != _recorded)
            {
                _recorded = worker;
                _progress.Clear();
                _completed = 0;
                worker.ProgressChanged += (s, e) =>
                {
                    if (e.ProgressPercentage >= 0) _progress.Add(Get<RibbonProgressBar>(_form, "statusProgressBar").Value);
                    if ((e.UserState as PluginEventMessage)?.EventType == PluginEventMessage.EventTypes.Complete) _completed++;
                };
            }
            return 0;
        });
    }

    private bool Running => OnUi(() => Get<BackgroundWorker>(_form, "_workerThread") != null);
    private int[] Progress => OnUi(() => _progress.ToArray());
    private string[] Messages => OnUi(() => _form.Messages.Select(m => m.Description).ToArray());

    private string Buttons => OnUi(() => string.Join(", ", Get<RibbonButton>(_form, "OneShotProgramButton").Text,
                                                        Get<RibbonButton>(_form, "cyclicProgramRibbonButton").Text, Get<RibbonComboBox>(_form, "comPortComboBox").Enabled));

    /// <summary>Closes dialogs left open, ends the run, closes the window</summary>
    public void Dispose()
    {
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) dialog.Invoke(new Action(dialog.Close));
        if (Running) Click(OneShot);
        for (int i = 0; i < 100 && Running; i++) Thread.Sleep(100);
        OnUi(() => { _form.Close(); return 0; });
        Directory.Delete(_dir, true);
    }

    private static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        return condition();
    }

    /// <summary>Waits for a dialog of this process, focuses it, runs xdotool commands ({0}: the dialog) while it stays open.
    /// Not chained to the search: keys chained to a window are synthetic events, which Mono's dialogs ignore</summary>
    private static void Answer(string dialog, params string[] commands)
    {
        string search = $"search --onlyvisible --pid {Process.GetCurrentProcess().Id} --name \"{dialog}\"";
        Assert.True(WaitFor(() => Xdotool(search) != ""), dialog + " not shown");
        for (int i = 0; i < 5 && Xdotool(search) != ""; i++)
        {
            Thread.Sleep(1000); // keys sent as a dialog opens are lost
            string window = Xdotool(search).Split('\n')[0];
            if (window == "") break; // closed meanwhile: keys now would reach the next dialog
            Xdotool($"windowfocus {window} sleep 0.5");
            foreach (var command in commands) Xdotool(string.Format(command, window));
        }
    }

    /// <summary>Runs xdotool; again when a window that closed during a search stopped it with an X error (BadWindow)</summary>
    private static string Xdotool(string arguments)
    {
        for (int i = 0; ; i++)
            using (var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                if (i == 4 || !xdotool.StandardError.ReadToEnd().Contains("X Error")) return output;
            }
    }

    private static byte[] Data(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 % 255)).ToArray();

    /// <summary>Writes data as S3 records</summary>
    private string SRecords(string name, long address, byte[] data)
    {
        var text = new StringBuilder();
        for (int i = 0; i < data.Length; i += 16)
        {
            var bytes = new[] { Math.Min(16, data.Length - i) + 5, (address + i) >> 24, (address + i) >> 16, (address + i) >> 8, address + i }.Select(b => (byte)b).Concat(data.Skip(i).Take(16)).ToArray();
            text.Append("S3").Append(string.Concat(bytes.Select(b => b.ToString("X2")))).Append(((byte)~bytes.Sum(b => b)).ToString("X2")).Append('\n');
        }
        File.WriteAllText(Path.Combine(_dir, name), text.Append("S70500000000FA\n").ToString());
        return Path.Combine(_dir, name);
    }

    private static void AssertImage(SerialLine line, long address, byte[] data)
    {
        line.Dispose();
        var image = new MotorolaHexFile();
        image.Load(line.ImageFile);
        Assert.True(image.GetDataBlock(address, data.Length, 0xFF, out byte[] programmed, false));
        Assert.Equal(data, programmed);
    }

    private void AssertRunEnded(string lastMessage)
    {
        Assert.True(WaitFor(() => !Running));
        Assert.StartsWith(lastMessage, Messages.Last());
        Assert.Equal("Start Programming, Start Cyclic Programming, True", Buttons);
    }

    [Fact]
    public void StartProgrammingShowsStepsProgressAndCompletionAndCancelStopsARun()
    {
        var data = Data(0x2000);
        using (var line = new SerialLine(90, "tiny"))
        {
            Choose(SRecords("small.mot", 0x1000, data), "Affinity BA Module", "38400", line.Port);
            Click(OneShot);
            AssertRunEnded("Completed successfully");
            Assert.Equal("Starting process to program small.mot to Affinity BA Module on /dev/ttyS90 at 38400 baud", Messages[0]);
            Assert.Contains("Downloading program to target", Messages);
            var progress = Progress;
            Assert.True(progress.Length > 10 && progress.Last() == 100);
            Assert.Equal(progress.OrderBy(p => p), progress);
            AssertImage(line, 0x1000, data);
        }
        using (var line = new SerialLine(90, "tiny"))
        {
            Choose(SRecords("large.mot", 0x10000, Data(0x10000)), "Affinity BA Module", "38400", line.Port);
            Click(OneShot);
            Assert.True(WaitFor(() => Progress.Length > 20));
            Click(OneShot);
            AssertRunEnded("Cancelled by user");
            Assert.True(Progress.Last() < 100);
        }
    }

    [Fact]
    public void CyclicProgrammingProgramsTheKeypadAgainAndAgainUntilCancelled()
    {
        var data = Data(0x300);
        using (var line = new SerialLine(91, "r8cboot"))
        {
            Choose(SRecords("keypad.mot", 0x8000, data), "Unidrive M600-M800 Standard Keypad", "57600", line.Port);
            Click(Cyclic);
            Assert.True(WaitFor(() => OnUi(() => _completed) >= 3));
            Click(Cyclic);
            AssertRunEnded("Cancelled by user");
            AssertImage(line, 0x8000, data);
        }
    }

    [Fact]
    public void KeypadWithAnIdCodeAsksForItAndIsProgrammedWithItOrStopsWhenCancelled()
    {
        var data = Data(0x200);
        using (var line = new SerialLine(92, "r8cboot", "id=4B455950414453"))
        {
            Choose(SRecords("keypad.mot", 0x8000, data), "Unidrive M400 Keypad", "9600", line.Port);
            Click(OneShot);
            // Mono may give a dialog opened on the worker thread keys only once clicked: click as a user does; the field is
            // cleared before each try (Mono sometimes takes the first key shifted, "$" for "4")
            Answer("Security Code Required", "mousemove --window {0} 100 45 click 1", "key End shift+Home BackSpace", "type 4B455950414453", "key Return");
            AssertRunEnded("Completed successfully");
            Assert.Contains("ID check failed, device not blank", Messages);

            Click(OneShot);
            Answer("Security Code Required", "mousemove --window {0} 280 86 click 1");
            AssertRunEnded("Operation cancelled - invalid ID code");
            AssertImage(line, 0x8000, data);
        }
    }

    [Fact]
    public void SelectableRatingTableAsksForTheDriveModelAndDownloadsItsTables()
    {
        // Two models (Power table: the Control table less a byte); the drive's rating (11.72) is the second's, the first is picked
        var models = new[] { "M600-03400078", "M700-05400270" };
        string index = "<RatingTableArchive><DriveModels>" + string.Concat(models.Select(m => $"<DriveModel fileName=\"{m}\" version=\"1.0.0.0\">"
            + $"<Parameter name=\"Rating\" value=\"{m.Substring(6)}\"/></DriveModel>")) + "</DriveModels><ParameterIndex><Parameter name=\"Rating\" "
            + "menu=\"11\" param=\"72\"/></ParameterIndex><VersionNumberParameter menu=\"11\" param=\"73\"/></RatingTableArchive>";
        string archive = Path.Combine(_dir, "ratings.zip");
        using (var zip = new ZipOutputStream(File.Create(archive)) { Password = "CTRatingData" })
        {
            foreach (var folder in new[] { "Control", "Power" })
            foreach (var entry in models.Select((m, i) => Tuple.Create(m + ".bin", Data(100 * i + 100).Skip(folder == "Power" ? 1 : 0).ToArray()))
                .Concat(new[] { Tuple.Create("Rating Table Index.xml", Encoding.UTF8.GetBytes(index)) }))
            {
                zip.PutNextEntry(new ZipEntry(folder + "/" + entry.Item1));
                zip.Write(entry.Item2, 0, entry.Item2.Length);
            }
        }
        using (var line = new SerialLine(93, "ecmp", "11.63=0", "11.71=2", "11.72=5400270", "11.73=1020000", "98.61=7"))
        {
            Choose(archive, "Unidrive M600-M800 Rating Data (Selectable)", "115200", line.Port);
            Click(OneShot);
            Answer("Drive Address", "key Return");
            Answer("Select Drive Model", "key Return");
            Answer("Action Required", "key Return");
            AssertRunEnded("Rating data update completed successfully");
            line.Dispose();
            string received = Path.ChangeExtension(line.ImageFile, null);
            Assert.Equal(Data(100), File.ReadAllBytes(received + "/power/101"));
            Assert.Equal(Data(100).Skip(1), File.ReadAllBytes(received + "/power/001"));
        }
    }
}
