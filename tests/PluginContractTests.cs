/*
 * Loads the built plug-ins from the build's Targets folder through
 * SpFlashPlugin.GetAllProgrammerInstances and GetProgrammerInstance, with the test class itself as
 * host, and checks each plug-in's target count and one target's category, erase method and image.
 * Other tests check the messages StandAloneProgrammer refuses with for a missing port, target,
 * plug-in or file. The last test loads this test assembly as a plug-in, whose RecordingPlugin
 * derives through an abstract base, and checks that the range given to the constructor reaches
 * Program unchanged. A static constructor hooks AssemblyResolve so plug-ins find their references
 * in Targets.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SPFlashPlugIn;
using Xunit;

/// <summary>
/// The built plug-ins loaded from build/Targets as SPFlash and StandAloneProgrammer load them, and the refusals of both
/// </summary>
public class PluginContractTests : ISPFlashPluginHost
{
    private static readonly string Targets = Path.Combine(SerialLine.Build, "Targets");

    /// <summary>
    /// Runs once before the class is first used, so the resolver is in place before any test loads
    /// a plug-in.
    /// </summary>
    static PluginContractTests()
    {
        // As SPFlash does, find a plug-in's own references in the Targets folder
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            // args.Name is a full assembly name; AssemblyName reduces it to the simple name, so a
            // request for "X, Version=…" looks for X.dll in Targets.
            var file = Path.Combine(Targets, new AssemblyName(args.Name).Name + ".dll");
            // Returning null lets the runtime's own failure stand when the folder has no such
            // file.
            return File.Exists(file) ? Assembly.LoadFile(file) : null;
        };
    }

    /// <summary>
    /// Accepts every plug-in; the tests only need a host to hand to the loaders.
    /// </summary>
    public bool Register(ISpFlashPlugin plugin)
    {
        return true;
    }

    /// <summary>
    /// Each row gives the plug-in file, the number of targets over all its programmers, one
    /// target's name, and that target's category and erase method.
    /// </summary>
    [Theory]
    [InlineData("Family16x_Flash", 12, "SM-Profibus", "Solutions module", ProgrammableTarget.EraseMethods.ProgrammedBlocksErased)]
    [InlineData("Family7080_Flash", 8, "Unidrive M600-M800", "Drive", ProgrammableTarget.EraseMethods.FullyErasedOnProgramming)]
    [InlineData("MentorMPPower_Flash", 1, "Mentor MP Power", "Drive", ProgrammableTarget.EraseMethods.FullyErasedOnProgramming)]
    [InlineData("R8CFamily_Flash", 3, "Unidrive M400 Keypad", "Keypad", ProgrammableTarget.EraseMethods.FullyErasedOnProgramming)]
    [InlineData("Tiny20MFamily_Flash", 7, "SM-I/O 32", "Solutions module", ProgrammableTarget.EraseMethods.FullyErasedOnProgramming)]
    [InlineData("Lcd_Keypad", 1, "GT8 and Olympian LCD Keypad", "Keypad", ProgrammableTarget.EraseMethods.FullyErasedOnProgramming)]
    [InlineData("RatingTableUpdater", 2, "Unidrive M600-M800 Rating Data", "Rating Table", ProgrammableTarget.EraseMethods.FullyErasedOnProgramming)]
    [InlineData("STFamily_Flash", 7, "STM32F1 (128Kb Med Density)", "Microcontroller", ProgrammableTarget.EraseMethods.FullyErasedOnProgramming)]
    public void EveryPluginLoadsWithItsTargets(string plugin, int targetCount, string target, string category, ProgrammableTarget.EraseMethods eraseMethod)
    {
        var path = Path.Combine(Targets, plugin + ".dll");
        var programmers = SpFlashPlugin.GetAllProgrammerInstances(this, path);

        // One plug-in file can hold several programmers, so the count is taken over all of their
        // targets together.
        var targets = programmers.SelectMany(p => p.ProgrammableTargets).ToList();
        Assert.Equal(targetCount, targets.Count);
        Assert.All(programmers, p => Assert.Same(this, p.Host));
        Assert.All(programmers, p => Assert.Equal(path, p.AssemblyPath));
        Assert.All(targets, t => Assert.NotEmpty(t.AvailableBaudRates));
        var found = targets.Single(t => t.Name == target);
        Assert.Equal(eraseMethod, found.EraseMethod);
        // Lcd_Keypad's target is expected to have no image; every other row's target has one.
        Assert.Equal(plugin != "Lcd_Keypad", found.Image != null);
        Assert.Equal(category, found.Category);
        // Asking for one target by name must give a programmer that offers it.
        Assert.Contains(SpFlashPlugin.GetProgrammerInstance(this, path, target).ProgrammableTargets, t => t.Name == target);
    }

    [Fact]
    public void PluginLoadingReportsAnUnknownTargetAndAMissingFile()
    {
        var path = Path.Combine(Targets, "R8CFamily_Flash.dll");
        Assert.Equal("Target name not found in programming plug-in",
            Assert.Throws<InvalidOperationException>(() => SpFlashPlugin.GetProgrammerInstance(this, path, "No such target")).Message);
        Assert.Throws<FileNotFoundException>(() => SpFlashPlugin.GetAllProgrammerInstances(this, Path.Combine(Targets, "Missing.dll")));
    }

    [Fact]
    public void StandAloneProgrammerRefusesAMissingPortFileTargetOrPlugin()
    {
        var plugin = Path.Combine(Targets, "R8CFamily_Flash.dll");
        var file = Path.GetTempFileName();
        using (var line = new SerialLine(60, null))
        {
            // Takes any exception type and returns its message, whether the constructor or
            // ProgramTarget throws it.
            Func<string, string, string, string> refusal = (port, target, pluginPath) => Assert.ThrowsAny<Exception>(
                () => new StandAloneProgrammer(port, "9600", target, pluginPath, false, 0, 0, false).ProgramTarget(file)).Message;

            Assert.Equal("The serial port /dev/ttyS69 was not found on the machine", refusal("/dev/ttyS69", "Renesas R8C Series", plugin));
            Assert.Equal("The target Nothing was not found in the plugin", refusal(line.Port, "Nothing", plugin));
            Assert.StartsWith("SPFlash plugin", refusal(line.Port, "Renesas R8C Series", plugin + ".missing"));
            // The file is deleted only after the other refusals, so none of those can come from a
            // missing file.
            File.Delete(file);
            Assert.Equal($"The file {file} was not found", refusal(line.Port, "Renesas R8C Series", plugin));
        }
    }

    [Fact]
    public void APluginWithAnAbstractBaseLoadsAndARefusedCodeTableLeavesTheNextRangeAlone()
    {
        // This test assembly is itself the plug-in file, with RecordingPlugin under an abstract
        // base.
        var plugin = typeof(RecordingPlugin).Assembly.Location;
        Assert.Equal("Recorder", SpFlashPlugin.GetProgrammerInstance(this, plugin, "Recorder").ProgrammableTargets.Single().Name);

        var file = Path.GetTempFileName();
        var programmer = new StandAloneProgrammer("/dev/ttyS60", "9600", "Recorder", plugin, false, 0x1000, 0x2000, false);
        Assert.Equal("The serial port /dev/ttyS60 was not found on the machine",
            Assert.Throws<InvalidOperationException>(() => programmer.ProgramCodeTable(file, 1, 2, null, null)).Message);
        using (new SerialLine(60, null))
        {
            ProgrammingData data = null;
            var done = new ManualResetEvent(false);
            // The run ends on another thread; the completion handler takes Result, which
            // RecordingPlugin set to the programming data it was given, then signals.
            programmer.ProgramTarget(file, null, (sender, e) => { data = (ProgrammingData)e.Result; done.Set(); }, null);
            Assert.True(done.WaitOne(10000));
            // The constructor's 0x1000 and 0x2000 come through as start and end, even after the
            // refused ProgramCodeTable call.
            Assert.Equal(new[] { 0x1000, 0x2000 }, new[] { data.ProgramStartAddress, data.ProgramEndAddress });
        }
        File.Delete(file);
    }
}

/// <summary>A plug-in file's own abstract base of its programmers</summary>
public abstract class RecordingPluginBase : SpFlashPlugin
{
}

/// <summary>A programmer whose run ends with the programming data it was given</summary>
public class RecordingPlugin : RecordingPluginBase
{
    /// <summary>
    /// A new list is built on each read of the property.
    /// </summary>
    public override List<ProgrammableTarget> ProgrammableTargets => new List<ProgrammableTarget>
    {
        new ProgrammableTarget("Recorder", "Test", null, new[] { 9600 }, ProgrammableTarget.ProgrammingMethods.SingleCycleOnly,
                               ProgrammableTarget.EraseMethods.FullyErasedOnProgramming, true)
    };

    public override void Program(object sender, DoWorkEventArgs e)
    {
        // Echoes the argument so the completion handler sees the data Program received.
        e.Result = e.Argument;
    }
}
