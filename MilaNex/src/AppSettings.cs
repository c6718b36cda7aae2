using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MilaNex.Core;
namespace MilaNex {
    /// <summary>The window's own settings (language, theme, last profile, log card) as key=value lines beside profiles.ini.</summary>
    internal class AppSettings {
        public static string FilePath => Path.Combine(Path.GetDirectoryName(ProfileStore.FilePath), "settings.ini");
        // Keys match without regard to case, as ProfileStore's do.
        readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public static AppSettings Load() {
            var s = new AppSettings();
            if (!File.Exists(FilePath)) return s;
            foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                var eq = raw.IndexOf('=');
                // Lines without a key are skipped; a later line for the same key wins.
                if (eq > 0) s._values[raw.Substring(0, eq).Trim()] = raw.Substring(eq + 1).Trim();
            }
            return s;
        }
        public string Get(string key, string def) => _values.TryGetValue(key, out var v) ? v : def;
        public bool GetBool(string key, bool def) =>
            _values.TryGetValue(key, out var v) ? v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase) : def;
        public void Set(string key, string value) => _values[key] = value ?? "";
        public void Set(string key, bool value) => _values[key] = value ? "1" : "0";
        public void Save() {
            var b = new StringBuilder();
            foreach (var kv in _values) b.AppendLine(kv.Key + "=" + kv.Value);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, b.ToString(), new UTF8Encoding(false));
        }
    }
}
