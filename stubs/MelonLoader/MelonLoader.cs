// Stand-in for MelonLoader: mod base class, logger and a plain-text preferences file that persists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer, string name) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        MelonLogger.Instance logger;
        HarmonyLib.Harmony harmony;
        public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);
        public HarmonyLib.Harmony HarmonyInstance => harmony ??= new HarmonyLib.Harmony(GetType().Assembly.FullName);
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Output goes only to the console in this stub; MelonLoader also writes its log to a file.
        /// </summary>
        static void Write(string name, string text, bool warning) =>
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{name}] {(warning ? "[WARNING] " : "")}{text}");

        public class Instance
        {
            public Instance(string name) { Name = name; }
            public string Name { get; }
            public void Msg(string text) => Write(Name, text, false);
            public void Warning(string text) => Write(Name, text, true);
        }
    }

    public static class MelonPreferences
    {
        static readonly Dictionary<string, MelonPreferences_Category> categories = new();
        public static string FilePath { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            lock (categories)
            {
                if (categories.TryGetValue(identifier, out var existing)) return existing;
                var sections = ReadFile(out _);
                var category = new MelonPreferences_Category(identifier, sections.TryGetValue(identifier, out var saved) ? saved : new List<KeyValuePair<string, string>>());
                categories.Add(identifier, category);
                return category;
            }
        }

        internal static Dictionary<string, List<KeyValuePair<string, string>>> ReadFile(out List<string> order)
        {
            var sections = new Dictionary<string, List<KeyValuePair<string, string>>>();
            order = new List<string>();
            if (!File.Exists(FilePath)) return sections;
            List<KeyValuePair<string, string>> current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out current)) { current = new List<KeyValuePair<string, string>>(); sections.Add(name, current); order.Add(name); }
                    continue;
                }
                int eq = line.IndexOf('=');
                if (current == null || eq <= 0) continue;
                current.Add(new KeyValuePair<string, string>(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()));
            }
            return sections;
        }

        internal static void WriteSection(string identifier, List<KeyValuePair<string, string>> lines)
        {
            lock (categories)
            {
                var sections = ReadFile(out var order);
                if (!sections.ContainsKey(identifier)) order.Add(identifier);
                sections[identifier] = lines;
                var writer = new System.Text.StringBuilder();
                foreach (var name in order)
                {
                    if (writer.Length > 0) writer.AppendLine();
                    writer.Append('[').Append(name).AppendLine("]");
                    foreach (var pair in sections[name]) writer.Append(pair.Key).Append(" = ").AppendLine(pair.Value);
                }
                var folder = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
                File.WriteAllText(FilePath, writer.ToString());
            }
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }
        public string Identifier { get; }
        internal abstract string Format();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue, T value) : base(identifier) { DefaultValue = defaultValue; Value = value; }
        public T Value { get; set; }
        public T DefaultValue { get; set; }
        public void ResetToDefault() => Value = DefaultValue;

        internal override string Format()
        {
            object value = Value;
            return value switch
            {
                null => "",
                bool b => b ? "true" : "false",
                float f => f.ToString("R", CultureInfo.InvariantCulture),
                _ => Convert.ToString(value, CultureInfo.InvariantCulture),
            };
        }

        internal static bool TryParse(string text, out T value)
        {
            value = default;
            object parsed = null;
            var type = typeof(T);
            // Only bool, int and float are read back here; for any other T the saved text is
            // ignored and CreateEntry keeps the default, unlike MelonLoader, which loads saved
            // values of other types such as strings.
            if (type == typeof(bool)) { if (bool.TryParse(text, out var b)) parsed = b; }
            else if (type == typeof(int)) { if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) parsed = i; }
            else if (type == typeof(float)) { if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) parsed = f; }
            if (parsed == null) return false;
            value = (T)parsed;
            return true;
        }
    }

    public sealed class MelonPreferences_Category
    {
        readonly List<MelonPreferences_Entry> entries = new();
        readonly List<KeyValuePair<string, string>> saved;

        internal MelonPreferences_Category(string identifier, List<KeyValuePair<string, string>> saved) { Identifier = identifier; this.saved = saved; }
        public string Identifier { get; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            lock (entries)
            {
                var existing = entries.Find(e => e.Identifier == identifier);
                if (existing != null) return existing as MelonPreferences_Entry<T> ?? throw new InvalidOperationException($"Preference {Identifier}.{identifier} already exists with another type.");
                var value = default_value;
                var stored = saved.FindLast(p => p.Key == identifier);
                if (stored.Key != null && MelonPreferences_Entry<T>.TryParse(stored.Value, out var parsed)) value = parsed;
                var entry = new MelonPreferences_Entry<T>(identifier, default_value, value);
                entries.Add(entry);
                return entry;
            }
        }

        public void SaveToFile(bool printmsg = true)
        {
            var lines = new List<KeyValuePair<string, string>>();
            lock (entries)
            {
                foreach (var entry in entries) lines.Add(new KeyValuePair<string, string>(entry.Identifier, entry.Format()));
                // Keep values read from the file whose entries this run has not created (yet).
                lines.AddRange(saved.Where(p => !entries.Exists(e => e.Identifier == p.Key)));
            }
            MelonPreferences.WriteSection(Identifier, lines);
            if (printmsg) new MelonLogger.Instance("MelonPreferences").Msg($"Saved {Identifier} to {MelonPreferences.FilePath}");
        }
    }
}
