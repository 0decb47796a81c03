/*
 * STAND-IN support: the one folder that holds every stand-in's settings and state. It is named by
 * the IXVEVO_STUB_HOME environment variable (default: ixvevo-stubs in the temp folder); its
 * settings.json holds the settings that README.md lists.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public static class StubHome
    {
        public static string Folder
        {
            get
            {
                var folder = Environment.GetEnvironmentVariable("IXVEVO_STUB_HOME");
                folder = string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "ixvevo-stubs") : folder;
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        public static string PathOf(string fileName) => Path.Combine(Folder, fileName);

        public static JObject Settings
        {
            get
            {
                var file = PathOf("settings.json");
                return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : new JObject();
            }
        }

        public static T Setting<T>(string name)
        {
            var token = Settings[name];
            return token == null || token.Type == JTokenType.Null ? default(T) : token.ToObject<T>();
        }

        public static void SaveSetting(string name, JToken value)
        {
            var settings = Settings;
            settings[name] = value;
            File.WriteAllText(PathOf("settings.json"), settings.ToString());
        }
    }
}
