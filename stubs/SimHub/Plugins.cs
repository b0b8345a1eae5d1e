// Stands in for the host's plug-in API (SimHub.Plugins), which no registry serves: only what the
// plug-in calls, so that it builds and its jobs run without the host.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using Newtonsoft.Json;

namespace SimHub.Plugins
{
    public class PluginManager
    {
        /// <summary>
        /// The host's game and plug-in properties by name; the host side fills it and formulas
        /// read their [name] values from it.
        /// </summary>
        public static readonly ConcurrentDictionary<string, object> Properties = new ConcurrentDictionary<string, object>();
    }

    public interface IPlugin
    {
        PluginManager PluginManager { get; set; }

        void Init(PluginManager pluginManager);

        void End(PluginManager pluginManager);
    }

    public interface IDataPlugin : IPlugin
    {
        void DataUpdate(PluginManager pluginManager, ref GameData data);
    }

    public interface IWPFSettings
    {
        Control GetWPFSettingsControl(PluginManager pluginManager);
    }

    public interface IWPFSettingsV2 : IWPFSettings
    {
        ImageSource PictureIcon { get; }

        string LeftMenuTitle { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginNameAttribute : Attribute
    {
        public PluginNameAttribute(string name) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAuthorAttribute : Attribute
    {
        public PluginAuthorAttribute(string author) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class PluginDescriptionAttribute : Attribute
    {
        public PluginDescriptionAttribute(string description) { }
    }

    /// <summary>
    /// Settings are kept as JSON, one file per key, in a Settings folder under the working
    /// directory.
    /// </summary>
    public static class PluginExtensions
    {
        public static T ReadCommonSettings<T>(this IPlugin plugin, string key, Func<T> makeDefault)
        {
            string path = SettingsPath(key);
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : makeDefault();
        }

        public static void SaveCommonSettings<T>(this IPlugin plugin, string key, T value)
        {
            string path = SettingsPath(key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.Indented));
        }

        private static string SettingsPath(string key)
        {
            return Path.Combine(Directory.GetCurrentDirectory(), "Settings", key + ".json");
        }
    }
}

namespace SimHub.Plugins.Styles
{
    public class SHButtonSecondary : Button
    {
    }
}

namespace SimHub.Logging
{
    public static class Current
    {
        public static void Info(string message) { Console.WriteLine("INFO  " + message); }

        public static void Warn(string message) { Console.WriteLine("WARN  " + message); }

        public static void Error(string message, Exception exception) { Console.WriteLine("ERROR " + message + ": " + exception); }
    }
}
