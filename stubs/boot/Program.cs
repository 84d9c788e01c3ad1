// Stand-in for the bundle boot.exe that setup.exe embeds: the real one is WiX's Burn engine
// with 002 inside, a host program that cannot run here. This one writes the arguments it
// received, one a line, into the file named by its /log argument, and exits 0.
using System;
using System.IO;

internal static class Program
{
    private static int Main(string[] args)
    {
        var log = Array.FindIndex(args, arg => arg.Equals("/log", StringComparison.OrdinalIgnoreCase));
        if (log >= 0 && log + 1 < args.Length)
            File.WriteAllLines(args[log + 1], args);
        return 0;
    }
}
