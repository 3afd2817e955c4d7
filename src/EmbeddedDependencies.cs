using System;
using System.IO;
using System.Reflection;

namespace DaldeTor
{
    /// <summary>
    /// Loads the libraries that are embedded in the exe as "DaldeTor.&lt;simple name&gt;.dll",
    /// so PelviLinSetup.exe runs alone.
    /// </summary>
    internal static class EmbeddedDependencies
    {
        internal static void Register()
        {
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                using (var resource = typeof(EmbeddedDependencies).Assembly.GetManifestResourceStream("DaldeTor." + new AssemblyName(args.Name).Name + ".dll"))
                {
                    if (resource == null) return null;
                    var bytes = new MemoryStream();
                    resource.CopyTo(bytes);
                    return Assembly.Load(bytes.ToArray());
                }
            };
        }
    }

    /// <summary>
    /// Environment switches that the tests use to keep the setup off this machine's registry and
    /// SteamVR.
    /// </summary>
    internal static class InstallerTestHooks
    {
        internal static string Get(string name)
        {
            return Environment.GetEnvironmentVariable(name);
        }

        internal static bool Enabled(string name)
        {
            return Get(name) == "1";
        }
    }

    internal static class InstallerDriverContract
    {
        internal static readonly string[] RunningSteamVrProcesses = { "vrserver", "vrmonitor", "vrcompositor", "vrdashboard", "vrwebhelper", "vrstartup" };
    }
}
