// Stand-in for MelonLoader: MelonMod with its Harmony instance, MelonLogger on the console, and
// MelonPreferences (categories of typed entries with change events) kept in
// UserData/MelonPreferences.cfg as TOML through Tomlet, as the real loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Preferences;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance;
        protected MelonMod() => HarmonyInstance = new(GetType().Assembly.GetName().Name);
        public virtual void OnInitializeMelon() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.WriteLine(txt);
        public static void Warning(string txt) => Console.WriteLine("[Warning] " + txt);
    }

    public class MelonEvent<T1, T2>
    {
        readonly List<Action<T1, T2>> _handlers = new();
        public void Subscribe(Action<T1, T2> handler) => _handlers.Add(handler);
        // As in MelonLoader, a failing handler is logged and the others still run.
        internal void Invoke(T1 a, T2 b)
        {
            foreach (var h in _handlers.ToArray())
                try { h(a, b); } catch (Exception e) { MelonLogger.Warning("OnEntryValueChanged: " + e.Message); }
        }
    }

    interface IEntry { TomlValue Toml { get; } void Load(TomlValue v); }

    public class MelonPreferences_Entry<T> : IEntry
    {
        T _value;
        internal MelonPreferences_Entry(T value) => _value = value;
        public readonly MelonEvent<T, T> OnEntryValueChanged = new();
        public T Value
        {
            get => _value;
            set { var old = _value; _value = value; if (!EqualityComparer<T>.Default.Equals(old, value)) OnEntryValueChanged.Invoke(old, value); }
        }
        TomlValue IEntry.Toml => TomlFile.ToToml(_value);
        void IEntry.Load(TomlValue v) { if (TomlFile.TryFrom(v, out T x)) Value = x; }
    }

    public class MelonPreferences_Category
    {
        internal readonly string Id;
        internal readonly Dictionary<string, IEntry> Entries = new();
        internal MelonPreferences_Category(string id) => Id = id;

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => Entries.GetValueOrDefault(identifier) as MelonPreferences_Entry<T>;

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.TryGetValue(identifier, out var old)) return (MelonPreferences_Entry<T>)old;
            var saved = MelonPreferences.Table(Id)?.Entries.GetValueOrDefault(identifier);
            var e = new MelonPreferences_Entry<T>(TomlFile.TryFrom(saved, out T x) ? x : default_value);
            Entries[identifier] = e;
            return e;
        }
    }

    public static class MelonPreferences
    {
        const string FilePath = "UserData/MelonPreferences.cfg";
        static readonly Dictionary<string, MelonPreferences_Category> Categories = new();
        // The file as last read or written, so values for entries not created yet are kept.
        static TomlDocument _saved = TomlDocument.CreateEmpty();

        internal static TomlTable Table(string category) => _saved.Entries.GetValueOrDefault(category) as TomlTable;

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            if (!Categories.TryGetValue(identifier, out var c)) Categories[identifier] = c = new(identifier);
            return c;
        }

        public static void Save()
        {
            foreach (var c in Categories.Values)
            {
                var table = Table(c.Id) ?? (TomlTable)(_saved.Entries[c.Id] = new TomlTable());
                foreach (var (key, e) in c.Entries)
                    if (e.Toml is { } v) table.Entries[key] = v; else table.Entries.Remove(key);
            }
            TomlFile.Write(FilePath, _saved);
        }

        public static void Load()
        {
            if (TomlFile.Read(FilePath) is not { } doc) return;
            _saved = doc;
            foreach (var c in Categories.Values)
                foreach (var (key, e) in c.Entries)
                    if (Table(c.Id)?.Entries.GetValueOrDefault(key) is { } v) e.Load(v);
        }

        // For the host's tests: forget everything, as a fresh process start would.
        internal static void Reset() { Categories.Clear(); _saved = TomlDocument.CreateEmpty(); }
    }
}

namespace MelonLoader.Preferences
{
    // The preferences file on disk and the conversions between entry values and TOML values.
    public static class TomlFile
    {
        // A player's typo in the file is reported, not thrown into the game.
        internal static TomlDocument Read(string path)
        {
            try { return File.Exists(path) ? new TomlParser().Parse(File.ReadAllText(path)) : null; }
            catch (Exception e) { MelonLogger.Warning($"{path} not loaded: {e.Message}"); return null; }
        }

        internal static void Write(string path, TomlDocument doc)
        {
            // Tomlet would write a small table inline; one [table] per category reads better.
            foreach (var t in doc.Entries.Values) if (t is TomlTable table) table.ForceNoInline = true;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, doc.SerializedValue);
        }

        // A float goes through its shortest text, so 0.1f is written as 0.1, not 0.10000000149011612.
        // TOML has no null (and Tomlet overflows its stack on one), so null is left out.
        internal static TomlValue ToToml(object v)
        {
            if (v is float f) v = double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            return v == null ? null : TomletMain.ValueFrom(v.GetType(), v);
        }

        // Tomlet reads a TOML integer into a float. A value it cannot convert is ignored.
        internal static bool TryFrom<T>(TomlValue v, out T value)
        {
            value = default;
            if (v == null) return false;
            try { value = TomletMain.To<T>(v); return true; } catch { return false; }
        }
    }
}
