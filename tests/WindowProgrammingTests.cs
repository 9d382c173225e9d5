/*
 * Drives Form1 through reflection on its private fields and handlers, always on WindowFixture's UI
 * thread, to program firmware onto devices served by SerialLine on ports 90 to 93. The constructor
 * repeats the showalltargets set-up from a Load handler. Each test then calls Choose to pick file,
 * target, baud rate and port, and Click to press a start button. It waits for _workerThread to
 * become null before checking messages, progress and the image the device wrote. Click hooks
 * ProgressChanged of each new worker, so the recorded progress and completion count belong to the
 * latest run only. Dispose cancels any run still going before it closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using C1.Win.C1Ribbon;
using SPFlash;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// The window's programming jobs: Form1 (as with showalltargets), the plug-ins of build/Targets, file, target, baud rate and
/// port chosen, Start clicked; device stand-ins on ports 90-93; dialogs answered with xdotool
/// </summary>
[Collection("Window")]
public class WindowProgrammingTests : TestFiles
{
    /// <summary>
    /// These name Form1's private click handlers; calling the same one again while its run is going
    /// cancels the run.
    /// </summary>
    private const string OneShot = "OneShotProgramButton_Click", Cyclic = "CyclicProgramRibbonButtonClick";
    private const BindingFlags Instance = BindingFlags.NonPublic | BindingFlags.Instance;
    private readonly List<int> _progress = new List<int>();
    private readonly WindowFixture _window;
    private readonly Form1 _form;
    /// <summary>
    /// Holds the worker already hooked, so each run gets exactly one extra ProgressChanged handler.
    /// </summary>
    private BackgroundWorker _recorded;
    private int _completed;

    public WindowProgrammingTests(WindowFixture window)
    {
        _window = window;
        // With Dialogs null the fixture's timer leaves dialogs open, so these tests answer them
        // through xdotool instead.
        window.Dialogs = null;
        WindowFixture.Settings.Reset();
        _form = window.ShowForm((sender, e) =>
        {
            // What Form1Load does when the first argument is showalltargets
            var form = (Form1)sender;
            typeof(Form1).GetField("_showAllTargets", Instance).SetValue(form, true);
            Get<RibbonGroup>(form, "eraseRibbonGroup").Visible = Get<RibbonGroup>(form, "programRangeRibbonGroup").Visible = true;
            Get<RibbonButton>(form, "cyclicProgramRibbonButton").Visible = true;
            Call(form, "ShowAvailableTargets", null, true);
        });
    }

    private T OnUi<T>(Func<T> func) => _window.OnUi(func);

    private static T Get<T>(Form1 form, string field) => (T)typeof(Form1).GetField(field, Instance).GetValue(form);
    private static object Call(Form1 form, string method, params object[] args) => typeof(Form1).GetMethod(method, Instance).Invoke(form, args);

    /// <summary>Selects the file (as the file dialog does), the target in the gallery, baud rate and port</summary>
    private void Choose(string file, string target, string baud, string port)
    {
        OnUi(() =>
        {
            Call(_form, "OpenFirmwareFile", file);
            var gallery = Get<RibbonGallery>(_form, "targetGallery");
            // First throws when the target name is not in the gallery, which fails the test at
            // once.
            gallery.SelectedIndex = gallery.Items.IndexOf(gallery.Items.First(i => i.Text == target));
            var baudRates = Get<RibbonComboBox>(_form, "BaudRateComboBox");
            baudRates.SelectedIndex = baudRates.Items.IndexOf(baud);
            // Calls the same method the form runs every second to scan ports.
            Call(_form, "ShowAvailableComPorts"); // the port scan, as each second
            var ports = Get<RibbonComboBox>(_form, "comPortComboBox");
            // The assignment is returned only because OnUi needs a value; a port that was not
            // listed gives index -1.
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
            // The field is null when Start was refused or the run has ended, and it is the same
            // worker on a cancel click, so only a new run resets the records.
            if (worker != null && worker != _recorded)
            {
                _recorded = worker;
                _progress.Clear();
                _completed = 0;
                worker.ProgressChanged += (s, e) =>
                {
                    // Negative percentages are skipped. The value recorded is what the progress
                    // bar shows, not the reported percentage.
                    if (e.ProgressPercentage >= 0) _progress.Add(Get<RibbonProgressBar>(_form, "statusProgressBar").Value);
                    // Every Complete event counts as one finished pass; the cyclic test relies on
                    // this count.
                    if ((e.UserState as PluginEventMessage)?.EventType == PluginEventMessage.EventTypes.Complete) _completed++;
                };
            }
            return 0;
        });
    }

    private bool Running => OnUi(() => Get<BackgroundWorker>(_form, "_workerThread") != null);
    private int[] Progress => OnUi(() => _progress.ToArray());
    private string[] Messages => OnUi(() => _form.Messages.Select(m => m.Description).ToArray());

    /// <summary>
    /// Joins both button labels and whether the port box is enabled, so one string compare checks
    /// the idle state.
    /// </summary>
    private string Buttons => OnUi(() => string.Join(", ", Get<RibbonButton>(_form, "OneShotProgramButton").Text,
                                                        Get<RibbonButton>(_form, "cyclicProgramRibbonButton").Text, Get<RibbonComboBox>(_form, "comPortComboBox").Enabled));

    /// <summary>Closes dialogs left open, ends the run, closes the window</summary>
    public override void Dispose()
    {
        // An open modal dialog would block every OnUi call, so each one is closed through its own
        // Invoke first.
        foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) dialog.Invoke(new Action(dialog.Close));
        // A second click on Start cancels a run that is still going.
        if (Running) Click(OneShot);
        SerialLine.WaitFor(() => !Running);
        OnUi(() => { _form.Close(); return 0; });
        base.Dispose();
    }

    /// <summary>Answers a dialog of the window's process</summary>
    private static void Answer(string dialog, params string[] commands) => SerialLine.Answer(Process.GetCurrentProcess().Id, dialog, commands);

    /// <summary>
    /// Waits for the worker to be gone, then checks how the last message starts and that the window
    /// is back in its idle state.
    /// </summary>
    private void AssertRunEnded(string lastMessage)
    {
        Assert.True(SerialLine.WaitFor(() => !Running));
        Assert.StartsWith(lastMessage, Messages.Last());
        Assert.Equal("Start Programming, Start Cyclic Programming, True", Buttons);
    }

    [Fact]
    public void StartProgrammingShowsStepsProgressAndCompletionAndCancelStopsARun()
    {
        var data = Tuple.Create(0x1000L, Data(0x2000, 0));
        using (var line = new SerialLine(90, "tiny"))
        {
            Choose(WriteHexFile("small.mot", false, data), "Affinity BA Module", "38400", line.Port);
            Click(OneShot);
            AssertRunEnded("Completed successfully");
            Assert.Equal("Starting process to program small.mot to Affinity BA Module on /dev/ttyS90 at 38400 baud", Messages[0]);
            Assert.Contains("Downloading program to target", Messages);
            var progress = Progress;
            // The run must produce more than ten progress values and end at 100; the next line
            // checks that they never decrease.
            Assert.True(progress.Length > 10 && progress.Last() == 100);
            Assert.Equal(progress.OrderBy(p => p), progress);
            // The line is disposed before AssertImage reads the image file the device wrote.
            line.Dispose();
            AssertImage(line.ImageFile, data);
        }
        using (var line = new SerialLine(90, "tiny"))
        {
            // A 0x10000-byte file keeps the run going long enough for the second click to land
            // mid-run.
            Choose(WriteHexFile("large.mot", false, Tuple.Create(0x10000L, Data(0x10000, 0))), "Affinity BA Module", "38400", line.Port);
            Click(OneShot);
            Assert.True(SerialLine.WaitFor(() => Progress.Length > 20));
            Click(OneShot);
            AssertRunEnded("Cancelled by user");
            // A cancelled run stops short of 100.
            Assert.True(Progress.Last() < 100);
        }
    }

    [Fact]
    public void CyclicProgrammingProgramsTheKeypadAgainAndAgainUntilCancelled()
    {
        var data = Tuple.Create(0x8000L, Data(0x300, 0));
        using (var line = new SerialLine(91, "r8cboot"))
        {
            Choose(WriteHexFile("keypad.mot", false, data), "Unidrive M600-M800 Standard Keypad", "57600", line.Port);
            Click(Cyclic);
            // Three Complete events mean at least three full passes before the cancel click.
            Assert.True(SerialLine.WaitFor(() => OnUi(() => _completed) >= 3));
            Click(Cyclic);
            AssertRunEnded("Cancelled by user");
            line.Dispose();
            // After repeated passes and a cancel, the device image still equals the file's data.
            AssertImage(line.ImageFile, data);
        }
    }

    [Fact]
    public void KeypadWithAnIdCodeAsksForItAndIsProgrammedWithItOrStopsWhenCancelled()
    {
        var data = Tuple.Create(0x8000L, Data(0x200, 0));
        using (var line = new SerialLine(92, "r8cboot", "id=4B455950414453"))
        {
            Choose(WriteHexFile("keypad.mot", false, data), "Unidrive M400 Keypad", "9600", line.Port);
            Click(OneShot);
            // Mono may give a dialog opened on the worker thread keys only once clicked: click as a user does; the field is
            // cleared before each try (Mono sometimes takes the first key shifted, "$" for "4")
            Answer("Security Code Required", "mousemove --window {0} 100 45 click 1", "key End shift+Home BackSpace", "type 4B455950414453", "key Return");
            AssertRunEnded("Completed successfully");
            // The run completes even though the device reports this ID check message.
            Assert.Contains("ID check failed, device not blank", Messages);

            Click(OneShot);
            // No code is typed this time; a click at another point of the dialog must end the run
            // with the cancelled message below.
            Answer("Security Code Required", "mousemove --window {0} 280 86 click 1");
            AssertRunEnded("Operation cancelled - invalid ID code");
            line.Dispose();
            // The image still holds the first run's data after the cancelled second run.
            AssertImage(line.ImageFile, data);
        }
    }

    [Fact]
    public void SelectableRatingTableAsksForTheDriveModelAndDownloadsItsTables()
    {
        // The drive's rating (11.72) is the second model's; the first is picked
        using (var line = new SerialLine(93, "ecmp", "11.63=0", "11.71=2", "11.72=5400270", "11.73=1020000", "98.61=7"))
        {
            Choose(WriteRatingArchive("ratings.zip", true), "Unidrive M600-M800 Rating Data (Selectable)", "115200", line.Port);
            Click(OneShot);
            // The three dialogs are answered in the order the run opens them, with no xdotool
            // commands.
            Answer("Drive Address");
            Answer("Select Drive Model");
            Answer("Action Required");
            AssertRunEnded("Rating data update completed successfully");
            // The tables received must be those of the model named here.
            AssertTablesReceived(line, "M600-03400078");
        }
    }
}
