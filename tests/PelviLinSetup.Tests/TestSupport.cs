/*
 * Gives each test instance its own folder under the temp path, deleted by Dispose. It builds what
 * the installer reads there: setup files in the package layout signed with a key generated per
 * run, payload folders with a driver, and SteamVR folders carrying vrpathreg.exe. Run starts an
 * exe with extra environment variables, and WithEnvironment sets one in this process for the
 * length of an action.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

// Tests set process-wide environment variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DaldeTor
{
    /// <summary>
    /// Setup files signed with a key made here, SteamVR folders with the vrpathreg stand-in, and
    /// runs of the built exe. Every test's files lie under Root.
    /// </summary>
    public abstract class TestSupport : IDisposable
    {
        /// <summary>
        /// A new key each run, so only calls that pass TestPublicKey get a setup past the signature
        /// check; the pinned release key refuses these setups.
        /// </summary>
        internal static readonly Ed25519PrivateKeyParameters TestKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        internal static readonly string TestPublicKey = Convert.ToBase64String(TestKey.GeneratePublicKey().GetEncoded());
        internal static readonly string SetupExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PelviLinSetup.exe");
        /// <summary>
        /// An instance field, so each test gets its own Root, which Dispose removes recursively.
        /// </summary>
        internal readonly string Root = Folder(Path.Combine(Path.GetTempPath(), "PelviLin tests " + Guid.NewGuid().ToString("N")));

        public void Dispose() { Directory.Delete(Root, true); }

        internal static string Folder(string path) { Directory.CreateDirectory(path); return path; }

        internal static void Write(string path, string text) { Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllText(path, text); }

        /// <summary>
        /// The built exe, then the payload ZIP of payloadFolder, the manifest, its signature, the
        /// two lengths and the marker.
        /// </summary>
        internal string WriteSetup(string artifactType, string payloadFolder)
        {
            string zipPath = Path.Combine(Root, Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(payloadFolder, zipPath);
            byte[] payload = File.ReadAllBytes(zipPath);
            string hash;
            // Lowercase hex, the form that Installer's hash comparison expects.
            using (var algorithm = SHA256.Create()) hash = string.Concat(algorithm.ComputeHash(payload).Select(b => b.ToString("x2")));
            // Exactly the three keys, with schema_version 1, that InspectSetup demands.
            byte[] manifest = Encoding.UTF8.GetBytes("{\"schema_version\":1,\"artifact_type\":\"" + artifactType + "\",\"payload_sha256\":\"" + hash + "\"}");
            var signer = new Ed25519Signer();
            signer.Init(true, TestKey);
            signer.BlockUpdate(manifest, 0, manifest.Length);
            string setup = Path.Combine(Root, "setup " + Guid.NewGuid().ToString("N") + ".exe");
            // The lengths are written with BitConverter, as the installer reads them, and the
            // marker must match Installer's PLSETUP1.
            using (var file = File.Create(setup))
                foreach (var part in new[] { File.ReadAllBytes(SetupExe), payload, manifest, signer.GenerateSignature(), BitConverter.GetBytes((long)payload.Length), BitConverter.GetBytes(manifest.Length), Encoding.ASCII.GetBytes("PLSETUP1") })
                    file.Write(part, 0, part.Length);
            return setup;
        }

        /// <summary>
        /// A program folder with PelviLin.exe, where given, and the Stars VR driver in
        /// starsvr_driver/, whose profile names the app_keys given.
        /// </summary>
        internal string ProgramFolder(bool withProgram, params string[] appKeys)
        {
            string folder = Folder(Path.Combine(Root, "payload " + Guid.NewGuid().ToString("N")));
            // Passing false for withProgram gives a payload without PelviLin.exe, which an upgrade
            // refuses after staging.
            if (withProgram) Write(Path.Combine(folder, "PelviLin.exe"), "program");
            WriteDriver(Path.Combine(folder, "starsvr_driver"), appKeys);
            return folder;
        }

        internal static void WriteDriver(string driver, params string[] appKeys)
        {
            // The manifest names starsvr, which the preflight accepts as its own driver.
            Write(Path.Combine(driver, "driver.vrdrivermanifest"), "{\"name\":\"starsvr\"}");
            // One default binding per app key, each pointing at <key>.json; a key passed twice, as
            // in ("game", "game"), appears twice.
            Write(Path.Combine(driver, "resources", "input", "starsvr_profile.json"), "{\"controller_type\":\"starsvr\",\"default_bindings\":[" +
                string.Join(",", appKeys.Select(key => "{\"app_key\":\"" + key + "\",\"binding_url\":\"" + key + ".json\"}")) + "]}");
            foreach (var key in appKeys)
                Write(Path.Combine(driver, "resources", "input", key + ".json"), "{\"controller_type\":\"starsvr\",\"app_key\":\"" + key + "\",\"category\":\"steamvr_input\"}");
        }

        /// <summary>
        /// A folder laid out as SteamVR, with the vrpathreg stand-in as bin/win64/vrpathreg.exe.
        /// </summary>
        internal string SteamVrFolder()
        {
            string steamVr = Folder(Path.Combine(Root, "SteamVR"));
            Folder(Path.Combine(steamVr, "drivers"));
            // The helper runs bin\win64\vrpathreg.exe under the SteamVR root. This copy keeps its
            // registrations in vrpathreg.txt beside itself, so each SteamVR folder has its own
            // list.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vrpathreg.exe"), Path.Combine(Folder(Path.Combine(steamVr, "bin", "win64")), "vrpathreg.exe"));
            return steamVr;
        }

        internal static string Run(string exe, string arguments, out int exitCode, params string[] environment)
        {
            var info = new ProcessStartInfo { FileName = exe, Arguments = arguments, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
            // environment holds name and value pairs, name first.
            for (int i = 0; i < environment.Length; i += 2) info.EnvironmentVariables[environment[i]] = environment[i + 1];
            using (var process = Process.Start(info))
            {
                // Standard output is read asynchronously while standard error is read to its end,
                // so a full pipe on either side cannot stall the child.
                var output = process.StandardOutput.ReadToEndAsync();
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                // Standard error comes first in the returned text.
                return error + output.Result;
            }
        }

        internal static void WithEnvironment(string name, string value, Action action)
        {
            // The variable is process-wide and is cleared afterwards rather than restored; setting
            // null removes it.
            Environment.SetEnvironmentVariable(name, value);
            try { action(); }
            finally { Environment.SetEnvironmentVariable(name, null); }
        }
    }
}
