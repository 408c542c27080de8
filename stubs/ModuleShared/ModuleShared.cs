// Stand-in for AMP's plug-in SDK (ModuleShared): only the members this plug-in, its stand-in host and its tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace ModuleShared
{
    public abstract class AMPPlugin
    {
        public abstract void Init(out WebMethodsBase APIMethods);
        public abstract void PostInit();
        public virtual IEnumerable<SettingStore> SettingStores => Enumerable.Empty<SettingStore>();
        public virtual bool HasFrontendContent => false;
    }

    public class WebMethodsBase { }
    public class SettingStore { }
    public class SettingSectionStore { }

    public enum SupportedOS { Windows, Linux }
    public enum LicenceFeatures { Pro }

    public class WebSettingAttribute : Attribute
    {
        public WebSettingAttribute(string name, string description, bool hidden = false, string category = "", string inputType = "",
            string placeholder = "", bool required = false, string tag = "", string suffix = "") { }
    }

    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(bool encrypted) { }
    }

    public class RequiresFeaturesAttribute : Attribute
    {
        public RequiresFeaturesAttribute(LicenceFeatures features) { }
    }

    public class EnumDisplayNameAttribute : Attribute
    {
        public EnumDisplayNameAttribute(string name) { }
    }

    public class ScheduleableTaskAttribute : Attribute
    {
        public ScheduleableTaskAttribute(string description) { }
    }

    public class ScheduleableEventAttribute : Attribute
    {
        public ScheduleableEventAttribute(string description) { }
    }

    public static class Utilities
    {
        public static IEnumerable<T> EnumerableFrom<T>(params T[] items) => items;
    }

    public static class BinaryExtensions
    {
        public static void WriteUTF8NT(this BinaryWriter writer, string value)
        {
            writer.Write(Encoding.UTF8.GetBytes(value ?? ""));
            writer.Write((byte)0);
        }

        public static string ReadUTF8NT(this BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0)
                bytes.Add(b);
            return Encoding.UTF8.GetString(bytes.ToArray());
        }
    }

    public interface ILogger
    {
        void Info(string message);
        void WriteException(Exception exception);
    }

    public interface IConfigSerializer
    {
        T Load<T>(string name, bool create) where T : new();
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
    }

    public interface IRunningTask
    {
        void Update(int percent, string status);
        void End();
    }

    public interface IRunningTasksManager
    {
        IRunningTask CreateTask(string name);
    }

    public interface IApplicationWrapper { }

    // The feature a game module calls to install or update its app.
    public interface IAppUpdater
    {
        Task<bool> UpdateApp(string appId, string betaName);
    }

    public interface IFeatureManager
    {
        void RegisterFeature(object feature);
    }

    public interface IPluginMessagePusher
    {
        void Push(string message);
    }

    public interface IAMPInstanceInfo
    {
        bool IsShared { get; }
        string InstancePath { get; }
    }
}

namespace ModuleShared.Web
{
    public class JSONMethodAttribute : System.Attribute { }

    public class RequiresPermissionsAttribute : System.Attribute
    {
        public RequiresPermissionsAttribute(string[] permissions) { }
    }
}
