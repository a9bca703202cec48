// STAND-IN for the game's program (see GameHost.cs): runs the frames and takes one typed action a line
// from standard input until `quit`.
using System;
using System.Collections.Concurrent;
using System.Threading;

public static class Program
{
    public static int Main(string[] args)
    {
        var lines = new ConcurrentQueue<string>();
        var reader = new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
        }) { IsBackground = true };
        reader.Start();

        GameHost host = GameHost.Start(args);
        while (!host.Ended)
        {
            if (host.Ready && lines.TryDequeue(out string line)) host.Run(line);
            else
            {
                host.Frame();
                Thread.Sleep(20);
            }
        }
        return 0;
    }
}
