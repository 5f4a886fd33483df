using System.Diagnostics;
using System.Globalization;
using System.Net.Sockets;
using Xunit;

// Every test uses the service's fixed port 9998, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torravan.Tests;

/// <summary>
/// A folder laid out as an install (a copy of install/), run as a user runs it: under mono, with
/// stubs/ on PATH, MONO_IOMAP=all, and a temp folder and certificate store of its own.
/// </summary>
sealed class Install : IDisposable
{
    static readonly string Root = FindRoot();
    readonly List<Process> services = new();

    /// <summary>The folder that holds this test's install, temp folder and store.</summary>
    public readonly string Top;
    public readonly string Dir;
    public readonly string Temp;
    public readonly string Store;
    public readonly Dictionary<string, string> Environment = new();

    public Install(string name)
    {
        Top = Path.Combine(Path.GetTempPath(), "torravan-tests", name);
        if (Directory.Exists(Top)) Directory.Delete(Top, true);
        Dir = Directory.CreateDirectory(Path.Combine(Top, "app")).FullName;
        Temp = Directory.CreateDirectory(Path.Combine(Top, "temp")).FullName;
        Store = Directory.CreateDirectory(Path.Combine(Top, "store")).FullName;
        foreach (var file in Directory.GetFiles(Path.Combine(Root, "install")))
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
    }

    /// <summary>Runs the program from <see cref="Top"/>, not from its own folder, and returns what it logged.</summary>
    public string Run(string exe)
    {
        var before = File.Exists(LogFile) ? File.ReadAllText(LogFile).Length : 0;
        var start = new ProcessStartInfo("mono", Path.Combine(Dir, exe)) { WorkingDirectory = Top };
        start.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + System.Environment.GetEnvironmentVariable("PATH");
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["TMPDIR"] = Temp + "/";
        start.Environment["CERTUTIL_STORE"] = Store;
        foreach (var (key, value) in Environment) start.Environment[key] = value;
        using (var program = Process.Start(start)!)
            if (!program.WaitForExit(60_000))
            {
                program.Kill(entireProcessTree: true);
                Assert.Fail(exe + " did not end");
            }
        var log = File.ReadAllText(LogFile).Substring(before);
        foreach (var line in log.Split('\n').Where(l => l.Length > 19 && l[2] == '-' && l[5] == '-'))
        {
            var time = DateTime.ParseExact(line.Substring(0, 19), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture);
            Assert.True(Math.Abs((DateTime.Now - time).TotalMinutes) < 10, "logged at the wrong time: " + line);
        }
        return log;
    }

    string LogFile => Path.Combine(Temp, "SignneServicetLog_" + DateTime.Now.ToString("dd_MM_yyyy") + ".log");

    /// <summary>Starts the stand-in service from the install's jar and waits until it answers.</summary>
    public Process StartService()
    {
        var service = Process.Start("java", new[] { "-jar", Path.Combine(Dir, "TorravanServicio.jar") });
        services.Add(service);
        Assert.True(WaitFor(answering: true), "the service did not start");
        return service;
    }

    public static bool Answers()
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("127.0.0.1", 9998);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public static bool WaitFor(bool answering)
    {
        for (var i = 0; i < 100; i++, Thread.Sleep(100))
            if (Answers() == answering) return true;
        return false;
    }

    /// <summary>Stops the service on port 9998 with the call the programs make, and returns its answer.</summary>
    public static string StopService()
    {
        using var http = new HttpClient();
        var answer = http.GetStringAsync("http://localhost:9998/TorravanFirmaServicio/Apagar").Result;
        Assert.True(WaitFor(answering: false), "the service did not stop");
        return answer;
    }

    public void Dispose()
    {
        // Stops whatever service is left answering, then ends the services this test started.
        if (Answers()) StopService();
        foreach (var service in services)
        {
            if (!service.WaitForExit(5000)) service.Kill();
            service.Dispose();
        }
    }

    static string FindRoot()
    {
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder)!;
        return folder;
    }
}
