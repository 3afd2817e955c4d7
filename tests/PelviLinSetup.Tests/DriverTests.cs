/*
 * Runs DriverInstallPreflight and Installer.DeployDriver against a SteamVR folder built under
 * Root, and calls DriverBindingMaintenance.PreserveBindings directly. That folder's vrpathreg.exe
 * records registrations in a text file. PELVILIN_TEST_STEAMVR_ROOT points the preflight at that
 * folder, and PELVILIN_TEST_VRPATHREG_STATE points it at another registration list.
 */
using System.IO;
using Xunit;

namespace DaldeTor
{
    public sealed class DriverTests : TestSupport
    {
        private static readonly ReleaseManifest Universal = new ReleaseManifest { ArtifactType = "installer-universal" };

        [Fact]
        public void DriverStepDeploysThenUpdatesKeepingUserBindingsAndSkipsWhenQuiet()
        {
            string steamVr = SteamVrFolder();
            string temporary = ProgramFolder(true, "pelvilin");
            string target = Path.Combine(Root, "target");
            string installed = Path.Combine(steamVr, "drivers", "starsvr");
            WithEnvironment("PELVILIN_TEST_STEAMVR_ROOT", steamVr, delegate
            {
                var preflight = DriverInstallPreflight.Evaluate(Universal, target, temporary);
                Assert.Equal("deploy", preflight.Status);
                // Not quiet, so the helper runs elevated. This first run finds no drivers\starsvr
                // and reports deployed.
                Assert.Equal("deployed", Installer.DeployDriver(preflight, temporary, false).DriverStatus);
                Assert.True(File.Exists(Path.Combine(installed, "resources", "input", "pelvilin.json")));
                int exitCode;
                // finddriver prints the registered folder, which shows that the helper's adddriver
                // ran with the installed path.
                Assert.Equal(installed, Run(Path.Combine(steamVr, "bin", "win64", "vrpathreg.exe"), "finddriver starsvr", out exitCode).Trim());
                // Adds a user.game binding to the installed driver; the staged driver in temporary
                // does not have it.
                WriteDriver(installed, "pelvilin", "user.game");
                // With registrations read from a file that does not exist, the preflight returns
                // deploy again even though the first run registered the driver.
                WithEnvironment("PELVILIN_TEST_VRPATHREG_STATE", Path.Combine(Root, "no registration"), delegate
                {
                    preflight = DriverInstallPreflight.Evaluate(Universal, target, temporary);
                });
                // The folder now exists, so bindings are merged into the staging copy first and
                // the status is updated.
                var updated = Installer.DeployDriver(preflight, temporary, false);
                Assert.Equal("updated", updated.DriverStatus);
                Assert.Contains("user.game.json", File.ReadAllText(Path.Combine(installed, "resources", "input", "starsvr_profile.json")));
                Assert.True(File.Exists(Path.Combine(installed, "resources", "input", "user.game.json")));
                var skipped = Installer.DeployDriver(preflight, temporary, true);
                Assert.Equal("skipped", skipped.DriverStatus);
                Assert.Contains("驱动自检", skipped.DriverMessage);
                // A SteamVR root with no vrpathreg makes the helper exit with 1, which
                // DeployDriver reports as failed.
                var failed = Installer.DeployDriver(new DriverPreflight { Status = "deploy", SteamVrRoot = Folder(Path.Combine(Root, "no SteamVR")) }, temporary, false);
                Assert.Equal("failed", failed.DriverStatus);
                Assert.Contains("驱动自检", failed.DriverMessage);
            });
        }

        [Fact]
        public void PreflightDeploysOnlyOverItsOwnDriverAndRegistration()
        {
            string steamVr = SteamVrFolder();
            string temporary = ProgramFolder(true, "pelvilin");
            string target = Path.Combine(Root, "target");
            // A public-resources package needs no driver step, even with no SteamVR root set.
            Assert.Equal("not_applicable", DriverInstallPreflight.Evaluate(new ReleaseManifest { ArtifactType = "installer-public-resources" }, target, temporary).Status);
            WithEnvironment("PELVILIN_TEST_STEAMVR_ROOT", steamVr, delegate
            {
                Assert.Equal("deploy", DriverInstallPreflight.Evaluate(Universal, target, temporary).Status);
                string registration = Path.Combine(Root, "registration.txt");
                // A starsvr registration in some other folder is not this install's, so the
                // preflight reports existing instead of deploying over it.
                Write(registration, "D:\\Games\\drivers\\starsvr");
                WithEnvironment("PELVILIN_TEST_VRPATHREG_STATE", registration, delegate
                {
                    Assert.Equal("existing", DriverInstallPreflight.Evaluate(Universal, target, temporary).Status);
                });
                // The same holds for a drivers\starsvr folder whose manifest names another driver.
                Write(Path.Combine(steamVr, "drivers", "starsvr", "driver.vrdrivermanifest"), "{\"name\":\"other\"}");
                Assert.Equal("existing", DriverInstallPreflight.Evaluate(Universal, target, temporary).Status);
            });
        }

        [Fact]
        public void PreserveBindingsRefusesRepeatedKeysAndManagedFiles()
        {
            string installed = Path.Combine(Root, "installed");
            string staging = Path.Combine(Root, "staging");
            WriteDriver(staging, "pelvilin");
            // Lists game twice in the installed profile.
            WriteDriver(installed, "game", "game");
            Assert.Equal("现有驱动默认绑定重复，无法无损更新。", Assert.Throws<InvalidDataException>(() => DriverBindingMaintenance.PreserveBindings(installed, staging)).Message);
            // One default binding points at starsvr_remapping.json, a file the driver itself
            // manages.
            Write(Path.Combine(installed, "resources", "input", "starsvr_profile.json"), "{\"controller_type\":\"starsvr\",\"default_bindings\":[{\"app_key\":\"game\",\"binding_url\":\"starsvr_remapping.json\"}]}");
            Assert.Equal("默认绑定引用了驱动管理文件。", Assert.Throws<InvalidDataException>(() => DriverBindingMaintenance.PreserveBindings(installed, staging)).Message);
        }
    }
}
