// Shared by the example hosts: reads typed lines on a background thread and runs frames on the
// main (calling) thread, handing each line to the game between frames, until "quit" or the end
// of input.
using System.Collections.Concurrent;

internal static class HostLoop
{
    internal static void Run(string help, Func<string, bool> onLine, Action frame)
    {
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string? line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit") lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        Console.WriteLine("Type: " + help);
        while (!lines.IsCompleted)
        {
            while (lines.TryTake(out string? line))
            {
                if (!onLine(line)) Console.WriteLine("Unknown line: " + line);
            }
            frame();
            Thread.Sleep(16);
        }
    }
}
