// Stands in for the core plug-in's settings: a page per module whose rows are bound to entries in
// the module's BepInEx config file, found again by "page.key". Synced policies have no server to
// follow here, so every row holds its local value.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace CyriBex.Core
{
    public enum SettingPolicy
    {
        Local,
        Synced,
    }

    public class Setting<T>
    {
        readonly ConfigEntry<T> _entry;

        public event Action Changed;

        internal Setting(ConfigEntry<T> entry)
        {
            _entry = entry;
            _entry.SettingChanged += delegate { Changed?.Invoke(); };
        }

        public T Value
        {
            get => _entry.Value;
            set => _entry.Value = value;
        }
    }

    // A row that binds a key action (registered with Keys) to the binding kept in the config file.
    public sealed class KeySetting : Setting<string>
    {
        public string Action { get; }

        internal KeySetting(ConfigEntry<string> entry, string action) : base(entry)
        {
            Action = action;
            Keys.Bind(action, entry.Value);
            Changed += delegate { Keys.Bind(action, Value); };
        }
    }

    public sealed class SettingsPage
    {
        readonly ConfigFile _config;
        readonly string _id;

        public string Title { get; }

        internal SettingsPage(ConfigFile config, string id, string title)
        {
            _config = config;
            _id = id;
            Title = title;
        }

        public Setting<float> Slider(string key, string label, float value, float min, float max, float step, SettingPolicy policy = default, bool advanced = false)
        {
            var entry = _config.Bind(Title, key, value, new ConfigDescription(label, new AcceptableValueRange<float>(min, max)));
            return Settings.Add(_id, key, new Setting<float>(entry));
        }

        public KeySetting Key(string key, string action, string label, bool advanced)
        {
            var entry = _config.Bind(Title, key, Keys.Default(action), new ConfigDescription(label));
            return Settings.Add(_id, key, new KeySetting(entry, action));
        }
    }

    public static class Settings
    {
        static readonly Dictionary<string, object> _rows = new Dictionary<string, object>();

        public static SettingsPage Page(ConfigFile config, string id, string title) => new SettingsPage(config, id, title);

        // The row bound under "page.key", or null.
        public static object Find(string path) => _rows.TryGetValue(path, out var row) ? row : null;

        internal static T Add<T>(string page, string key, T row)
        {
            string path = page + "." + key;
            _rows[path] = row;
            Ledger.Add("setting " + path, delegate { _rows.Remove(path); });
            return row;
        }
    }
}
