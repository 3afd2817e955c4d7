/*
 * Starts a helper executable as a child process and runs a cache transaction with it over a
 * private named pipe, exchanging newline-terminated JSON frames; it also decides whether a SteamVR
 * driver should be deployed. The CacheTransaction constructor creates the pipe, launches the
 * helper with the pipe name and a random token, and completes a hello handshake. Prepare or Attach
 * then binds a transaction ID, after which the status, commit, rollback, finalize and forget
 * methods send commands and check the status they get back. Close, Detach and Dispose end the
 * session through Shutdown, guarded by one shared closed flag. DriverInstallPreflight finds
 * SteamVR roots, asks vrpathreg where the starsvr driver is registered, and picks not_applicable,
 * existing, current or deploy, or throws.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DaldeTor
{
    /// <summary>
    /// One helper session. Every call writes one frame and then reads the next frame as its reply,
    /// so calls on one instance must not overlap or replies would be matched to the wrong request.
    /// </summary>
    internal sealed class CacheTransaction : IDisposable
    {
        // Bounds incomplete or hostile IPC frames.
        const int MaximumFrameBytes = 1048576;
        readonly NamedPipeServerStream _pipe;
        readonly Process _process;
        /// <summary>
        /// Null until Prepare or Attach sets it, and CommandWithTransaction refuses to run until
        /// then.
        /// </summary>
        String _transactionId;
        /// <summary>
        /// Set by Shutdown or by the Dispose fallback. Once it is true, Close, Detach and Dispose
        /// return at once, so the helper is shut down at most once.
        /// </summary>
        Boolean _closed;
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();

        CacheTransaction(String appRoot)
        {
            String helper = Path.Combine(appRoot, "PelviLin.exe");
            if (!File.Exists(helper)) throw new FileNotFoundException("候选程序缺少缓存 helper 入口。", helper);
            // The "N" format gives 32 hex digits with no dashes, so each session gets a fresh pipe
            // name that is passed to the helper on its command line.
            String pipeName = "PelviLin-Installer-" + Guid.NewGuid().ToString("N");
            Byte[] tokenBytes = new Byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(tokenBytes);
            // 32 random bytes encode to 44 Base64 characters ending in one '='. Trimming the
            // padding and swapping '+' and '/' leaves a 43-character URL-safe token that the
            // helper must echo back in its hello.
            String token = Convert.ToBase64String(tokenBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            PipeSecurity security = new PipeSecurity();
            SecurityIdentifier user = WindowsIdentity.GetCurrent().User;
            security.SetOwner(user);
            // Turns on protection and drops inherited rules, so only the two explicit rules below
            // apply.
            security.SetAccessRuleProtection(true, false);
            // The current user may read and write but does not get FullControl.
            security.AddAccessRule(new PipeAccessRule(
                user,
                PipeAccessRights.ReadData | PipeAccessRights.WriteData | PipeAccessRights.ReadAttributes |
                PipeAccessRights.WriteAttributes | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                PipeAccessRights.CreateNewInstance | PipeAccessRights.ReadPermissions,
                AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
            // Only one server instance is allowed. Byte mode suits the newline framing, and the
            // Asynchronous option is needed for the timed BeginWaitForConnection below.
            _pipe = new NamedPipeServerStream(
                pipeName,
                PipeDirection.InOut,
                1,
                PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous,
                4096,
                4096,
                security);
            // If any step fails, Dispose tears down the pipe and any process that was started
            // before the exception is rethrown.
            try
            {
                _process = Process.Start(new ProcessStartInfo
                {
                    FileName = helper,
                    Arguments = "--installer-pipe-session " + pipeName + " " + token,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = appRoot,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (_process == null) throw new InvalidOperationException("无法启动缓存 helper。");
                IAsyncResult connection = _pipe.BeginWaitForConnection(null, null);
                // Waits at most 60 seconds for the helper to connect. After that a
                // TimeoutException is thrown and the catch block cleans up.
                if (!connection.AsyncWaitHandle.WaitOne(60000)) throw new TimeoutException("等待缓存 helper 连接超时。");
                _pipe.EndWaitForConnection(connection);
                IDictionary<String, Object> hello = ReadFrame();
                // The hello must have exactly these three keys, schema 1, type "hello", and the
                // token from the command line. A client that did not receive the token cannot pass
                // this check.
                RequireExactKeys(hello, "helper hello", "schema_version", "type", "token");
                if (Convert.ToInt32(hello["schema_version"], CultureInfo.InvariantCulture) != 1 ||
                    Convert.ToString(hello["type"]) != "hello" || Convert.ToString(hello["token"]) != token)
                    throw new InvalidDataException("缓存 helper 命名管道握手无效。");
                WriteFrame(new Dictionary<String, Object> {
                    { "schema_version", 1 }, { "type", "hello_ack" }, { "accepted", true }
                });
            }
            catch
            {
                // If the pipe is already connected, Dispose first tries a close command. If that
                // throws, it falls back to disposing the pipe and the process directly.
                Dispose();
                throw;
            }
        }

        internal String TransactionId { get { return _transactionId; } }
        internal Boolean LicenseUsable { get; private set; }

        /// <summary>
        /// Accepts "prepared" at any time and "license_not_usable" only when allowMissingLicense is
        /// true. For example, with allowMissingLicense true and status license_not_usable, the
        /// transaction is returned with LicenseUsable false. Any other status throws and disposes
        /// the session.
        /// </summary>
        internal static CacheTransaction Prepare(String candidateRoot, Boolean allowMissingLicense)
        {
            CacheTransaction transaction = new CacheTransaction(candidateRoot);
            try
            {
                IDictionary<String, Object> result = transaction.Command("prepare", new Dictionary<String, Object> {
                    { "allow_missing_license", allowMissingLicense }
                });
                String status = Convert.ToString(result["status"]);
                if (status != "prepared" && status != "license_not_usable")
                    throw new InvalidDataException("缓存 helper 返回未知状态：" + status);
                if (status == "license_not_usable" && !allowMissingLicense)
                    throw new InvalidDataException("公共资源更新需要有效许可证。");
                // The helper's transaction ID must be a canonical UUID string, or preparation
                // fails.
                transaction._transactionId = CanonicalUuid(result["transaction_id"], "缓存事务 ID");
                transaction.LicenseUsable = status == "prepared";
                return transaction;
            }
            catch { transaction.Dispose(); throw; }
        }

        /// <summary>
        /// Opens a new helper session for a transaction that already exists. The Status call shows
        /// that the helper accepts the ID; the status value itself is discarded.
        /// </summary>
        internal static CacheTransaction Attach(String appRoot, String transactionId)
        {
            CacheTransaction transaction = new CacheTransaction(appRoot);
            try
            {
                transaction._transactionId = CanonicalUuid(transactionId, "缓存事务 ID");
                transaction.Status();
                return transaction;
            }
            catch { transaction.Dispose(); throw; }
        }

        /// <summary>
        /// Returns the helper's status string as is, without checking it.
        /// </summary>
        internal String Status()
        {
            return Convert.ToString(CommandWithTransaction("status")["status"]);
        }

        internal void Commit()
        {
            String status = Convert.ToString(CommandWithTransaction("commit")["status"]);
            if (status != "committed") throw new InvalidDataException("缓存提交结果无效：" + status);
        }

        /// <summary>
        /// A "prepared" transaction is aborted and a "committed" one is rolled back. Any other
        /// status is left as it is and must already be aborted, rolled_back or finalized. For
        /// example, a status of "finalized" is returned without sending any further command.
        /// </summary>
        internal String RollbackOrAbort()
        {
            String status = Status();
            if (status == "prepared") status = Convert.ToString(CommandWithTransaction("abort")["status"]);
            else if (status == "committed") status = Convert.ToString(CommandWithTransaction("rollback")["status"]);
            if (status != "aborted" && status != "rolled_back" && status != "finalized") throw new InvalidDataException("缓存回滚结果无效：" + status);
            return status;
        }

        /// <summary>
        /// Repeating this call is harmless: a transaction that is already "finalized" passes
        /// without a command. "committed" is finalized, and any other status, such as "prepared",
        /// throws.
        /// </summary>
        internal void FinalizeTransaction()
        {
            String status = Status();
            if (status == "committed")
                status = Convert.ToString(CommandWithTransaction("finalize")["status"]);
            if (status != "finalized") throw new InvalidDataException("缓存最终提交结果无效：" + status);
        }

        internal void Forget()
        {
            String status = Convert.ToString(CommandWithTransaction("forget")["status"]);
            if (status != "forgotten") throw new InvalidDataException("缓存事务清理结果无效：" + status);
        }

        IDictionary<String, Object> CommandWithTransaction(String action)
        {
            if (String.IsNullOrEmpty(_transactionId)) throw new InvalidOperationException("缓存事务尚未建立。");
            return Command(action, new Dictionary<String, Object> { { "transaction_id", _transactionId } });
        }

        /// <summary>
        /// Builds the command envelope with a fresh request ID. Entries in extra are assigned
        /// through the indexer, so they overwrite any base key with the same name.
        /// </summary>
        IDictionary<String, Object> Command(String action, IDictionary<String, Object> extra)
        {
            String requestId = Guid.NewGuid().ToString();
            Dictionary<String, Object> command = new Dictionary<String, Object> {
                { "schema_version", 1 }, { "type", "command" }, { "request_id", requestId }, { "action", action }
            };
            foreach (KeyValuePair<String, Object> entry in extra) command[entry.Key] = entry.Value;
            WriteFrame(command);
            IDictionary<String, Object> response = ReadFrame();
            Object ok;
            // First checks that the reply matches this exact request: schema 1, type "result", the
            // same request_id, and an "ok" key present.
            if (Convert.ToInt32(response["schema_version"], CultureInfo.InvariantCulture) != 1 ||
                Convert.ToString(response["type"]) != "result" ||
                Convert.ToString(response["request_id"]) != requestId ||
                !response.TryGetValue("ok", out ok))
                throw new InvalidDataException("缓存 helper 响应与请求不匹配。");
            Boolean success = Convert.ToBoolean(ok);
            // The key set allowed depends on ok. A success must carry payload and no error; a
            // failure must carry error and no payload. Any other key makes the reply invalid.
            String[] expectedKeys = success
                ? new [] { "schema_version", "type", "request_id", "ok", "payload" }
                : new [] { "schema_version", "type", "request_id", "ok", "error" };
            RequireExactKeys(response, "helper result", expectedKeys);
            if (!success)
                throw new InvalidDataException("缓存 helper 拒绝命令：" +
                    Convert.ToString(response.ContainsKey("error") ? response["error"] : "未知错误"));
            Object payloadValue;
            // The payload must deserialize as a JSON object. An array, a scalar or null is
            // rejected.
            IDictionary<String, Object> payload = response.TryGetValue("payload", out payloadValue) ? payloadValue as IDictionary<String, Object> : null;
            if (payload == null) throw new InvalidDataException("缓存 helper 响应缺少 payload。");
            return payload;
        }

        /// <summary>
        /// Reads one byte at a time up to '\n', and the newline is not kept. The length is checked
        /// before each write, so up to 1048576 bytes are accepted and the next byte that is not a
        /// newline throws. A disconnect throws EndOfStreamException.
        /// </summary>
        IDictionary<String, Object> ReadFrame()
        {
            using (MemoryStream memory = new MemoryStream())
            {
                for (;;)
                {
                    int value = _pipe.ReadByte();
                    if (value < 0) throw new EndOfStreamException("缓存 helper 命名管道已断开。");
                    if (value == '\n') break;
                    if (memory.Length >= MaximumFrameBytes) throw new InvalidDataException("缓存 helper 命名管道帧超过 1 MiB。");
                    memory.WriteByte((Byte)value);
                }
                // JavaScriptSerializer returns a dictionary for a JSON object. Any other top-level
                // JSON value makes the cast null and throws.
                return _json.DeserializeObject(Encoding.UTF8.GetString(memory.ToArray())) as IDictionary<String, Object>
                    ?? throw new InvalidDataException("缓存 helper 命名管道帧无效。");
            }
        }

        void WriteFrame(IDictionary<String, Object> value)
        {
            Byte[] bytes = Encoding.UTF8.GetBytes(_json.Serialize(value) + "\n");
            // The limit includes the trailing newline, so the JSON text itself can be at most
            // 1048575 UTF-8 bytes.
            if (bytes.Length > MaximumFrameBytes) throw new InvalidDataException("缓存 helper 命名管道帧超过 1 MiB。");
            _pipe.Write(bytes, 0, bytes.Length);
            // Flushes so the helper receives the whole frame before this side blocks in ReadFrame.
            _pipe.Flush();
        }

        /// <summary>
        /// Requires the exact "D" form and a round trip through Guid.ToString(), which writes
        /// lowercase. An ID with uppercase hex digits parses but fails the comparison. A null value
        /// becomes an empty string and is rejected.
        /// </summary>
        static String CanonicalUuid(Object raw, String label)
        {
            Guid parsed;
            String value = Convert.ToString(raw);
            if (!Guid.TryParseExact(value, "D", out parsed) || parsed.ToString() != value)
                throw new InvalidDataException(label + " 必须为规范 UUID。");
            return value;
        }

        /// <summary>
        /// Compares keys case-sensitively. A missing key or an extra key both fail, and duplicate
        /// names in keys collapse into one.
        /// </summary>
        static void RequireExactKeys(IDictionary<String, Object> value, String label, params String[] keys)
        {
            HashSet<String> actual = new HashSet<String>(value.Keys, StringComparer.Ordinal);
            if (!actual.SetEquals(keys))
                throw new InvalidDataException(label + " 字段集无效。");
        }

        /// <summary>
        /// Sends "close" only while the pipe is connected and ignores the payload. Shutdown runs
        /// even if the command throws.
        /// </summary>
        internal void Close()
        {
            if (_closed) return;
            try { if (_pipe != null && _pipe.IsConnected) Command("close", new Dictionary<String, Object>()); }
            finally { Shutdown(); }
        }

        internal void Detach()
        {
            if (_closed) return;
            // The helper must answer "detached" and echo this session's transaction ID. Otherwise
            // the method throws before Shutdown, _closed stays false, and a later Dispose still
            // closes the session.
            IDictionary<String, Object> response = Command("detach", new Dictionary<String, Object>());
            if (Convert.ToString(response["status"]) != "detached" ||
                Convert.ToString(response["transaction_id"]) != _transactionId)
                throw new InvalidDataException("缓存 helper detach 响应无效。");
            Shutdown();
        }

        /// <summary>
        /// Disposes the pipe first, then gives the helper 30 seconds to exit before killing it.
        /// Errors from Kill are ignored.
        /// </summary>
        void Shutdown()
        {
            _closed = true;
            if (_pipe != null) _pipe.Dispose();
            if (_process != null)
            {
                if (!_process.WaitForExit(30000)) { try { _process.Kill(); } catch {} }
                _process.Dispose();
            }
        }

        public void Dispose()
        {
            if (_closed) return;
            try { Close(); }
            catch { _closed = true; if (_pipe != null) _pipe.Dispose(); if (_process != null) _process.Dispose(); }
        }
    }

    internal sealed class UpgradeCleanupException : IOException
    {
        internal UpgradeCleanupException(String message) : base(message) {}
    }

    /// <summary>
    /// Thrown by Evaluate while SteamVR processes are running, so a caller can tell this case apart
    /// by its type.
    /// </summary>
    internal sealed class SteamVrRunningException : InvalidOperationException
    {
        internal SteamVrRunningException(String message) : base(message) {}
    }

    internal sealed class DriverPreflight
    {
        /// <summary>
        /// Evaluate sets one of not_applicable, existing, current or deploy. SteamVrRoot stays null
        /// when no SteamVR root was found.
        /// </summary>
        internal String Status;
        internal String SteamVrRoot;
        internal String Message;

        internal static DriverPreflight NotApplicable()
        {
            return new DriverPreflight { Status = "not_applicable", Message = "" };
        }
    }

    internal sealed class InstallOutcome
    {
        internal String DriverStatus;
        internal String DriverMessage;
        internal Boolean HasDriverWarning { get { return DriverStatus == "existing" || DriverStatus == "skipped" || DriverStatus == "failed"; } }
    }

    internal static class DriverInstallPreflight
    {
        /// <summary>
        /// Only "installer-universal" artifacts are checked. Registration codes: 0 means registered
        /// at this root's drivers\starsvr, 1 means not registered, 2 means registered elsewhere, 3
        /// means the query failed; any other vrpathreg exit code passes through unchanged.
        /// </summary>
        internal static DriverPreflight Evaluate(ReleaseManifest release, String targetRoot, String staging)
        {
            if (release.ArtifactType != "installer-universal") return DriverPreflight.NotApplicable();
            // Only the first valid root is used. The lazy enumeration stops there, so later
            // candidates are never validated.
            String steamRoot = FindSteamVrRoots().FirstOrDefault();
            if (String.IsNullOrWhiteSpace(steamRoot))
            {
                // With no SteamVR found, an upgrade continues with a warning, but a first install
                // throws.
                if (!Installer.IsFirstInstallCandidate(targetRoot))
                    return new DriverPreflight { Status = "existing", Message = "未检测到 SteamVR，程序升级完成后请安装 SteamVR 并运行驱动自检。" };
                throw new InvalidDataException("首次安装 PelviLin 前必须先安装 SteamVR。未检测到有效 SteamVR 目录。");
            }
            String existing = Path.Combine(steamRoot, "drivers", "starsvr");
            Int32 registrationState = QueryDriverRegistration(steamRoot);
            // Reports "existing" and leaves SteamVR alone in three cases: the state is neither 0
            // nor 1; the state is 0 but the folder is missing; or the folder exists but is not
            // managed.
            if ((registrationState != 0 && registrationState != 1) ||
                ((!Directory.Exists(existing) && registrationState != 1) ||
                 (Directory.Exists(existing) && !DriverBindingMaintenance.IsManagedDriver(existing))))
            {
                return new DriverPreflight { Status = "existing", SteamVrRoot = steamRoot, Message = "检测到已有或残留的 Stars VR 驱动，Setup 未作修改。请安装完成后在 PelviLin 中运行驱动自检。" };
            }
            // A managed, registered driver that matches the staged copy needs no work. Every other
            // case left over, such as a missing folder with state 1, reaches the running-process
            // check and then "deploy".
            if (registrationState == 0 && DriverBindingMaintenance.IsCurrent(existing, Path.Combine(staging, "starsvr_driver")))
                return new DriverPreflight { Status = "current", SteamVrRoot = steamRoot, Message = "" };
            String[] running = RunningSteamVrProcesses();
            if (running.Length > 0) throw new SteamVrRunningException("SteamVR 正在运行。请完全退出 " + String.Join(", ", running) + "，然后重试检测。");
            return new DriverPreflight { Status = "deploy", SteamVrRoot = steamRoot, Message = "" };
        }

        static IEnumerable<String> FindSteamVrRoots() {
            // When the test root hook is set, it replaces all discovery. An invalid value yields
            // no root at all.
            String raw = InstallerTestHooks.Get("PELVILIN_TEST_STEAMVR_ROOT");
            if (!String.IsNullOrWhiteSpace(raw)) {
                String validated = ValidateSteamVrRoot(raw);
                if (validated != null) yield return validated;
                yield break;
            }
            List<String> candidates = new List<String>();
            AddRegistryPath(candidates, Microsoft.Win32.Registry.CurrentUser, "Software\\Valve\\Steam", "SteamPath");
            AddRegistryPath(candidates, Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath");
            AddRegistryPath(candidates, Microsoft.Win32.Registry.LocalMachine, "SOFTWARE\\Valve\\Steam", "InstallPath");
            // Falls back to the usual Program Files locations when the environment variable is
            // missing.
            candidates.Add(Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? @"C:\Program Files (x86)", "Steam"));
            candidates.Add(Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? @"C:\Program Files", "Steam"));
            List<String> steamRoots = new List<String>();
            foreach (String path in UniquePaths(candidates)) {
                steamRoots.Add(path);
                String vdf = Path.Combine(path, "steamapps", "libraryfolders.vdf");
                // Adds each "path" entry in the library folder list, turning doubled backslashes
                // into single ones. A missing or unreadable file is skipped.
                try { String text = File.ReadAllText(vdf, Encoding.UTF8); foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(text, "\"path\"\\s+\"([^\"]+)\"")) steamRoots.Add(match.Groups[1].Value.Replace("\\\\", "\\")); } catch {}
            }
            foreach (String path in UniquePaths(steamRoots)) { String validated = ValidateSteamVrRoot(path); if (validated != null) yield return validated; }
        }
        /// <summary>
        /// Adds nothing when the key is missing, the value is blank, or the registry read throws.
        /// </summary>
        static void AddRegistryPath(ICollection<String> output, Microsoft.Win32.RegistryKey hive, String keyName, String valueName) { try { using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(keyName)) { String value = key == null ? null : Convert.ToString(key.GetValue(valueName)); if (!String.IsNullOrWhiteSpace(value)) output.Add(value); } } catch {} }
        /// <summary>
        /// Normalizes each path to a full path without trailing separators and removes duplicates
        /// ignoring case. Paths that cannot be normalized are skipped.
        /// </summary>
        static IEnumerable<String> UniquePaths(IEnumerable<String> paths) { HashSet<String> seen = new HashSet<String>(StringComparer.OrdinalIgnoreCase); foreach (String raw in paths) { String full; try { full = Path.GetFullPath(raw).TrimEnd('\\', '/'); } catch { continue; } if (seen.Add(full)) yield return full; } }
        /// <summary>
        /// Tries the root itself, its steamapps\common\SteamVR, and common\SteamVR. The first one
        /// that has bin\win64\vrpathreg.exe and a drivers folder is returned.
        /// </summary>
        static String ValidateSteamVrRoot(String raw) { String[] candidates; try { String root = Path.GetFullPath(raw); candidates = new[] { root, Path.Combine(root, "steamapps", "common", "SteamVR"), Path.Combine(root, "common", "SteamVR") }; } catch { return null; } foreach (String candidate in candidates) if (File.Exists(Path.Combine(candidate, "bin", "win64", "vrpathreg.exe")) && Directory.Exists(Path.Combine(candidate, "drivers"))) return Path.GetFullPath(candidate).TrimEnd('\\', '/'); return null; }
        static Int32 QueryDriverRegistration(String root) {
            // Test state files let offline integration cases exercise the OpenVR binding shapes without requiring a Steam installation.
            String state = InstallerTestHooks.Get("PELVILIN_TEST_VRPATHREG_STATE");
            if (!String.IsNullOrWhiteSpace(state))
                return File.Exists(state) ? (CanonicalRegistration(root, File.ReadAllText(state)) ? 0 : 2) : 1;
            try {
                ProcessStartInfo info = new ProcessStartInfo { FileName = Path.Combine(root, "bin", "win64", "vrpathreg.exe"), Arguments = "finddriver starsvr", UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process process = Process.Start(info)) {
                    if (process == null) return 3;
                    // Both streams are read asynchronously before waiting, so the child cannot
                    // block on a full output pipe while this side waits for it to exit.
                    Task<String> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                    if (!process.WaitForExit(30000)) { try { process.Kill(); } catch {} return 3; }
                    if (!Task.WaitAll(new Task[] { output, error }, 30000)) return 3;
                    // Exit code 0 whose output points somewhere other than this root's starsvr
                    // folder becomes 2. Any other result returns the exit code itself.
                    return process.ExitCode == 0 && !CanonicalRegistration(root, output.Result) ? 2 : process.ExitCode;
                }
            } catch { return 3; }
        }
        static Boolean CanonicalRegistration(String root, String output) {
            // Scans from the last line back, and the first line holding a drive-letter path
            // decides the result. For example, C:\Steam\drivers\starsvr\driver.vrdrivermanifest is
            // cut to its folder and matches when root is C:\Steam.
            foreach (String line in output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Reverse()) {
                var match = System.Text.RegularExpressions.Regex.Match(line.Trim().Trim('"'), @"([A-Za-z]:[\\/].+)$");
                if (!match.Success) continue;
                String candidate = match.Groups[1].Value.Trim().Trim('"');
                if (Path.GetFileName(candidate) == "driver.vrdrivermanifest") candidate = Path.GetDirectoryName(candidate);
                return String.Equals(Path.GetFullPath(candidate).TrimEnd('\\', '/'), Path.GetFullPath(Path.Combine(root, "drivers", "starsvr")), StringComparison.OrdinalIgnoreCase);
            }
            return false;
        }
        static String[] RunningSteamVrProcesses() {
            List<String> running = new List<String>();
            // Appends ".exe" for display. A lookup that throws counts as not running.
            foreach (String name in InstallerDriverContract.RunningSteamVrProcesses) try { if (Process.GetProcessesByName(name).Length > 0) running.Add(name + ".exe"); } catch {}
            return running.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }
    }
}
