/*
 * Reads a setup exe that carries a package after its own bytes, in this order: ZIP payload, JSON
 * manifest, a 64-byte Ed25519 signature over the manifest, and a 20-byte trailer. InspectSetup
 * checks the signature, the manifest fields and the payload's SHA-256 before it unpacks into the
 * temporary folder. InstallFromSetup stages a candidate folder from that, writes the bare exe as
 * Uninstall.exe and swaps the folder in under a cache transaction. Only after that does it deploy
 * the driver, register the uninstall entry and make shortcuts, which FinishUninstall later removes
 * through the same key and paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace DaldeTor
{
    /// <summary>
    /// Returned by InspectSetup, where ArtifactType can only be installer-universal or
    /// installer-public-resources.
    /// </summary>
    internal sealed class ReleaseManifest
    {
        internal string ArtifactType;
    }

    internal static class Installer
    {
        /// <summary>
        /// Per-user uninstall entry: a universal install writes it, DetectInstallDir reads it and
        /// FinishUninstall deletes it.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PelviLin";
        // The package trailer: payload length (Int64), manifest length (Int32), then this marker.
        private const string Marker = "PLSETUP1";
        /// <summary>
        /// The 20 trailer bytes are the 8-byte payload length, the 4-byte manifest length and the
        /// 8-byte marker; 64 is the size of an Ed25519 signature.
        /// </summary>
        private const int TrailerBytes = 20, SignatureBytes = 64;

        /// <summary>
        /// Checks the signed package appended to the setup file and extracts its payload into
        /// temporary, which then holds exactly the payload. The pinned release key is used unless a
        /// test hands in another one.
        /// </summary>
        internal static ReleaseManifest InspectSetup(string setupPath, string temporary, string trustedPublicKey = null)
        {
            byte[] payload, manifest, signature;
            using (var setup = File.OpenRead(setupPath))
            {
                long payloadLength; int manifestLength;
                // Leaves the stream at the payload's first byte, so the three reads below take
                // payload, manifest and signature in file order.
                PackageStart(setup, out payloadLength, out manifestLength);
                payload = ReadBytes(setup, payloadLength);
                manifest = ReadBytes(setup, manifestLength);
                signature = ReadBytes(setup, SignatureBytes);
            }
            byte[] key = Convert.FromBase64String(trustedPublicKey ?? PinnedReleaseTrust.PublicKeyBase64);
            // The signature covers only the manifest. The payload is tied to it through the
            // payload_sha256 check below, which runs only once the signature is accepted.
            if (!Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, key, 0, manifest, 0, manifest.Length))
                throw new InvalidDataException("安装包签名无效。");
            IDictionary<string, object> values;
            try { values = new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(manifest)) as IDictionary<string, object>; }
            catch (ArgumentException) { values = null; }
            // The manifest must be a JSON object with exactly these three keys. schema_version
            // must come back as the integer 1, so a string "1" is refused.
            if (values == null || !new HashSet<string>(values.Keys).SetEquals(new[] { "schema_version", "artifact_type", "payload_sha256" }) || !Equals(values["schema_version"], 1))
                throw new InvalidDataException("安装包清单无效。");
            string artifactType = Convert.ToString(values["artifact_type"]);
            if (artifactType != "installer-universal" && artifactType != "installer-public-resources")
                throw new InvalidDataException("安装包类型未知：" + artifactType);
            // Sha256Hex gives lowercase hex, so the manifest's hash must be lowercase as well. One
            // changed payload byte fails here even though the signature passed.
            if (Sha256Hex(payload) != Convert.ToString(values["payload_sha256"])) throw new InvalidDataException("安装包内容校验失败。");
            // Temporary is emptied only after every check passes, and it must already exist.
            // Emptying it is needed because ExtractToDirectory throws on a file that is already
            // there.
            foreach (var directory in Directory.GetDirectories(temporary)) Directory.Delete(directory, true);
            foreach (var file in Directory.GetFiles(temporary)) File.Delete(file);
            using (var archive = new ZipArchive(new MemoryStream(payload))) archive.ExtractToDirectory(temporary);
            return new ReleaseManifest { ArtifactType = artifactType };
        }

        /// <summary>
        /// Reads the trailer and returns where the package starts, leaving the stream there.
        /// </summary>
        private static long PackageStart(Stream setup, out long payloadLength, out int manifestLength)
        {
            if (setup.Length < TrailerBytes) throw new InvalidDataException("安装程序不包含安装包。");
            setup.Position = setup.Length - TrailerBytes;
            byte[] trailer = ReadBytes(setup, TrailerBytes);
            if (Encoding.ASCII.GetString(trailer, 12, 8) != Marker) throw new InvalidDataException("安装程序不包含安装包。");
            payloadLength = BitConverter.ToInt64(trailer, 0);
            manifestLength = BitConverter.ToInt32(trailer, 8);
            // Checks that payload, manifest, signature and trailer all fit in the file; a huge
            // manifest length makes the right side negative and is refused as well. Example: a
            // 10,000-byte file with a 150-byte manifest and a 4,000-byte payload gives a start of
            // 10,000 - 20 - 64 - 150 - 4,000 = 5,766, which is also the length of the exe in
            // front.
            if (payloadLength <= 0 || manifestLength <= 0 || payloadLength > setup.Length - TrailerBytes - SignatureBytes - manifestLength)
                throw new InvalidDataException("安装包结构无效。");
            setup.Position = setup.Length - TrailerBytes - SignatureBytes - manifestLength - payloadLength;
            return setup.Position;
        }

        private static byte[] ReadBytes(Stream stream, long count)
        {
            var bytes = new byte[count];
            // Stream.Read may return fewer bytes than asked, so this loops; a zero read means the
            // file ended early.
            for (int done = 0, read; done < bytes.Length; done += read)
                if ((read = stream.Read(bytes, done, bytes.Length - done)) == 0) throw new InvalidDataException("安装包结构无效。");
            return bytes;
        }

        /// <summary>
        /// Installs or upgrades the program folder, or updates its public resources, as one swap:
        /// a candidate is staged beside the target and its cache transaction is prepared before
        /// the old folder moves aside. Any failure up to the commit puts the old folder back.
        /// </summary>
        internal static InstallOutcome InstallFromSetup(string setupPath, string temporary, string expectedArtifactType, string installDir, bool createShortcuts, string trustedPublicKey, bool quiet)
        {
            var release = InspectSetup(setupPath, temporary, trustedPublicKey);
            if (expectedArtifactType != null && release.ArtifactType != expectedArtifactType)
                throw new InvalidDataException("安装包类型不符：" + release.ArtifactType);
            bool universal = release.ArtifactType == "installer-universal";
            // Trimming trailing separators makes the suffixes attach to the folder name, so
            // C:\Apps\PelviLin\ gives the sibling C:\Apps\PelviLin.new-<32 hex digits>.
            string target = Path.GetFullPath(installDir).TrimEnd('\\', '/');
            // Evaluated before anything is written, so if it throws there is no folder to put
            // back.
            var preflight = DriverInstallPreflight.Evaluate(release, target, temporary);
            string suffix = Guid.NewGuid().ToString("N");
            string candidate = target + ".new-" + suffix, old = target + ".old-" + suffix, transactionId = null;
            bool movedOld = false, movedCandidate = false;
            try
            {
                // A universal package or a first install takes the whole payload. Otherwise the
                // installed folder is copied and each top-level payload entry replaces the entry
                // of the same name, so entries the payload lacks stay as installed.
                if (universal || !Directory.Exists(target)) CopyDirectory(temporary, candidate);
                else
                {
                    CopyDirectory(target, candidate);
                    foreach (var entry in Directory.GetFileSystemEntries(temporary))
                    {
                        string replaced = Path.Combine(candidate, Path.GetFileName(entry));
                        // The old entry is cleared first because neither copy overwrites.
                        // File.Delete on an absent name does nothing, so new entries pass as well.
                        if (Directory.Exists(replaced)) Directory.Delete(replaced, true); else File.Delete(replaced);
                        if (Directory.Exists(entry)) CopyDirectory(entry, replaced); else File.Copy(entry, replaced);
                    }
                }
                using (var setup = File.OpenRead(setupPath))
                {
                    long payloadLength; int manifestLength;
                    long exeLength = PackageStart(setup, out payloadLength, out manifestLength);
                    setup.Position = 0;
                    // Uninstall.exe is the setup exe without its package: the bytes before the
                    // payload.
                    File.WriteAllBytes(Path.Combine(candidate, "Uninstall.exe"), ReadBytes(setup, exeLength));
                }
                using (var transaction = CacheTransaction.Prepare(candidate, universal))
                {
                    transactionId = transaction.TransactionId;
                    // Only the id is kept across the moves. Once the candidate has become target,
                    // the transaction is attached again by that id at the new path.
                    transaction.Detach();
                }
                // movedOld and movedCandidate record how far the swap got, so the catch undoes
                // only the moves that happened.
                if (Directory.Exists(target)) { Directory.Move(target, old); movedOld = true; }
                Directory.Move(candidate, target); movedCandidate = true;
                using (var transaction = CacheTransaction.Attach(target, transactionId))
                {
                    transaction.Commit();
                    transaction.FinalizeTransaction();
                    transaction.Forget();
                }
            }
            catch
            {
                try
                {
                    // Undoes in reverse order: the new folder goes back to candidate before the
                    // old one returns to target. Errors here are swallowed so that the original
                    // exception is the one rethrown.
                    if (movedCandidate) Directory.Move(target, candidate);
                    if (movedOld) Directory.Move(old, target);
                }
                catch { }
                if (transactionId != null)
                {
                    try
                    {
                        // Attaches at candidate, where the staged folder is again after the undo,
                        // and rolls back or aborts the prepared transaction.
                        using (var transaction = CacheTransaction.Attach(candidate, transactionId))
                        {
                            transaction.RollbackOrAbort();
                            transaction.Forget();
                        }
                    }
                    catch { }
                }
                try { if (Directory.Exists(candidate)) Directory.Delete(candidate, true); } catch { }
                throw;
            }
            // Runs only after the swap has committed. Errors inside DeployDriver's try come back
            // as a status in the outcome, so the installed folder stays.
            var outcome = DeployDriver(preflight, temporary, quiet);
            if (universal)
            {
                // Only a universal install writes the uninstall entry and makes shortcuts; a
                // public-resources update leaves both untouched.
                if (!InstallerTestHooks.Enabled("PELVILIN_TEST_SKIP_REGISTRY"))
                    using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                    {
                        key.SetValue("DisplayName", "PelviLin");
                        key.SetValue("InstallLocation", target);
                        key.SetValue("UninstallString", Program.QuoteArgument(Path.Combine(target, "Uninstall.exe")) + " --uninstall");
                    }
                if (createShortcuts)
                    foreach (var shortcut in ShortcutPaths())
                    {
                        // Shortcuts come from the WScript.Shell COM object through late binding.
                        // CreateShortcut returns a link object, TargetPath is set to PelviLin.exe,
                        // and Save writes the .lnk.
                        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                        object link = shell.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcut });
                        link.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, link, new object[] { Path.Combine(target, "PelviLin.exe") });
                        link.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, link, null);
                    }
            }
            // The old folder goes last. If it cannot be deleted the new install is already in
            // place, so a separate UpgradeCleanupException names the leftover path.
            try { if (movedOld) Directory.Delete(old, true); }
            catch (Exception error) { throw new UpgradeCleanupException("安装已完成，但无法删除旧版本文件夹：" + old + "（" + error.Message + "）"); }
            return outcome;
        }

        /// <summary>
        /// The driver step of an install: only a "deploy" preflight runs the embedded helper,
        /// elevated, after the user bindings of an installed driver are merged into the staged one.
        /// </summary>
        internal static InstallOutcome DeployDriver(DriverPreflight preflight, string temporary, bool quiet)
        {
            const string selfCheck = "请启动 PelviLin 并运行驱动自检。";
            // Any status other than deploy passes straight through with the preflight's own
            // message.
            if (preflight.Status != "deploy") return new InstallOutcome { DriverStatus = preflight.Status, DriverMessage = preflight.Message };
            // A quiet install shows no elevation prompt.
            if (quiet) return new InstallOutcome { DriverStatus = "skipped", DriverMessage = "静默安装未部署 Stars VR 驱动。" + selfCheck };
            string source = Path.Combine(temporary, "starsvr_driver");
            string installed = Path.Combine(preflight.SteamVrRoot, "drivers", "starsvr");
            // Whether a driver is already installed decides both the binding merge and the
            // updated-or-deployed status.
            bool existed = Directory.Exists(installed);
            try
            {
                // Merges the installed driver's user bindings into the staged copy under
                // temporary, and the helper then copies that staged copy over the installed one.
                if (existed) DriverBindingMaintenance.PreserveBindings(installed, source);
                // The GUID name keeps FileMode.CreateNew from meeting an earlier file. The hash is
                // then checked on the bytes written to disk, which are the bytes that run.
                string helper = Path.Combine(temporary, "PelviLinDriverDeployHelper-" + Guid.NewGuid().ToString("N") + ".exe");
                using (var resource = typeof(Installer).Assembly.GetManifestResourceStream(EmbeddedDriverHelperInfo.ResourceName))
                using (var file = new FileStream(helper, FileMode.CreateNew))
                    resource.CopyTo(file);
                if (Sha256Hex(File.ReadAllBytes(helper)) != EmbeddedDriverHelperInfo.Sha256) throw new InvalidDataException("驱动部署 helper 校验失败。");
                // runas asks Windows for elevation and requires UseShellExecute. The helper
                // receives the staged driver folder and the SteamVR root.
                var info = new ProcessStartInfo { FileName = helper, Arguments = Program.QuoteArgument(source) + " " + Program.QuoteArgument(preflight.SteamVrRoot), Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden };
                using (var process = Process.Start(info))
                {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new InvalidOperationException("驱动部署 helper 退出代码 " + process.ExitCode + "。");
                }
                return new InstallOutcome { DriverStatus = existed ? "updated" : "deployed", DriverMessage = "" };
            }
            catch (Win32Exception error) when (error.NativeErrorCode == 1223)
            {
                // 1223 is the Win32 code for a cancelled operation, which Process.Start raises
                // when the elevation prompt is declined; that counts as skipped, not failed.
                return new InstallOutcome { DriverStatus = "skipped", DriverMessage = "已取消管理员授权，Stars VR 驱动未部署。" + selfCheck };
            }
            catch (Exception error)
            {
                // Any other error, including a helper exit code other than 0, gives failed along
                // with the self-check hint.
                return new InstallOutcome { DriverStatus = "failed", DriverMessage = "Stars VR 驱动部署失败：" + error.Message + "\n" + selfCheck };
            }
        }

        /// <summary>
        /// Runs from a copy in the temp folder once the uninstalling process has ended. PelviLin's
        /// own data lives in %LOCALAPPDATA%\PelviLin and goes too; what is already gone is fine.
        /// </summary>
        internal static void FinishUninstall(string installDir, int parentPid)
        {
            // Waits up to 30 seconds for the uninstalling process. GetProcessById throws
            // ArgumentException when that process is already gone, and then there is nothing to
            // wait for.
            try { using (var parent = Process.GetProcessById(parentPid)) parent.WaitForExit(30000); }
            catch (ArgumentException) { }
            foreach (var shortcut in ShortcutPaths()) if (File.Exists(shortcut)) File.Delete(shortcut);
            // Passing false means a missing key is not an error.
            if (!InstallerTestHooks.Enabled("PELVILIN_TEST_SKIP_REGISTRY")) Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            if (Directory.Exists(installDir)) Directory.Delete(installDir, true);
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelviLin");
            if (Directory.Exists(data)) Directory.Delete(data, true);
        }

        internal static string DetectInstallDir()
        {
            // Under the test hook the registry is not read, so the result is as if nothing were
            // installed.
            if (InstallerTestHooks.Enabled("PELVILIN_TEST_SKIP_REGISTRY")) return null;
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
                return key == null ? null : key.GetValue("InstallLocation") as string;
        }

        internal static string DefaultInstallDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "PelviLin");
        }

        internal static bool IsFirstInstallCandidate(string root)
        {
            // A folder counts as a first install unless it already holds PelviLin.exe.
            return !File.Exists(Path.Combine(root, "PelviLin.exe"));
        }

        private static string[] ShortcutPaths()
        {
            // Install and uninstall share this list, so the shortcuts made are the ones removed.
            return new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PelviLin.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PelviLin.lnk")
            };
        }

        private static string Sha256Hex(byte[] bytes)
        {
            // Gives 64 lowercase hex digits, two per hash byte.
            using (var algorithm = SHA256.Create()) return string.Concat(algorithm.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        private static void CopyDirectory(string source, string target)
        {
            // File.Copy here does not overwrite, so callers copy into new folders such as the
            // GUID-named candidate.
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source)) File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            foreach (var directory in Directory.GetDirectories(source)) CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
        }
    }
}
