// Stand-in for the application that starts AutoUpdater: on each start it appends
// its arguments as one line to started.txt in its own folder, then exits.
using System;
using System.IO;

internal static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), string.Join(" ", args) + Environment.NewLine);
    }
}
