using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// Test helper: a socat pty pair with the device stand-in at its device end (as stubs/SerialLine/start-line.sh),
/// and the built programs run as a user runs them
/// </summary>
public sealed class SerialLine : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string Build = Path.Combine(Root, "build");
    private readonly Process _socat;
    private readonly Process _device;

    public SerialLine(int number, string protocol, params string[] options)
    {
        Port = "/dev/ttyS" + number;
        string devicePath = "/tmp/spflash-dev" + number;
        ImageFile = Path.Combine(Path.GetTempPath(), "spflash-image" + number + ".mot");
        File.Delete(Port);
        File.Delete(devicePath);
        File.Delete(ImageFile);
        _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={devicePath}") { UseShellExecute = false });
        for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(devicePath)); i++)
        {
            Thread.Sleep(100);
        }
        if (protocol == null)
        {
            return; // a line with nothing at the device end
        }
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(Build, "DeviceStandIn.exe")}\" {protocol} {devicePath} {ImageFile} {string.Join(" ", options)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        _device = Process.Start(info);
        _device.StandardOutput.ReadLine(); // "... ready on ..."
    }

    public string Port { get; }

    /// <summary>The file the stand-in writes its flash image to (S3 records)</summary>
    public string ImageFile { get; }

    /// <summary>Closes the line; the stand-in then writes its image and ends</summary>
    public void Dispose()
    {
        Stop(_socat);
        if (_device != null && !_device.WaitForExit(5000))
        {
            Stop(_device);
        }
        File.Delete(Port);
    }

    /// <summary>Runs a built program (build/name) under Mono as the README says, and returns its output</summary>
    public static string Run(string name, string arguments, int timeoutMilliseconds = 120000)
    {
        var info = new ProcessStartInfo("mono", $"\"{Path.Combine(Build, name)}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardInput = true
        };
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Build, "libptyshim.so");
        using (var process = Process.Start(info))
        {
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMilliseconds))
            {
                process.Kill();
            }
            return output.Result;
        }
    }

    private static void Stop(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit(5000);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }

    private static string FindRoot()
    {
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "SPFlash.sln")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'));
        }
        return dir;
    }
}
