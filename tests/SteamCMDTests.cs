/*
 * Checks updating, Steam Guard handling and update checks from the outside: commands go through
 * Host.Execute, printed lines collect in a queue, and results are read from that queue and from
 * files in the instance folder. Fixture files under steamcmd/content feed the copied steamcmd.sh,
 * and Dispose deletes the folder. Only steamcmd.sh is copied, which Steamcmdhelper launches only
 * when the OS is not Windows.
 */
using AMPHost;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace steamcmdplugin.Tests
{
    // Each test runs PluginMain in the stand-in host, against the SteamCMD stand-in in its own instance folder.
    public class SteamCMDTests : IDisposable
    {
        private readonly string instance = Directory.CreateTempSubdirectory("steamcmdplugin").FullName;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private readonly Host host;
        private readonly SteamCMDSettings settings;

        public SteamCMDTests()
        {
            Directory.CreateDirectory(Path.Combine(instance, "steamcmd"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/steamcmd/steamcmd.sh"), Path.Combine(instance, "steamcmd/steamcmd.sh"));
            Write("apps/740/public/buildid", "100");
            Write("apps/740/public/files/srcds_run", new string('x', 3000));
            Write("apps/740/public/files/bin/engine.so", new string('y', 5000));
            host = new Host(instance, lines.Enqueue);
            // Single throws unless the plug-in exposes exactly one setting store; the tests change
            // settings on this object between runs.
            settings = (SteamCMDSettings)host.Plugin.SettingStores.Single();
        }

        public void Dispose()
        {
            Directory.Delete(instance, true);
        }

        private string Output => string.Join("\n", lines);

        private string Content(string path)
        {
            return Path.Combine(instance, "steamcmd/content", path);
        }

        private void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Content(path)));
            File.WriteAllText(Content(path), text);
        }

        private async Task<string> Run(string command)
        {
            // Clearing first leaves only this command's lines in the returned text.
            lines.Clear();
            await host.Execute(command);
            return Output;
        }

        private async Task WaitFor(string text)
        {
            // Polls every 20 ms for up to about 10 seconds, then asserts, so a line that never
            // appears fails the test.
            for (int i = 0; i < 500 && !Output.Contains(text); i++)
                await Task.Delay(20);
            Assert.Contains(text, Output);
        }

        [Fact]
        public async Task InstallsTheAppWithItsWorkshopItemsShowingProgress()
        {
            Write("workshop/740/1/maps/arena.bsp", "map");
            Write("workshop/740/2/mod.vpk", "mod");
            // Fixtures exist only for items 1 and 2; the first run expects bit/s in the progress
            // line without changing the display setting.
            settings.SteamWorkshop.WorkshopItemIDs.AddRange(new[] { "1", "2" });

            string output = await Run("update 740");
            Assert.Contains("update 740: succeeded", output);
            Assert.Matches(@"\[Task\] .*740.*: 100% [\d.]+ [KMG]?bit/s", output);
            Assert.True(File.Exists(Path.Combine(instance, "bin/engine.so")));
            Assert.True(File.Exists(Path.Combine(instance, "steamapps/workshop/content/740/1/maps/arena.bsp")));

            // Item 3 has no fixture, so the update is expected to report failure even though the
            // app and the other items install.
            settings.SteamWorkshop.WorkshopItemIDs.Add("3");
            settings.SteamUpdateSettings.ShowDownloadSpeedInBits = false;
            output = await Run("update 740");
            Assert.Contains("update 740: failed", output);
            Assert.Matches(@": 100% [\d.]+ [KMG]?B/s", output);
        }

        [Fact]
        public async Task RetriesAFailedUpdateOnlyWhenAllowedAndWithinTheLimit()
        {
            var update = settings.SteamUpdateSettings;
            // apps/740/failures sets how the copied script fails; with retrying off only one run
            // is made, and with a limit of 1 at most two, which the counts 3 and 4 turn into
            // failure and success.
            Write("apps/740/failures", "1");
            Assert.Contains("update 740: failed", await Run("update 740"));

            update.AutomaticallyRetryOnFailure = true;
            update.AutomaticRetryLimit = 1;
            Write("apps/740/failures", "3");
            Assert.Contains("update 740: failed", await Run("update 740"));
            Write("apps/740/failures", "4");
            Assert.Contains("update 740: succeeded", await Run("update 740"));
        }

        [Fact]
        public async Task SteamGuardIsAnsweredOrCancelledThroughTheApi()
        {
            // Each accounts line holds a name, a password and, where present, the Steam Guard code
            // the script expects.
            Write("accounts", "alice pw1 11111\nbob pw2 22222\n");
            await Run("SteamUsernamePassword alice pw1");
            // Not awaited, so the code can be sent while SteamCMD waits at its prompt.
            Task update = host.Execute("update 740");
            await WaitFor("waiting for a Steam Guard code");
            await host.Execute("SteamGuardCode 11111");
            await update;
            Assert.Contains("update 740: succeeded", Output);

            await Run("SteamUsernamePassword bob pw2");
            update = host.Execute("update 740");
            await WaitFor("waiting for a Steam Guard code");
            await host.Execute("CancelSteamGuard");
            // Cancelling kills SteamCMD, so the update has to end; the 30-second bound makes a
            // hang fail instead of stalling the run.
            await update.WaitAsync(TimeSpan.FromSeconds(30));
            Assert.Contains("update 740: failed", Output);
        }

        [Fact]
        public async Task AnonymousOrWrongLoginAsksForCredentialsUntilTheyAreGiven()
        {
            // With apps/740/account present, an anonymous login is expected to fail and push the
            // login message, and so is a wrong password, until carol's real one is set.
            Write("apps/740/account", "");
            Write("accounts", "carol pw3\n");
            string output = await Run("update 740");
            Assert.Contains("update 740: failed", output);
            Assert.Contains("[Message] SteamCMD needs a Steam login", output);

            await Run("SteamUsernamePassword carol wrong");
            Assert.Contains("[Message] SteamCMD needs a Steam login", await Run("update 740"));
            await Run("SteamUsernamePassword carol pw3");
            Assert.Contains("update 740: succeeded", await Run("update 740"));
        }

        [Fact]
        public async Task CheckForUpdatesComparesBuildIDsOrTimestamps()
        {
            await Run("update 740");
            Assert.DoesNotContain("UpdateAvailable raised", await Run("CheckForUpdates"));

            // A new build id with a write time one hour back, where the file's write time serves
            // as the reported update time: by build id it is an update, by timestamp it is older
            // than the install until the time is moved forward.
            File.WriteAllText(Content("apps/740/public/buildid"), "101");
            File.SetLastWriteTimeUtc(Content("apps/740/public/buildid"), DateTime.UtcNow.AddHours(-1));
            Assert.Contains("UpdateAvailable raised", await Run("CheckForUpdates"));

            settings.SteamUpdateSettings.UpdateCheckMethod = SteamCMDSettings.UpdateCheckMethod.ByTimestamp;
            Assert.DoesNotContain("UpdateAvailable raised", await Run("CheckForUpdates"));
            File.SetLastWriteTimeUtc(Content("apps/740/public/buildid"), DateTime.UtcNow.AddHours(1));
            Assert.Contains("UpdateAvailable raised", await Run("CheckForUpdates"));
        }

        [Fact]
        public async Task BetaUpdateWithThrottleKeepsItsScriptOnlyWhenAsked()
        {
            Write("apps/740/beta/buildid", "200");
            Write("apps/740/beta/password", "secret");
            Write("apps/740/beta/files/beta.txt", "beta");
            string script = Path.Combine(instance, "steamcmd_update_740.txt");
            await Run("update 740");
            Assert.False(File.Exists(script));

            var update = settings.SteamUpdateSettings;
            update.KeepSteamCMDScripts = true;
            update.ThrottleDownloadSpeed = 8;
            update.SteamCMDBetaPassword = "secret";
            Assert.Contains("update 740: succeeded", await Run("update 740 beta"));
            Assert.Contains("set_download_throttle 8000\n", File.ReadAllText(script));
            Assert.Contains("app_update 740 -beta beta -betapassword secret\n", File.ReadAllText(script));
            // After the beta install the manifest names the beta branch, so its build 200 is
            // compared and no update is expected.
            Assert.DoesNotContain("UpdateAvailable raised", await Run("CheckForUpdates"));

            // Without steamcmd.sh the process cannot start; the pattern checks that the task ended
            // before the failure was printed, and the script is gone even though the update threw.
            File.Delete(Path.Combine(instance, "steamcmd/steamcmd.sh"));
            update.KeepSteamCMDScripts = false;
            Assert.Matches(@"\[Task\] .*740.*: done\nupdate failed: ", await Run("update 740"));
            Assert.False(File.Exists(script));
        }
    }
}
