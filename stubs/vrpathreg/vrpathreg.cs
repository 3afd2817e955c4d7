// Stand-in for SteamVR's vrpathreg.exe, which is not on these machines: it knows only the two
// commands that the setup and its driver deploy helper run, and keeps the registered driver
// folders in vrpathreg.txt beside the exe.
using System;
using System.IO;
using System.Linq;

namespace DaldeTor
{
    internal static class VrPathReg
    {
        private static int Main(string[] args)
        {
            string registry = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vrpathreg.txt");
            if (args.Length == 2 && args[0] == "adddriver")
            {
                File.AppendAllText(registry, Path.GetFullPath(args[1]).TrimEnd('\\', '/') + Environment.NewLine);
                return 0;
            }
            if (args.Length == 2 && args[0] == "finddriver")
            {
                string found = File.Exists(registry) ? File.ReadAllLines(registry).LastOrDefault(line => Path.GetFileName(line) == args[1]) : null;
                if (found == null) return 1;
                Console.WriteLine(found);
                return 0;
            }
            Console.Error.WriteLine("usage: vrpathreg adddriver <folder> | finddriver <name>");
            return 1;
        }
    }
}
