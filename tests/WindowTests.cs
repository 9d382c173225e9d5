/*
 * WindowFixture owns one background STA thread that runs a message loop, with a hidden Control as
 * its Invoke target. Every test in the Window collection reaches Form1 through OnUi on that
 * thread. The fixture copies the built Targets plug-ins next to the test host before any form is
 * created and deletes them when disposed. WindowCollection binds one fixture instance to every
 * class marked [Collection("Window")], and xUnit runs those classes one after another rather than
 * in parallel. WindowTests creates a fresh Form1 per test with Dialogs recording on. It checks the
 * gallery, the port scan, firmware file watching, saved options, refused starts and the ID code
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using C1.Win.C1Ribbon;
using SPFlash;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// What the window tests share: one UI thread (Mono posts every BackgroundWorker event to the first UI thread of the process),
/// on which each test creates Form1 as Program does; the built plug-ins copied to where Form1 looks for them (beside the test
/// host), removed at the end. Each test starts from default settings. While Dialogs is set, the UI thread closes every modal dialog twice a second
/// and records its text there
/// </summary>
public sealed class WindowFixture : IDisposable
{
    /// <summary>
    /// Form1's settings class is not public, so its Default instance is fetched by reflection;
    /// tests reset, reload and index it by setting name.
    /// </summary>
    public static readonly ApplicationSettingsBase Settings = (ApplicationSettingsBase)typeof(Form1).Assembly
        .GetType("SPFlash.Properties.Settings").GetProperty("Default").GetValue(null);
    private readonly string _targets = Application.StartupPath + @"\Targets";
    private Control _ui;

    public WindowFixture()
    {
        // Copies overwrite any files left from an earlier run.
        Directory.CreateDirectory(_targets);
        foreach (var file in Directory.GetFiles(Path.Combine(SerialLine.Build, "Targets")))
        {
            File.Copy(file, Path.Combine(_targets, Path.GetFileName(file)), true);
        }
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            _ui = new Control();
            _ui.CreateControl();
            // The timer ticks on the UI thread, so it can close dialogs that block that thread's
            // own handlers; while Dialogs is null, the Where filter skips every form.
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += delegate
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && Dialogs != null).ToList())
                {
                    // The record is the title, then the text of each direct child control joined
                    // by spaces; tests match it with StartsWith.
                    Dialogs.Add(dialog.Text + ": " + string.Join(" ", dialog.Controls.Cast<Control>().Select(c => c.Text)));
                    dialog.Close();
                }
            };
            timer.Start();
            // ready is set only after the control and timer exist, so the constructor returns only
            // once OnUi can invoke onto this thread.
            ready.Set();
            // Application.Run with no form keeps the loop running until the process ends;
            // IsBackground lets the test host exit anyway.
            Application.Run();
        }) { IsBackground = true };
        // The thread is set to STA, as Windows Forms expects for a UI thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
    }

    /// <summary>The dialogs closed (null: dialogs stay open)</summary>
    public List<string> Dialogs { get; set; }

    public void Dispose()
    {
        // Only the copied plug-ins are deleted; the UI thread keeps running as a background
        // thread.
        Directory.Delete(_targets, true);
    }

    /// <summary>Runs on the UI thread; fails, naming the windows, if a dialog blocks it</summary>
    public T OnUi<T>(Func<T> func)
    {
        // When already on the UI thread, func runs directly, so a nested OnUi never waits on its
        // own thread.
        if (!_ui.InvokeRequired)
        {
            return func();
        }
        // BeginInvoke with a 30 second wait is used instead of Invoke, so a dialog that keeps the
        // UI thread busy becomes a TimeoutException naming the open windows instead of a hung run.
        var call = _ui.BeginInvoke(func);
        if (!call.AsyncWaitHandle.WaitOne(30000))
        {
            throw new TimeoutException("The window is blocked: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.Text)));
        }
        return (T)_ui.EndInvoke(call);
    }

    /// <summary>Creates Form1 as Program does, then shows it (load: run after Form1Load)</summary>
    public Form1 ShowForm(EventHandler load = null)
    {
        return OnUi(() =>
        {
            // Program.CreateMainForm is private and static, so it is called by reflection to build
            // the form exactly as at start-up.
            var form = (Form1)typeof(Form1).Assembly.GetType("SPFlash.Program").GetMethod("CreateMainForm", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            form.Load += load;
            form.Show();
            return form;
        });
    }
}

[CollectionDefinition("Window")]
public class WindowCollection : ICollectionFixture<WindowFixture>
{
}

/// <summary>
/// The SPFlash window (Form1) with the plug-ins of build/Targets; dialogs it opens are closed and their text recorded. Serial ports 95-96.
/// </summary>
[Collection("Window")]
public class WindowTests : TestFiles
{
    private readonly WindowFixture _window;
    /// <summary>
    /// Port 95 is open for the whole test, so the port list always has at least this entry.
    /// </summary>
    private readonly SerialLine _line = new SerialLine(95, null);
    private readonly Form1 _form;

    public WindowTests(WindowFixture window)
    {
        _window = window;
        // Each test gets a fresh list, so dialog asserts see only that test's dialogs.
        window.Dialogs = new List<string>();
        WindowFixture.Settings.Reset(); // no recent file of an earlier test, or of a run that ended before cleaning up
        _form = window.ShowForm();
    }

    public override void Dispose()
    {
        OnUi(() => { _form.Close(); return 0; });
        _line.Dispose();
        base.Dispose();
    }

    private T OnUi<T>(Func<T> func)
    {
        return _window.OnUi(func);
    }

    private T Field<T>(string name)
    {
        return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
    }

    private object Call(string name, params object[] args)
    {
        return OnUi(() => typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, args));
    }

    private bool WaitFor(Func<bool> condition)
    {
        // The condition runs on the UI thread at each poll, since it reads controls.
        return SerialLine.WaitFor(() => OnUi(condition));
    }

    private string LastMessage()
    {
        // Returns an empty string when there are no messages, so Contains asserts fail instead of
        // throwing.
        return OnUi(() => _form.Messages.Count > 0 ? _form.Messages.Last().Description : "");
    }

    /// <summary>Every public target of the plug-ins in build/Targets whose name no other target takes
    /// (Form1 keeps only the first of targets with the same name)</summary>
    private List<ProgrammableTarget> BuiltTargets()
    {
        // The CurrentCulture sort matches the gallery order that the first test checks.
        return Directory.GetFiles(Path.Combine(SerialLine.Build, "Targets"), "*.dll")
            .SelectMany(f => SpFlashPlugin.GetAllProgrammerInstances(_form, f))
            .SelectMany(p => p.ProgrammableTargets.Cast<ProgrammableTarget>())
            .GroupBy(t => t.Name).Where(g => g.Count() == 1).Select(g => g.Single())
            .Where(t => !t.InternalUseOnly).OrderBy(t => t.Name, StringComparer.CurrentCulture).ToList();
    }

    [Fact]
    public void WindowOpensWithEveryTargetInTheGalleryAndTheCategoryFilter()
    {
        var gallery = Field<RibbonGallery>("targetGallery");
        var filter = Field<RibbonComboBox>("targetTypeFilterComboBox");
        var targets = BuiltTargets();
        Func<List<string>> shown = () => OnUi(() => gallery.Items.Select(i => i.Text).ToList());
        // The window is visible and no SplashScreen is still open.
        Assert.True(OnUi(() => _form.Visible && Application.OpenForms.OfType<SplashScreen>().Count() == 0));
        Assert.Equal(shown().OrderBy(n => n, StringComparer.CurrentCulture), shown());
        // Intersect keeps the gallery's order and drops names not among the built targets, so this
        // checks both that each built target is present and its position.
        Assert.Equal(targets.Select(t => t.Name), shown().Intersect(targets.Select(t => t.Name)));
        // The category of the last built target becomes the filter value.
        var category = targets.Last().Category;
        OnUi(() => filter.SelectedIndex = filter.Items.IndexOf(category));
        Assert.Equal(targets.Where(t => t.Category == category).Select(t => t.Name), shown().Intersect(targets.Select(t => t.Name)));
        // No built target of another category may remain shown after filtering.
        Assert.DoesNotContain(shown(), n => targets.Any(t => t.Name == n && t.Category != category));
    }

    [Fact]
    public void ChosenTargetShowsItsBaudRatesAndPortsAreListedAndRescanned()
    {
        var gallery = Field<RibbonGallery>("targetGallery");
        var baudRates = Field<RibbonComboBox>("BaudRateComboBox");
        var ports = Field<RibbonComboBox>("comPortComboBox");
        var target = BuiltTargets().Last();
        OnUi(() => gallery.SelectedIndex = gallery.Items.IndexOf(gallery.Items.First(i => i.Text == target.Name)));
        // Selecting a target saves it to the Target setting at once.
        Assert.Equal(target.Name, WindowFixture.Settings["Target"]);
        Assert.Equal(target.AvailableBaudRates.Select(b => b.ToString()), OnUi(() => baudRates.Items.Select(i => i.Text).ToList()));
        Assert.True(OnUi(() => ports.Items.IndexOf("/dev/ttyS95") >= 0 && ports.SelectedIndex >= 0));
        using (new SerialLine(96, null))
        {
            // Port 96 appears only after a later scan, which runs on a timer, so the test polls;
            // after disposal the port must go again.
            Assert.True(WaitFor(() => ports.Items.IndexOf("/dev/ttyS96") >= 0));
        }
        Assert.True(WaitFor(() => ports.Items.IndexOf("/dev/ttyS96") < 0));
    }

    [Fact]
    public void FirmwareFileSetsTitleAndCrcAndChangesAreReported()
    {
        var file = Write("firmware.mot", "S00600004844521B\n");
        // The CRC is formatted as eight upper-case hex digits, the form shown on the CRC button.
        var crc = CrcGenerator.Crc32File(file).ToString("X8");
        var crcButton = Field<RibbonButton>("_crcRibbonButton");
        Call("OpenFirmwareFile", file);
        Assert.Equal(file + " - SPFlash", OnUi(() => _form.Text));
        Assert.Equal(crc, OnUi(() => crcButton.Visible ? crcButton.Text : null));
        Call("CRCRibbonButtonClick", null, EventArgs.Empty);
        Assert.Contains(_window.Dialogs, d => d.StartsWith("Firmware file CRC: " + crc));
        // Appending a record changes the file; the form must report the change and show the new
        // CRC.
        File.AppendAllText(file, "S9030000FC\n");
        Assert.True(WaitFor(() => LastMessage().Contains("has been changed")));
        Assert.Equal(CrcGenerator.Crc32File(file).ToString("X8"), OnUi(() => crcButton.Text));
        File.Delete(file);
        Assert.True(WaitFor(() => LastMessage().Contains("has been deleted")));
        // Deleting the file resets the title to the bare window name.
        Assert.Equal("SPFlash", OnUi(() => _form.Text));
    }

    [Fact]
    public void OptionsAreSavedAndTheAboutBoxShowsTheVersion()
    {
        var options = new Dictionary<string, string>
        {
            { "useVerboseMessagingToggleButton", "UseVerboseMessaging" },
            { "performFullEraseToggleButton", "PerformFullErase" },
            { "programRangeOnlyRibbonToggleButton", "ProgramRangeDefined" }
        };
        foreach (var option in options)
        {
            var button = Field<RibbonToggleButton>(option.Key);
            // Toggling returns the new state, and Reload rereads the stored settings, so equality
            // shows that the toggle was saved at once.
            var pressed = OnUi(() => button.Pressed = !button.Pressed);
            WindowFixture.Settings.Reload();
            Assert.Equal(pressed, WindowFixture.Settings[option.Value]);
            // Each option is set back so later tests start unchanged.
            OnUi(() => button.Pressed = !pressed);
        }
        Call("AboutSpFlashButtonClick", null, EventArgs.Empty);
        Assert.Contains(_window.Dialogs, d => d.StartsWith("About SPFlash: SPFlash\nVersion 2.4"));
    }

    [Fact]
    public void StartProgrammingIsRefusedWithoutFileOrPort()
    {
        // Called with no firmware file open, the start is refused with a "was not found" message.
        Assert.False((bool)Call("StartProgrammingTarget", 30, null, null, false));
        Assert.Contains("was not found", LastMessage());
        var ports = Field<RibbonComboBox>("comPortComboBox");
        using (new SerialLine(96, null))
        {
            Assert.True(WaitFor(() => ports.Items.IndexOf("/dev/ttyS96") >= 0));
            Call("OpenFirmwareFile", Write("firmware.mot", "S00600004844521B\n"));
            // Stopping the scan timer keeps ttyS96 selected after its line closes, so the start is
            // tried on a port that is gone.
            OnUi(() => { Field<System.Windows.Forms.Timer>("portScanTimer").Stop(); return ports.SelectedIndex = ports.Items.IndexOf("/dev/ttyS96"); });
        }
        Assert.False((bool)Call("StartProgrammingTarget", 30, null, null, false));
        Assert.Equal("The serial port /dev/ttyS96 was not found on the machine", LastMessage());
        // A refused start creates no worker.
        Assert.Null(Field<System.ComponentModel.BackgroundWorker>("_workerThread"));
    }

    [Fact]
    public void RecentFileWhoseTargetIsGoneOpensAndAWindowWithoutPlugInsStarts()
    {
        var file = Write("firmware.mot", "S00600004844521B\n");
        var target = OnUi(() => Field<string>("_selectedTargetName"));
        var targets = Application.StartupPath + @"\Targets";
        // The recent target is one no plug-in offers.
        WindowFixture.Settings["RecentlyUsedFiles"] = new StringCollection { file };
        WindowFixture.Settings["RecentlyUsedTargets"] = new StringCollection { "Removed target" };
        WindowFixture.Settings["RecentlyUsedBaudRates"] = new StringCollection { "9600" };
        try
        {
            Call("SelectRecentlyUsedFileButtonClick", new RibbonButton(file), EventArgs.Empty);
            Assert.Equal(file + " - SPFlash", OnUi(() => _form.Text));
            // The unknown recent target leaves the current selection unchanged.
            Assert.Equal(target, Field<string>("_selectedTargetName"));

            // With the Targets folder moved aside, a new form has no plug-ins; it must still open,
            // report through a dialog titled SPFlash, and keep its plain title.
            Directory.Move(targets, targets + ".aside");
            var form = _window.ShowForm();
            Assert.Contains(_window.Dialogs, d => d.StartsWith("SPFlash: "));
            Assert.Equal("SPFlash", OnUi(() => { form.Close(); return form.Text; }));
        }
        finally
        {
            // Restored in finally so the forms of later tests find the plug-ins; the recent lists
            // are cleared as well.
            if (Directory.Exists(targets + ".aside")) Directory.Move(targets + ".aside", targets);
            WindowFixture.Settings["RecentlyUsedFiles"] = WindowFixture.Settings["RecentlyUsedTargets"] = WindowFixture.Settings["RecentlyUsedBaudRates"] = null;
        }
    }

    [Fact]
    public void IdCodeDialogTakesOnlyTheFullHexadecimalCode()
    {
        OnUi(() =>
        {
            // 7 matches the seven bytes that the 14-digit code yields.
            using (var dialog = new GetIdCodeForm(7))
            {
                var code = dialog.Controls.OfType<TextBox>().Single();
                var ok = dialog.Controls.OfType<Button>().Single(b => b.Text == "OK");
                // A space plus 13 hex digits leaves OK disabled and CodeBytes null.
                code.Text = "4B 45595041445";
                Assert.False(ok.Enabled || dialog.CodeBytes != null);
                code.Text = "4B455950414453";
                Assert.True(ok.Enabled);
                // The digits are read in pairs, each pair giving one byte in order.
                Assert.Equal(new byte[] { 0x4B, 0x45, 0x59, 0x50, 0x41, 0x44, 0x53 }, dialog.CodeBytes);
            }
            return 0;
        });
    }
}
