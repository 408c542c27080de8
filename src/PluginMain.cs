using Newtonsoft.Json;
using ModuleShared;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace steamcmdplugin
{
    public class PluginMain : AMPPlugin
    {
        private readonly IRunningTasksManager tasks;
        private readonly ILogger logger;
        private readonly IPlatformInfo platform;
        private readonly IFeatureManager features;
        private readonly IPluginMessagePusher messages;
        private readonly IAMPInstanceInfo info;
        private readonly IApplicationWrapper app;

        private readonly SteamCMDSettings settings;

        private Steamcmdhelper plugin;

        public PluginMain(ILogger log, IConfigSerializer config, IPlatformInfo currentPlatform, IRunningTasksManager taskManager,
            IApplicationWrapper Application, IFeatureManager features, IPluginMessagePusher messages, IAMPInstanceInfo info)
        {
            tasks = taskManager;
            logger = log;
            platform = currentPlatform;
            this.features = features;
            this.messages = messages;
            this.info = info;
            app = Application;
            // Loaded at construction so the settings exist before Init passes them to the helper.
            settings = config.Load<SteamCMDSettings>("", true);
        }

        public override void Init(out WebMethodsBase APIMethods)
        {
            // The helper must exist before LoadApps, the web methods and feature registration,
            // since all three use it.
            plugin = new Steamcmdhelper(platform, info, tasks, logger, messages, settings);
            // Apps are loaded, using the instance's shared flag, before the API methods are handed
            // out.
            plugin.LoadApps(info.IsShared);
            APIMethods = new WebMethods(tasks, logger, plugin);
            features.RegisterFeature(plugin);
        }

        public override IEnumerable<SettingStore> SettingStores
        {
            get
            {
                // Exposes the single settings store to the host.
                return Utilities.EnumerableFrom(settings);
            }
        }

        public override bool HasFrontendContent
        {
            get { return true; }
        }

        public class UpdateAvailableEventArgs : EventArgs { }
        [ScheduleableTask("Check for available updates via SteamCMD")]
        public async Task CheckForUpdates()
        {
            try
            {
                // Exceptions are logged and not rethrown, so a failed check never raises
                // UpdateAvailable.
                var res = await plugin.CheckForUpdates();
                // Only an explicit true raises the event; any other result is ignored.
                if(res == true)
                    UpdateAvailable?.Invoke(this, new UpdateAvailableEventArgs());
            }
            catch(Exception e)
            {
                logger.WriteException(e);
            }
        }

        [ScheduleableEvent("An update is available via SteamCMD")]
        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailable;

        public override void PostInit() { }
    }
}
