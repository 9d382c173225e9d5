using System;
using System.Collections.Generic;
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
/// The SPFlash window (Form1) as Program creates it, with the plug-ins of build/Targets, on one UI thread;
/// dialogs it opens are closed and their text recorded. Serial ports 95-96.
/// </summary>
public class WindowTests : IDisposable, IClassFixture<WindowTests.TargetsFolder>
{
    /// <summary>The built plug-ins copied to where Form1 looks for them (beside the test host), removed at the end</summary>
    public sealed class TargetsFolder : IDisposable
    {
        private readonly string _folder = Application.StartupPath + @"\Targets";

        public TargetsFolder()
        {
            Settings.Reset(); // no recent file of a run that ended before cleaning up
            Directory.CreateDirectory(_folder);
            foreach (var file in Directory.GetFiles(Path.Combine(SerialLine.Build, "Targets")))
                File.Copy(file, Path.Combine(_folder, Path.GetFileName(file)), true);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }

    private static readonly Control Ui = StartUiThread();
    private static readonly List<string> Dialogs = new List<string>();
    private static readonly ApplicationSettingsBase Settings = (ApplicationSettingsBase)typeof(Form1).Assembly
        .GetType("SPFlash.Properties.Settings").GetProperty("Default").GetValue(null);
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "spflash-window-" + Guid.NewGuid().ToString("N"));
    private readonly SerialLine _line = new SerialLine(95, null);
    private readonly Form1 _form;

    public WindowTests()
    {
        Directory.CreateDirectory(_dir);
        _form = OnUi(() =>
        {
            Dialogs.Clear();
            var form = (Form1)typeof(Form1).Assembly.GetType("SPFlash.Program")
                .GetMethod("CreateMainForm", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            form.Show();
            return form;
        });
    }

    public void Dispose()
    {
        OnUi(() => { _form.Close(); return 0; });
        _line.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>Runs a message loop on one STA thread that closes (and records) every modal dialog twice a second</summary>
    private static Control StartUiThread()
    {
        Control ui = null;
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            ui = new Control();
            ui.CreateControl();
            var timer = new System.Windows.Forms.Timer { Interval = 500 };
            timer.Tick += delegate
            {
                foreach (var dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    Dialogs.Add(dialog.Text + ": " + string.Join(" ", dialog.Controls.Cast<Control>().Select(c => c.Text)));
                    dialog.Close();
                }
            };
            timer.Start();
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.WaitOne();
        return ui;
    }

    private static T OnUi<T>(Func<T> func)
    {
        return (T)Ui.Invoke(func);
    }

    private T Field<T>(string name)
    {
        return (T)typeof(Form1).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
    }

    private object Call(string name, params object[] args)
    {
        return OnUi(() => typeof(Form1).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, args));
    }

    private static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 50 && !OnUi(condition); i++)
            Thread.Sleep(200);
        return OnUi(condition);
    }

    private string LastMessage()
    {
        return OnUi(() => _form.Messages.Count > 0 ? _form.Messages.Last().Description : "");
    }

    /// <summary>Every public target of the plug-ins in build/Targets whose name no other target takes
    /// (Form1 keeps only the first of targets with the same name)</summary>
    private List<ProgrammableTarget> BuiltTargets()
    {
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
        Assert.True(OnUi(() => _form.Visible && Application.OpenForms.OfType<SplashScreen>().Count() == 0));
        Assert.Equal(shown().OrderBy(n => n, StringComparer.CurrentCulture), shown());
        Assert.Equal(targets.Select(t => t.Name), shown().Intersect(targets.Select(t => t.Name)));
        var category = targets.Last().Category;
        OnUi(() => filter.SelectedIndex = filter.Items.IndexOf(category));
        Assert.Equal(targets.Where(t => t.Category == category).Select(t => t.Name), shown().Intersect(targets.Select(t => t.Name)));
        Assert.DoesNotContain(shown(), n => targets.Any(t => t.Name == n && t.Category != category));
    }

    [Fact]
    public void ChosenTargetShowsItsBaudRatesAndPortsAreListedAndRescanned()
    {
        var gallery = Field<RibbonGallery>("targetGallery");
        var baudRates = Field<RibbonComboBox>("BaudRateComboBox");
        var ports = Field<RibbonComboBox>("comPortComboBox");
        foreach (var target in BuiltTargets().Take(4))
        {
            OnUi(() => gallery.SelectedIndex = gallery.Items.IndexOf(gallery.Items.First(i => i.Text == target.Name)));
            Assert.Equal(target.Name, Settings["Target"]);
            Assert.Equal(target.AvailableBaudRates.Select(b => b.ToString()),
                         OnUi(() => baudRates.Items.Select(i => i.Text).ToList()));
        }
        Assert.True(OnUi(() => ports.Items.IndexOf("/dev/ttyS95") >= 0 && ports.SelectedIndex >= 0));
        using (new SerialLine(96, null))
            Assert.True(WaitFor(() => ports.Items.IndexOf("/dev/ttyS96") >= 0));
        File.Delete("/dev/ttyS96");
        Assert.True(WaitFor(() => ports.Items.IndexOf("/dev/ttyS96") < 0));
    }

    [Fact]
    public void FirmwareFileSetsTitleAndCrcAndChangesAreReported()
    {
        var file = Path.Combine(_dir, "firmware.mot");
        File.WriteAllText(file, "S00600004844521B\n");
        var crc = CrcGenerator.Crc32File(file).ToString("X8");
        var crcButton = Field<RibbonButton>("_crcRibbonButton");
        Call("OpenFirmwareFile", file);
        Assert.Equal(file + " - SPFlash", OnUi(() => _form.Text));
        Assert.Equal(crc, OnUi(() => crcButton.Visible ? crcButton.Text : null));
        Call("CRCRibbonButtonClick", null, EventArgs.Empty);
        Assert.Contains(Dialogs, d => d.StartsWith("Firmware file CRC: " + crc));
        File.AppendAllText(file, "S9030000FC\n");
        Assert.True(WaitFor(() => LastMessage().Contains("has been changed")));
        Assert.Equal(CrcGenerator.Crc32File(file).ToString("X8"), OnUi(() => crcButton.Text));
        File.Delete(file);
        Assert.True(WaitFor(() => LastMessage().Contains("has been deleted")));
        Assert.Equal("SPFlash", OnUi(() => _form.Text));
    }

    [Fact]
    public void OptionsAreSavedAndTheAboutBoxShowsTheVersion()
    {
        var options = new Dictionary<string, Func<bool>>
        {
            { "useVerboseMessagingToggleButton", () => (bool)Settings["UseVerboseMessaging"] },
            { "performFullEraseToggleButton", () => (bool)Settings["PerformFullErase"] },
            { "programRangeOnlyRibbonToggleButton", () => (bool)Settings["ProgramRangeDefined"] }
        };
        foreach (var option in options)
        {
            var button = Field<RibbonToggleButton>(option.Key);
            var pressed = OnUi(() => button.Pressed = !button.Pressed);
            Settings.Reload();
            Assert.Equal(pressed, option.Value());
            OnUi(() => button.Pressed = !pressed);
        }
        Call("AboutSpFlashButtonClick", null, EventArgs.Empty);
        Assert.Contains(Dialogs, d => d.StartsWith("About SPFlash: SPFlash\nVersion 2.4"));
    }

    [Fact]
    public void StartProgrammingIsRefusedWithoutFileOrPort()
    {
        Assert.False((bool)Call("StartProgrammingTarget", 30, null, null, false));
        Assert.Contains("was not found", LastMessage());
        var file = Path.Combine(_dir, "firmware.mot");
        File.WriteAllText(file, "S00600004844521B\n");
        var ports = Field<RibbonComboBox>("comPortComboBox");
        using (new SerialLine(96, null))
        {
            Assert.True(WaitFor(() => ports.Items.IndexOf("/dev/ttyS96") >= 0));
            Call("OpenFirmwareFile", file);
            OnUi(() => { Field<System.Windows.Forms.Timer>("portScanTimer").Stop(); return ports.SelectedIndex = ports.Items.IndexOf("/dev/ttyS96"); });
        }
        File.Delete("/dev/ttyS96");
        Assert.False((bool)Call("StartProgrammingTarget", 30, null, null, false));
        Assert.Equal("The serial port /dev/ttyS96 was not found on the machine", LastMessage());
        Assert.Null(Field<System.ComponentModel.BackgroundWorker>("_workerThread"));
    }
}
