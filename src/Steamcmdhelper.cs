/*
 * Installs, updates and checks Steam apps by running SteamCMD and reading what it prints. LoadApps
 * sets the SteamCMD path and fills the app list from the instance's appmanifest files, so it has
 * to run before UpdateApp or CheckForUpdates. UpdateApp writes a script, runs it and reloads the
 * list, while CheckForUpdates compares each listed app with the build data SteamCMD reports. Every
 * run goes through RunSteamCMD, which turns the output into task progress, log lines and messages,
 * and keeps the process in a field for SendSteamGuardCode and CancelSteamGuard.
 */
using ModuleShared;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    class SteamApp
    {
        public string AppId;
        public string BuildId;
        public long LastUpdated;
        public string Beta;
    }

    public class Steamcmdhelper : IAppUpdater
    {
        private readonly IPlatformInfo platform;
        private readonly IAMPInstanceInfo info;
        private readonly IRunningTasksManager tasks;
        private readonly ILogger logger;
        private readonly IPluginMessagePusher messages;
        private readonly SteamCMDSettings settings;

        private readonly List<SteamApp> apps = new List<SteamApp>();
        private string steamcmdPath;
        /// <summary>
        /// The process RunSteamCMD started last, kept after it exits; the Steam Guard methods do
        /// nothing while it is null.
        /// </summary>
        private Process steamcmd;

        public string Username { get; set; }
        public string Password { get; set; }

        public Steamcmdhelper(IPlatformInfo platform, IAMPInstanceInfo info, IRunningTasksManager tasks, ILogger logger,
            IPluginMessagePusher messages, SteamCMDSettings settings)
        {
            this.platform = platform;
            this.info = info;
            this.tasks = tasks;
            this.logger = logger;
            this.messages = messages;
            this.settings = settings;
        }

        public void LoadApps(bool isShared)
        {
            // The empty segment drops out of Path.Combine and GetFullPath resolves "..": with
            // InstancePath /srv/inst on Linux, a shared instance gets /srv/steamcmd/steamcmd.sh
            // and any other gets /srv/inst/steamcmd/steamcmd.sh.
            string folder = Path.Combine(info.InstancePath, isShared ? ".." : "", "steamcmd");
            steamcmdPath = Path.GetFullPath(Path.Combine(folder, platform.OS == SupportedOS.Windows ? "steamcmd.exe" : "steamcmd.sh"));

            apps.Clear();
            string steamapps = Path.Combine(info.InstancePath, "steamapps");
            if (!Directory.Exists(steamapps))
                return;

            // A missing key gives an empty string, which is kept for the string fields, but
            // long.Parse throws on it, so a manifest without LastUpdated ends the load with a
            // FormatException.
            foreach (string manifest in Directory.GetFiles(steamapps, "appmanifest_*.acf"))
            {
                string text = File.ReadAllText(manifest);
                apps.Add(new SteamApp
                {
                    AppId = VdfValue(text, "appid"),
                    BuildId = VdfValue(text, "buildid"),
                    LastUpdated = long.Parse(VdfValue(text, "LastUpdated")),
                    Beta = VdfValue(text, "betakey")
                });
            }
        }

        public async Task<bool> UpdateApp(string appId, string betaName)
        {
            var update = settings.SteamUpdateSettings;
            // Credentials from the settings come first, then the Username and Password properties,
            // then an anonymous login.
            string login = update.SteamUsername != "" ? $"{update.SteamUsername} {update.SteamPassword}"
                : !string.IsNullOrEmpty(Username) ? $"{Username} {Password}" : "anonymous";

            var script = new StringBuilder();
            script.AppendLine("force_install_dir " + info.InstancePath);
            script.AppendLine("login " + login);
            if (update.ThrottleDownloadSpeed > 0)
                script.AppendLine("set_download_throttle " + update.ThrottleDownloadSpeed * 1000);
            script.AppendLine("app_update " + appId + (string.IsNullOrEmpty(betaName) ? "" : $" -beta {betaName} -betapassword {update.SteamCMDBetaPassword}"));
            foreach (string item in settings.SteamWorkshop.WorkshopItemIDs)
                script.AppendLine($"workshop_download_item {appId} {item}");
            script.AppendLine("quit");

            string scriptPath = Path.Combine(info.InstancePath, $"steamcmd_update_{appId}.txt");
            File.WriteAllText(scriptPath, script.ToString());

            IRunningTask task = tasks.CreateTask($"Updating app {appId} via SteamCMD");
            string output;
            int retries = 0;
            try
            {
                // The script reruns only while SteamCMD reports an app state error, retrying is
                // on, and retries is below AutomaticRetryLimit when checked before its increment:
                // a limit of 1 allows two runs, and 0 allows one. output keeps only the last run's
                // text.
                do
                {
                    output = await RunSteamCMD(task, "+runscript", scriptPath);
                }
                while (output.Contains($"Error! App '{appId}' state is 0x") && update.AutomaticallyRetryOnFailure && retries++ < update.AutomaticRetryLimit);
            }
            finally
            {
                // This runs even if RunSteamCMD throws, as when SteamCMD cannot start, so the task
                // ends and the script is removed before the exception reaches the caller; LoadApps
                // is then skipped.
                task.End();

                if (!update.KeepSteamCMDScripts)
                    File.Delete(scriptPath);
            }
            LoadApps(info.IsShared);

            // Item lines need the trailing space so that item 1 is not satisfied by a line for
            // item 10; with no Workshop items All is true and only the app line counts.
            return output.Contains($"Success! App '{appId}' fully installed.")
                && settings.SteamWorkshop.WorkshopItemIDs.All(item => output.Contains($"Success. Downloaded item {item} "));
        }

        public void SendSteamGuardCode(string code)
        {
            steamcmd?.StandardInput.WriteLine(code);
        }

        public void CancelSteamGuard()
        {
            steamcmd?.Kill(true);
        }

        public async Task<bool> CheckForUpdates()
        {
            bool available = false;
            // Walks a copy, since a LoadApps from UpdateApp during one of the awaits would
            // otherwise change the list mid-enumeration and make the loop throw.
            foreach (SteamApp app in apps.ToList())
            {
                string output = await RunSteamCMD(null, "+login", "anonymous", "+app_info_update", "1", "+app_info_print", app.AppId, "+quit");
                string branch = app.Beta == "" ? "public" : app.Beta;
                // Takes the brace block after the first quoted branch name that follows
                // "branches": for "branches" { "public" { "buildid" "101" } } and branch public,
                // the group is { "buildid" "101" }. [^}]* stops at the first closing brace, so the
                // block cannot hold nested blocks.
                string block = Regex.Match(output, "\"branches\"[\\s\\S]*?\"" + Regex.Escape(branch) + "\"\\s*(\\{[^}]*\\})").Groups[1].Value;
                if (block == "")
                {
                    logger.Info($"SteamCMD gave no build information for app {app.AppId} branch {branch}");
                    continue;
                }

                // ByBuildID treats any different build id as newer, a lower one too; the timestamp
                // check needs timeupdated strictly above LastUpdated and throws if the block has
                // no timeupdated.
                bool newer = settings.SteamUpdateSettings.UpdateCheckMethod == SteamCMDSettings.UpdateCheckMethod.ByBuildID
                    ? VdfValue(block, "buildid") != app.BuildId
                    : long.Parse(VdfValue(block, "timeupdated")) > app.LastUpdated;
                if (newer)
                {
                    logger.Info($"An update is available for app {app.AppId} branch {branch}");
                    available = true;
                }
            }
            return available;
        }

        private async Task<string> RunSteamCMD(IRunningTask task, params string[] args)
        {
            var start = new ProcessStartInfo(steamcmdPath) { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string arg in args)
                start.ArgumentList.Add(arg);

            var output = new StringBuilder();
            string pending = "";
            long lastDone = 0;
            DateTime lastTime = DateTime.UtcNow;
            char[] buffer = new char[4096];
            int read;

            Process process = steamcmd = Process.Start(start);
            while ((read = await process.StandardOutput.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                output.Append(buffer, 0, read);
                // Chunks need not end at line breaks, so the unfinished tail waits in pending for
                // the next chunk: "abc\nde" then "f\n" give the lines abc and def. A tail still
                // pending at the end is returned but never logged or checked.
                string[] lines = (pending + new string(buffer, 0, read)).Split('\n');
                pending = lines[^1];

                foreach (string line in lines[..^1].Select(l => l.TrimEnd('\r')))
                {
                    Match progress = Regex.Match(line, @"Update state \(0x\w+\) downloading, progress: ([\d.]+) \((\d+) / (\d+)\)");
                    if (progress.Success && task != null)
                    {
                        // Speed is the bytes since the last progress line over the seconds since
                        // it, or since the start for the first line; the 0.001 floor avoids
                        // dividing by zero. Example: 1,000,000 then 3,000,000 bytes half a second
                        // apart give 4,000,000 B/s. The percent is cut to a whole number, so 99.9
                        // shows as 99.
                        long done = long.Parse(progress.Groups[2].Value);
                        double seconds = Math.Max((DateTime.UtcNow - lastTime).TotalSeconds, 0.001);
                        task.Update((int)double.Parse(progress.Groups[1].Value, CultureInfo.InvariantCulture), FormatSpeed((done - lastDone) / seconds));
                        lastDone = done;
                        lastTime = DateTime.UtcNow;
                    }
                    else
                    {
                        logger.Info(line);
                    }

                    if (line.Contains("FAILED") || line.Contains("(No subscription)"))
                        messages.Push("SteamCMD needs a Steam login for this app: send a Steam username and password with SteamUsernamePassword, then update again.");
                }

                // A prompt waits for input without ending its line, so it only shows in the
                // unfinished tail, which is checked after each chunk.
                if (pending.EndsWith("Steam Guard code:") || pending.EndsWith("Two-factor code:"))
                    messages.Push("SteamCMD is waiting for a Steam Guard code: send it with SteamGuardCode, or stop with CancelSteamGuard.");
            }
            await process.WaitForExitAsync();

            return output.ToString();
        }

        /// <summary>
        /// Scales by 1000 up to T, with one decimal: 2,500,000 B/s is shown as 20.0 Mbit/s in bits
        /// or 2.5 MB/s in bytes.
        /// </summary>
        private string FormatSpeed(double bytesPerSecond)
        {
            bool bits = settings.SteamUpdateSettings.ShowDownloadSpeedInBits;
            double speed = bits ? bytesPerSecond * 8 : bytesPerSecond;
            string[] prefixes = { "", "K", "M", "G", "T" };
            int prefix = 0;
            while (speed >= 1000 && prefix < prefixes.Length - 1)
            {
                speed /= 1000;
                prefix++;
            }
            return $"{speed:0.0} {prefixes[prefix]}{(bits ? "bit/s" : "B/s")}";
        }

        private static string VdfValue(string text, string key)
        {
            // Returns the value of the first "key" "value" pair anywhere in text, ignoring case so
            // that LastUpdated matches lastupdated; the key is not regex-escaped, and a failed
            // match gives an empty group value.
            return Regex.Match(text, "\"" + key + "\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
        }
    }
}
