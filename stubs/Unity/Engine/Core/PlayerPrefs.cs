// Stand-in for UnityEngine.PlayerPrefs (Unity engine): key/value settings kept in a file between runs
// ($WETANK_PREFS, else ~/.wetank/playerprefs.txt).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_values;
        static readonly object s_lock = new();

        /// <summary>The file the values are kept in.</summary>
        internal static string FilePath
        {
            get
            {
                // Values are kept in a UTF-8 text file at this path, with one tab-separated line
                // per key holding the name, the type letter and the value. Unity itself keeps
                // PlayerPrefs in per-platform storage, such as the Windows registry.
                var env = Environment.GetEnvironmentVariable("WETANK_PREFS");
                return string.IsNullOrEmpty(env)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".wetank", "playerprefs.txt")
                    : env;
            }
        }

        static Dictionary<string, object> Values
        {
            get
            {
                if (s_values == null)
                {
                    s_values = new Dictionary<string, object>();
                    Load();
                }
                return s_values;
            }
        }

        static void Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return;
                }
                foreach (var line in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    var parts = line.Split('\t');
                    if (parts.Length != 3)
                    {
                        continue;
                    }
                    var key = Unescape(parts[0]);
                    var inv = CultureInfo.InvariantCulture;
                    switch (parts[1])
                    {
                        case "i" when int.TryParse(parts[2], NumberStyles.Integer, inv, out var i): s_values[key] = i; break;
                        case "f" when float.TryParse(parts[2], NumberStyles.Float, inv, out var f): s_values[key] = f; break;
                        case "s": s_values[key] = Unescape(parts[2]); break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("PlayerPrefs: can't read " + FilePath + ": " + e.Message);
            }
        }

        public static void Save()
        {
            lock (s_lock)
            {
                if (s_values == null)
                {
                    return;
                }
                var sb = new StringBuilder();
                foreach (var kv in s_values)
                {
                    var (t, v) = kv.Value switch
                    {
                        int i => ("i", i.ToString(CultureInfo.InvariantCulture)),
                        float f => ("f", f.ToString("R", CultureInfo.InvariantCulture)),
                        _ => ("s", Escape((string)kv.Value)),
                    };
                    sb.Append(Escape(kv.Key)).Append('\t').Append(t).Append('\t').Append(v).Append('\n');
                }
                try
                {
                    var dir = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                    Directory.CreateDirectory(dir);
                    var tmp = FilePath + ".tmp";
                    File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                    File.Move(tmp, FilePath, true);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("PlayerPrefs: can't write " + FilePath + ": " + e.Message);
                }
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    char c = s[++i];
                    sb.Append(c switch { 't' => '\t', 'n' => '\n', 'r' => '\r', _ => c });
                }
                else
                {
                    sb.Append(s[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Set and Get take a lock, so any thread may call them here. Unity only allows PlayerPrefs
        /// calls from the main thread.
        /// </summary>
        static void Set(string key, object value)
        {
            lock (s_lock)
            {
                Values[key] = value;
            }
        }
        static T Get<T>(string key, T fallback)
        {
            lock (s_lock)
            {
                return Values.TryGetValue(key, out var v) && v is T t ? t : fallback;
            }
        }

        public static void SetInt(string key, int value) => Set(key, value);
        public static int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public static void SetFloat(string key, float value) => Set(key, value);
        public static float GetFloat(string key, float defaultValue = 0f) => Get(key, defaultValue);
        public static void SetString(string key, string value) => Set(key, value ?? "");
        public static string GetString(string key, string defaultValue = "") => Get(key, defaultValue);
        /// <summary>For tests: forgets the loaded values so the next access reads the file again.</summary>
        internal static void Reload()
        {
            lock (s_lock)
            {
                s_values = null;
            }
        }
    }
}
