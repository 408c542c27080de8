/*
 * Declares the plugin's stored configuration as a SettingStore holding two SettingSectionStore
 * sections, one for workshop items and one for SteamCMD update behaviour, both grouped under the
 * same "SteamCMD and Updates" description. Each public field is one setting: its WebSetting
 * attribute supplies the label and help text, and its initializer is its default value. The empty
 * constructor leaves both sections at these defaults.
 */
using ModuleShared;
using System.Collections.Generic;
using System.ComponentModel;

namespace steamcmdplugin
{
    public class SteamCMDSettings : SettingStore
    {
        [Description("SteamCMD and Updates")]
        public class SteamWorkshopSettings : SettingSectionStore
        {
            [WebSetting("Steam workshop items",
            "Item IDs for steam workshop items that should be downloaded/updated when the main application is updated")]
            public List<string> WorkshopItemIDs = new List<string>();
        }
        [Description("SteamCMD and Updates")]
        public class SteamCMDUpdateSettings : SettingSectionStore
        {
            [WebSetting("Automatically retry on failure",
    "Some applications require multiple attempts at an update to actually update correctly (notably those that use App ID 90). If enabled AMP will retry updates on certain error conditions that would normally indicate failure.")]
            public bool AutomaticallyRetryOnFailure = false;
            [WebSetting("Throttle Downloads",
                "Limits downloads to a given speed (In megabits/sec) to avoid disrupting other applications. 0 for unlimited.", false, "", "", "", false, "", "MBits/sec")]
            public int ThrottleDownloadSpeed = 0;
            [WebSetting("Keep SteamCMD scripts",
                "If enabled, AMP will keep the SteamCMD scripts it uses to update applications. This can be useful for debugging purposes.")]
            public bool KeepSteamCMDScripts = false;
            [WebSetting("Automatic retry count",
                "How many times AMP should attempt to automatically retry failed updates if 'Automatically retry on failure' is enabled.", false, "", "", "", false, "", "attempts")]
            public int AutomaticRetryLimit = 5;
            [WebSetting("Update check method",
                "Which method AMP should use to check for application updates, by either comparing the build timestamps, or by comparing the build ID from the application manifest.")]
            public UpdateCheckMethod UpdateCheckMethod = UpdateCheckMethod.ByBuildID;
            [WebSetting("Beta Password",
                "The password to be used for participating in betas via SteamCMD if required.", false, "", "Password")]
            [StoreEncrypted(true)]
            public string SteamCMDBetaPassword = "";
            [WebSetting("Steam Username",
                "Pre-supplied username for SteamCMD. Must not have Steam Guard enabled.", false, "", "Password")]
            [StoreEncrypted(false)]
            [RequiresFeatures(LicenceFeatures.Pro)]
            public string SteamUsername = "";
            [WebSetting("Steam Password",
                "Pre-supplied password for SteamCMD", false, "", "UserPassword")]
            [StoreEncrypted(false)]
            [RequiresFeatures(LicenceFeatures.Pro)]
            public string SteamPassword = "";
            [WebSetting("Show download speed in bits",
                "If enabled, download speeds will be shown in bits per second instead of bytes.")]
            public bool ShowDownloadSpeedInBits = true;
        }
        /// <summary>
        /// The members take the values 0 and 1 in declaration order, so inserting a member before
        /// ByBuildID changes its underlying value.
        /// </summary>
        public enum UpdateCheckMethod
        {
            [EnumDisplayName("By Timestamp")]
            ByTimestamp,
            [EnumDisplayName("By Build ID")]
            ByBuildID
        }
        public SteamCMDSettings()
        {
        }
        public SteamWorkshopSettings SteamWorkshop = new SteamWorkshopSettings();
        /// <summary>
        /// Both sections are created inline, so neither field is null after construction.
        /// </summary>
        public SteamCMDUpdateSettings SteamUpdateSettings = new SteamCMDUpdateSettings();
    }
}
