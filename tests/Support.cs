using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

// The in-process host and the game's statics are one per process: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldeBex.TeamStash.Tests;

internal static class Where
{
    /// <summary>A fresh folder for one host's config, stash files and character.</summary>
    public static string NewDir() => Path.Combine(Path.GetTempPath(), "teamstash-" + Guid.NewGuid().ToString("N").Substring(0, 10));

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>The host in this process, taking the typed lines; what it prints is kept.</summary>
internal sealed class InProcessHost : IDisposable
{
    private readonly StringWriter _out = new();
    private readonly TextWriter _was = Console.Out;
    public readonly GameHost Host;

    public InProcessHost(params string[] args)
    {
        Console.SetOut(_out);
        Host = GameHost.Start(args);
    }

    /// <summary>A listen host with its own player, in a fresh folder unless one is given.</summary>
    public static InProcessHost Listen(string dir = null, params string[] extra)
    {
        var args = new List<string> { "--server", "--world", "Midgard", "--port", Where.FreePort().ToString(), "--name", "Astrid", "--id", "1001", "--dir", dir ?? Where.NewDir() };
        args.AddRange(extra);
        return new InProcessHost(args.ToArray());
    }

    public string Output => _out.ToString();

    /// <summary>Runs one line and returns what it printed.</summary>
    public string Do(string line)
    {
        int from = _out.GetStringBuilder().Length;
        Host.Run(line);
        return _out.ToString().Substring(from);
    }

    public void Dispose()
    {
        Host.Quit();
        Console.SetOut(_was);
    }
}

/// <summary>The host as its own process, as a player or operator starts it.</summary>
internal sealed class HostProcess : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();

    public HostProcess(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
        };
        start.ArgumentList.Add(typeof(GameHost).Assembly.Location);
        foreach (string a in args) start.ArgumentList.Add(a);
        _process = new Process { StartInfo = start };
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public static HostProcess Server(int port, string dir, params string[] extra)
    {
        var args = new List<string> { "--server", "--world", "Midgard", "--port", port.ToString(), "--dir", dir };
        args.AddRange(extra);
        return new HostProcess(args.ToArray());
    }

    public static HostProcess Client(int port, string name, long id, string dir, params string[] extra)
    {
        var args = new List<string> { "--connect", "127.0.0.1:" + port, "--name", name, "--id", id.ToString(), "--dir", dir };
        args.AddRange(extra);
        return new HostProcess(args.ToArray());
    }

    public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>Waits until a printed line holds the text; false when it never comes.</summary>
    public bool WaitFor(string text, double seconds = 20)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until)
        {
            lock (_lines) if (_lines.Exists(l => l.Contains(text))) return true;
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>Ends the process at once, as a crash or a pulled cable would.</summary>
    public void Kill() => _process.Kill(true);

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited) Send("quit");
            if (!_process.WaitForExit(10000)) _process.Kill(true);
        }
        catch (Exception) { }
        _process.Dispose();
    }
}
