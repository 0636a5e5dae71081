// Stand-in for the Discord desktop client (its local RPC socket), used to run and test the mod's Discord rich presence without Discord.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DiscordStandIn;

public static class Program
{
    public static int Main()
    {
        string dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        if (string.IsNullOrEmpty(dir))
        {
            Console.Error.WriteLine("XDG_RUNTIME_DIR is not set; set it to a folder, e.g. export XDG_RUNTIME_DIR=$(mktemp -d)");
            return 1;
        }
        string path = Path.Combine(dir, "discord-ipc-0");
        var server = DiscordServer.Start(path, Console.Out);
        Console.Out.WriteLine("[discord] listening on " + path);
        Console.Out.Flush();

        // Run until Ctrl+C or kill.
        var done = new ManualResetEventSlim();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); });
        done.Wait();
        server.Stop();
        return 0;
    }
}
