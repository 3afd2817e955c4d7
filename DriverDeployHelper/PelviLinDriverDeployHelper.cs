/*
 * Takes a source folder and a SteamVR root, and replaces the root's drivers\starsvr with a fresh
 * recursive copy of the source. It then runs the root's bin\win64\vrpathreg.exe with adddriver to
 * register that folder. Any failure, including a non-zero vrpathreg exit, is written to standard
 * error and gives exit code 1; success gives 0.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DaldeTor
{
    /// <summary>
    /// Runs elevated from the setup: replaces &lt;steamVrRoot&gt;\drivers\starsvr with a copy of
    /// &lt;source&gt; and registers that folder with SteamVR's vrpathreg.
    /// </summary>
    internal static class PelviLinDriverDeployHelper
    {
        private static int Main(string[] args)
        {
            try
            {
                if (args.Length != 2) throw new ArgumentException("用法：PelviLinDriverDeployHelper.exe <source> <steamVrRoot>");
                string target = Path.Combine(args[1], "drivers", "starsvr");
                // Deleting first means the copy below never meets an existing file, and File.Copy
                // here does not overwrite.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                CopyDirectory(args[0], target);
                var info = new ProcessStartInfo { FileName = Path.Combine(args[1], "bin", "win64", "vrpathreg.exe"), Arguments = "adddriver \"" + target + "\"", UseShellExecute = false, CreateNoWindow = true };
                using (var process = Process.Start(info))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("vrpathreg adddriver 失败，退出代码 " + process.ExitCode + "。");
                }
                return 0;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.Message);
                // The caller sees only this exit code, and the installer reports any non-zero
                // value as a failed deploy.
                return 1;
            }
        }

        private static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (var directory in Directory.GetDirectories(source)) CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }
}
