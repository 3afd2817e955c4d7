/*
 * Runs the built PelviLinSetup.exe as a process, and calls Installer directly, on setup files that
 * TestSupport signs with its own key. The tests cover refusals, payload extraction, the rollback
 * of a failed upgrade, and uninstall.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace DaldeTor
{
    public sealed class SetupTests : TestSupport
    {
        [Fact]
        public void QuietInstallRefusesAnotherKeyAndTheBareExe()
        {
            string target = Path.Combine(Root, "target");
            int exitCode;
            // The run passes no test key, so the pinned release key checks a setup signed with
            // TestKey and refuses it before target is created.
            Assert.Contains("安装包签名无效。", Run(WriteSetup("installer-universal", ProgramFolder(true)), "--quiet --install-dir \"" + target + "\"", out exitCode));
            Assert.Equal(1, exitCode);
            Assert.False(Directory.Exists(target));
            // The exe on its own has no trailer and is refused.
            Assert.Contains("安装程序不包含安装包。", Run(SetupExe, "--quiet --install-dir \"" + target + "\"", out exitCode));
            Assert.Equal(1, exitCode);
        }

        [Fact]
        public void InspectSetupExtractsThePayloadAndRefusesChangedBytes()
        {
            string setup = WriteSetup("installer-public-resources", ProgramFolder(true, "pelvilin"));
            string temporary = Folder(Path.Combine(Root, "temporary"));
            Assert.Equal("installer-public-resources", Installer.InspectSetup(setup, temporary, TestPublicKey).ArtifactType);
            Assert.Equal("program", File.ReadAllText(Path.Combine(temporary, "PelviLin.exe")));
            Assert.True(File.Exists(Path.Combine(temporary, "starsvr_driver", "resources", "input", "pelvilin.json")));
            byte[] bytes = File.ReadAllBytes(setup);
            // The manifest length is read at trailer offset 8, 12 bytes from the end, and the
            // manifest ends where the signature and trailer begin.
            int manifestStart = bytes.Length - 20 - 64 - BitConverter.ToInt32(bytes, bytes.Length - 12);
            // The byte at SetupExe's length is the first payload byte: the signature still holds
            // because it covers only the manifest, so the hash check fails. The byte at
            // manifestStart + 3 changes the signed manifest itself.
            foreach (var change in new[] { Tuple.Create((int)new FileInfo(SetupExe).Length, "安装包内容校验失败。"), Tuple.Create(manifestStart + 3, "安装包签名无效。") })
            {
                var changed = (byte[])bytes.Clone();
                changed[change.Item1] ^= 1;
                File.WriteAllBytes(setup, changed);
                // temporary is reused each round, and InspectSetup clears it only after its checks
                // pass.
                Assert.Equal(change.Item2, Assert.Throws<InvalidDataException>(() => Installer.InspectSetup(setup, temporary, TestPublicKey)).Message);
            }
        }

        [Fact]
        public void InstallFromSetupRefusesBeforeWritingAndPutsBackAFailedUpgrade()
        {
            string target = Path.Combine(Root, "PelviLin");
            string temporary = Folder(Path.Combine(Root, "temporary"));
            // The SteamVR root is an empty folder, so a first install finds no SteamVR there.
            WithEnvironment("PELVILIN_TEST_STEAMVR_ROOT", Folder(Path.Combine(Root, "empty")), delegate
            {
                string universal = WriteSetup("installer-universal", ProgramFolder(true));
                Assert.StartsWith("安装包类型不符", Assert.Throws<InvalidDataException>(() => Installer.InstallFromSetup(universal, temporary, "installer-public-resources", target, false, TestPublicKey, true)).Message);
                // With no expected type, the first-install check refuses instead; neither refusal
                // creates target.
                Assert.StartsWith("首次安装 PelviLin 前必须先安装 SteamVR", Assert.Throws<InvalidDataException>(() => Installer.InstallFromSetup(universal, temporary, null, target, false, TestPublicKey, true)).Message);
                Assert.False(Directory.Exists(target));
                Write(Path.Combine(target, "PelviLin.exe"), "installed");
                string withoutProgram = WriteSetup("installer-universal", ProgramFolder(false));
                // A payload without PelviLin.exe fails after the candidate is staged. The old
                // folder must come back unchanged, with no .new- or .old- sibling left, which the
                // PelviLin* search checks.
                Assert.Equal("候选程序缺少缓存 helper 入口。", Assert.Throws<FileNotFoundException>(() => Installer.InstallFromSetup(withoutProgram, temporary, "installer-universal", target, false, TestPublicKey, true)).Message);
                Assert.Equal(new[] { "PelviLin.exe" }, Array.ConvertAll(Directory.GetFileSystemEntries(target), Path.GetFileName));
                Assert.Equal("installed", File.ReadAllText(Path.Combine(target, "PelviLin.exe")));
                Assert.Equal(new[] { target }, Directory.GetDirectories(Root, "PelviLin*"));
            });
        }

        [Fact]
        public void UninstallRemovesTheFolderAndTheDataAndFinishNeedsAFolder()
        {
            string installDir = Path.Combine(Root, "Program Files", "PelviLin");
            Write(Path.Combine(installDir, "PelviLin.exe"), "installed");
            string data = Path.Combine(Root, "data");
            Write(Path.Combine(data, "PelviLin", "settings.json"), "{}");
            int exitCode;
            // The install dir ends in a slash to check that a trailing separator is accepted.
            // XDG_DATA_HOME is set to data and is expected to decide where the PelviLin data
            // folder lies.
            Run(SetupExe, "--uninstall --quiet --install-dir \"" + installDir + "/\"", out exitCode, "PELVILIN_TEST_SKIP_REGISTRY", "1", "XDG_DATA_HOME", data);
            Assert.Equal(0, exitCode);
            // Deletion happens in a later process once this one has ended, so the test polls for
            // up to 300 × 100 ms = 30 seconds.
            for (int i = 0; i < 300 && (Directory.Exists(installDir) || Directory.Exists(Path.Combine(data, "PelviLin"))); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(installDir));
            Assert.False(Directory.Exists(Path.Combine(data, "PelviLin")));
            // --finish-uninstall without --install-dir is refused with exit code 1.
            Assert.Contains("卸载缺少安装目录。", Run(SetupExe, "--finish-uninstall --quiet", out exitCode));
            Assert.Equal(1, exitCode);
        }
    }
}
