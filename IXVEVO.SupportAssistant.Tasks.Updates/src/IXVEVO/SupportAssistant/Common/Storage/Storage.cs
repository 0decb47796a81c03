/*
 * Provides the app's storage helpers: named JSON setting containers in the per-user local state
 * folder, values of HKEY_LOCAL_MACHINE keys, and reads of files whose path may begin with
 * %programdata%. LocalSettings rewrites its whole file on each change: SetValue loads the
 * container, changes one entry and writes it back. This runs under a lock shared by every
 * container in the process. LocalSettingKeys and RegKeyPaths supply names these helpers are called
 * with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVEVO.SupportAssistant.Common.Storage
{
    public static class LocalSettingKeys
    {
        public const string HPSF_Path = "HPSF";
        /// <summary>
        /// The {0} keys are templates: formatting HPSF_UpdateAlert with X gives UpdateAlert_X, one
        /// setting per value.
        /// </summary>
        public const string HPSF_LastUpdateScanDate = "LastUpdateScanDate_{0}";
        public const string HPSF_LastUpdateStatusScanDate = "LastUpdateStatusScanDate_{0}";
        public const string HPSF_UpdateAlert = "UpdateAlert_{0}";
        public const string HPSF_UpdateProcess = "UpdateProcess";
        public const string HPSF_UpdateStateDate = "UpdateStateData";
    }

    /// <summary>
    /// A container of app settings, one JSON file in the local state folder. Each value keeps its
    /// type, so a stored int comes back as an int; storing null removes the value.
    /// </summary>
    public class LocalSettings
    {
        /// <summary>
        /// Static, so reads and writes of every container in this process are serialized, not only
        /// those of one instance.
        /// </summary>
        private static readonly object sync = new object();
        private readonly string file;

        public LocalSettings(string container)
        {
            file = Path.Combine(SharedCommon.LocalStatePath, container + ".json");
        }

        public object GetValue(string key)
        {
            lock (sync)
            {
                // The stored type's full name rebuilds the value: a saved 5 is kept as
                // System.Int32 and comes back as a boxed int. A missing key gives null.
                return Load().TryGetValue(key, out var stored) ? stored.Value.ToObject(Type.GetType(stored.Type)) : null;
            }
        }

        public void SetValue(string key, object value)
        {
            lock (sync)
            {
                var values = Load();
                // Because null removes the key, no entry is ever stored as null, and GetSetting's
                // ?? fallback covers keys that are absent.
                if (value == null) values.Remove(key);
                else values[key] = new StoredValue { Type = value.GetType().FullName, Value = JToken.FromObject(value) };
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                // Written aside and then swapped in, so a reader never sees a half-written file.
                File.WriteAllText(file + ".tmp", JsonConvert.SerializeObject(values, Formatting.Indented));
                // File.Replace needs an existing target, so the first write of a container moves
                // the temp file into place instead.
                if (File.Exists(file)) File.Replace(file + ".tmp", file, null);
                else File.Move(file + ".tmp", file);
            }
        }

        public static object GetSetting(string key, object defaultValue, string container) => new LocalSettings(container).GetValue(key) ?? defaultValue;

        public static void SaveSetting(string key, object value, string container) => new LocalSettings(container).SetValue(key, value);

        /// <summary>
        /// A container with no file reads as empty, so the first GetValue gives null and the first
        /// SetValue starts a new dictionary.
        /// </summary>
        private Dictionary<string, StoredValue> Load() =>
            File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, StoredValue>>(File.ReadAllText(file)) : new Dictionary<string, StoredValue>();

        private sealed class StoredValue
        {
            public string Type { get; set; }
            public JToken Value { get; set; }
        }
    }

    public static class RegKeyPaths
    {
        public const string HPHC_HKLM = @"SOFTWARE\IXVEVO\HPHC";
    }

    /// <summary>
    /// Values of one key under HKEY_LOCAL_MACHINE (64-bit view).
    /// </summary>
    public class RegistryStorage
    {
        private readonly string keyPath;

        public RegistryStorage(string keyPath)
        {
            this.keyPath = keyPath;
        }

        public object GetValue(string name)
        {
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.OpenSubKey(keyPath))
            {
                // A missing key or value gives null rather than an exception.
                return key?.GetValue(name);
            }
        }

        public void SetValue(string name, object value)
        {
            // Uses the 64-bit view whatever the bitness of the process; CreateSubKey opens the
            // key, or creates it when absent.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = baseKey.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }
    }

    /// <summary>
    /// A file named by a path that may start with %programdata% and use backslashes.
    /// </summary>
    public class FileSystemStorage
    {
        private readonly string path;

        public FileSystemStorage(string path)
        {
            // A regex replacement treats $ as a substitution marker, so each $ in the folder path
            // is doubled to stay literal, and the match ignores case. With ProgramData at
            // C:\ProgramData, %ProgramData%\IXVEVO\a.json becomes C:\ProgramData\IXVEVO\a.json; on
            // systems whose separator is /, the backslashes become /.
            this.path = Regex.Replace(path, "%programdata%", SharedCommon.ProgramDataPath.Replace("$", "$$"), RegexOptions.IgnoreCase)
                .Replace('\\', Path.DirectorySeparatorChar);
        }

        public Task<bool> CheckFileExistAsync() => Task.FromResult(File.Exists(path));

        public Task<string> ReadTextAsync() => Task.FromResult(File.ReadAllText(path));
    }
}
