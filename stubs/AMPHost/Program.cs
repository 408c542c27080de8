// Stand-in for the AMP instance that loads the plug-in: it does the host's part on a console and no more.
// It holds no licence, so settings that require a licence feature stay at their defaults.
using ModuleShared;
using ModuleShared.Web;
using Newtonsoft.Json;
using steamcmdplugin;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace AMPHost
{
    public class Host : ILogger, IConfigSerializer, IPlatformInfo, IRunningTasksManager, IApplicationWrapper, IFeatureManager, IPluginMessagePusher, IAMPInstanceInfo
    {
        private readonly Action<string> print;
        private readonly List<object> features = new List<object>();
        private readonly WebMethodsBase api;
        private readonly MethodInfo[] tasks;
        private readonly MethodInfo[] methods;

        public PluginMain Plugin { get; }
        public string InstancePath { get; }
        public bool IsShared => false;
        public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;

        public Host(string instancePath, Action<string> print)
        {
            InstancePath = instancePath;
            this.print = print;
            Plugin = new PluginMain(this, this, this, this, this, this, this, this);
            Plugin.Init(out api);
            Plugin.PostInit();

            foreach (EventInfo e in typeof(PluginMain).GetEvents().Where(e => e.IsDefined(typeof(ScheduleableEventAttribute))))
            {
                EventHandler raised = (sender, args) => print(e.Name + " raised");
                e.AddEventHandler(Plugin, Delegate.CreateDelegate(e.EventHandlerType, raised.Target, raised.Method));
            }
            tasks = typeof(PluginMain).GetMethods().Where(m => m.IsDefined(typeof(ScheduleableTaskAttribute))).ToArray();
            methods = api.GetType().GetMethods().Where(m => m.IsDefined(typeof(JSONMethodAttribute))).ToArray();
        }

        public static async Task Main(string[] args)
        {
            var host = new Host(Path.GetFullPath(args.Length > 0 ? args[0] : "."), Console.WriteLine);
            host.Help();
            using var input = new StreamReader(Console.OpenStandardInput());
            string line;
            while ((line = await input.ReadLineAsync()) != null && line.Trim() != "quit")
            {
                Task command = host.Execute(line);
                if (!line.TrimStart().StartsWith("update "))
                    await command;
            }
        }

        // One typed line: update <appid> [beta], a scheduled task's name, or an API method's name and arguments.
        public async Task Execute(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            MethodInfo task = tasks.FirstOrDefault(m => m.Name == words[0]);
            MethodInfo method = methods.FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Length == words.Length - 1);
            try
            {
                if (words[0] == "update" && words.Length is 2 or 3)
                {
                    bool ok = await features.OfType<IAppUpdater>().First().UpdateApp(words[1], words.ElementAtOrDefault(2));
                    print($"update {words[1]}: {(ok ? "succeeded" : "failed")}");
                }
                else if (task != null)
                {
                    await (Task)task.Invoke(Plugin, null);
                }
                else if (method != null)
                {
                    object result = method.Invoke(api, words.Skip(1).ToArray<object>());
                    if (result is Task pending)
                    {
                        await pending;
                        result = method.ReturnType.IsGenericType ? pending.GetType().GetProperty("Result").GetValue(pending) : null;
                    }
                    if (result != null)
                        print(result.ToString());
                }
                else
                {
                    print($"Unknown command or wrong number of arguments: {line}");
                    Help();
                }
            }
            catch (Exception e)
            {
                print($"{words[0]} failed: {e.GetBaseException().Message}");
            }
        }

        private void Help()
        {
            IEnumerable<string> commands = tasks.Select(m => m.Name)
                .Concat(methods.Select(m => m.Name + string.Concat(m.GetParameters().Select(p => $" <{p.Name}>"))));
            print("Commands: update <appid> [beta] | " + string.Join(" | ", commands) + " | quit");
        }

        public T Load<T>(string name, bool create) where T : new()
        {
            string file = Path.Combine(InstancePath, typeof(T).Name + ".json");
            T defaults = new T();
            T loaded = File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) : defaults;
            foreach (FieldInfo section in typeof(T).GetFields())
                foreach (FieldInfo setting in section.FieldType.GetFields().Where(f => f.IsDefined(typeof(RequiresFeaturesAttribute))))
                    setting.SetValue(section.GetValue(loaded), setting.GetValue(section.GetValue(defaults)));
            return loaded;
        }

        public void Info(string message) => print("[Info] " + message);
        public void WriteException(Exception exception) => print("[Error] " + exception);
        public void Push(string message) => print("[Message] " + message);
        public void RegisterFeature(object feature) => features.Add(feature);
        public IRunningTask CreateTask(string name) => new ConsoleTask(name, print);

        private class ConsoleTask : IRunningTask
        {
            private readonly string name;
            private readonly Action<string> print;

            public ConsoleTask(string name, Action<string> print)
            {
                this.name = name;
                this.print = print;
            }

            public void Update(int percent, string status) => print($"[Task] {name}: {percent}% {status}");
            public void End() => print($"[Task] {name}: done");
        }
    }
}
