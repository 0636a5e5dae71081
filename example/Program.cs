using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Example
{
    /// <summary>dotnet run --project example -- [script]: commands one a line from the script, or
    /// from standard input; the game keeps running its frames between them.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                using TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
                for (string line; (line = input.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };
            var host = Host.Start(realTime: true);
            reader.Start();
            while (true)
            {
                if (lines.TryTake(out string line))
                {
                    if (!host.Run(line)) return 0;
                }
                else if (lines.IsCompleted)
                {
                    host.Run("quit");
                    return 0;
                }
                else host.Step();
            }
        }
    }
}
