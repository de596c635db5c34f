// Stands in for the core plug-in's settings: a page per module whose rows are bound to entries in
// the module's BepInEx config file, found again by "page.key". No server sends values here: every
// row holds its local value, and a row under a server policy counts as server-decided on a client.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace CyriBex.Core
{
    // Who decides a row's value in multiplayer; with no server here each only labels the row.
    public enum SettingPolicy
    {
        Local,
        Synced,
        AdminFallback,
        ServerSync,
        SharedBySpace,
        ClientLocal,
        LocalOnly,
        Required,
        Server,
        EffectOnEveryoneInServerMode,
        HostSync,
        ServerOnly,
        SharedWhenHosting,
        Personal,
    }

    // A bound row of any type: its value as text, and whether the settings page shows it.
    public abstract class SettingRow
    {
        internal Func<bool> Shown;
        internal SettingPolicy Policy;

        // Whether the server decides this row now: a row under a server policy on a client.
        public bool ServerInEffect => Policy is not (SettingPolicy.Local or SettingPolicy.ClientLocal or SettingPolicy.LocalOnly or SettingPolicy.Personal)
            && ZNet.instance != null && !ZNet.instance.IsServer();
        public abstract string Text { get; }
        public bool Visible => Shown == null || Shown();
    }

    public class Setting<T> : SettingRow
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

        public override string Text => _entry.GetSerializedValue();

        // Whether the row holds the server's value: here only on the server itself (or with no
        // network), as no server sends values to a client.
        public bool ServerHasValue => ZNet.instance == null || ZNet.instance.IsServer();

        // Sets the local value unless the server decides the row now.
        public bool TrySetLocal(T value, out string error)
        {
            error = ServerInEffect ? Lang.T("core.settings.server", "set by the server") : null;
            if (error != null) return false;
            Value = value;
            return true;
        }
    }

    // A row that binds a key action (registered with Keys) to the binding kept in the config file.
    public sealed class KeySetting : Setting<string>
    {
        public string Action { get; }
        // The row of the key grid the page shows this binding in, or null.
        internal string GridRow;

        internal KeySetting(ConfigEntry<string> entry, string action) : base(entry)
        {
            Action = action;
            Keys.Bind(action, entry.Value);
            Changed += delegate { Keys.Bind(action, Value); };
        }
    }

    // Keeps a choice row to one of its options; anything else falls back to the default.
    sealed class OneOf : AcceptableValueBase
    {
        readonly string[] _options;
        readonly string _fallback;
        public OneOf(string[] options, string fallback) { _options = options; _fallback = fallback; }
        public override object Clamp(object value) => _options.Contains(value as string) ? value : _fallback;
    }

    // Every page keeps its rows in the config file's one "Settings" section; the title is shown only.
    public sealed class SettingsPage
    {
        internal const string Section = "Settings";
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
            var entry = _config.Bind(Section, key, value, new ConfigDescription(label, new AcceptableValueRange<float>(min, max)));
            return Settings.Add(_id, key, new Setting<float>(entry) { Policy = policy });
        }

        public Setting<bool> Toggle(string key, string label, bool value, SettingPolicy policy = default, bool advanced = false)
        {
            var entry = _config.Bind(Section, key, value, new ConfigDescription(label));
            return Settings.Add(_id, key, new Setting<bool>(entry) { Policy = policy });
        }

        public Setting<bool> Toggle(string key, string label, bool value, bool advanced, SettingPolicy policy = default, bool restart = false) =>
            Toggle(key, label, value, policy, advanced);

        public Setting<string> Choice(string key, string label, string value, string[] options, SettingPolicy policy = default, bool advanced = false)
        {
            var entry = _config.Bind(Section, key, value, new ConfigDescription(label + " (" + string.Join(", ", options) + ")", new OneOf(options, value)));
            return Settings.Add(_id, key, new Setting<string>(entry) { Policy = policy });
        }

        public KeySetting Key(string key, string action, string label, bool advanced = false)
        {
            var entry = _config.Bind(Section, key, Keys.Default(action), new ConfigDescription(label));
            return Settings.Add(_id, key, new KeySetting(entry, action));
        }

        // Shows the row only while the parent row is shown and, by default, on; or while the
        // condition holds for the parent's value as text.
        public void Depends(SettingRow row, object parent, Func<string, bool> when = null)
        {
            if (row == null || parent is not SettingRow above) return;
            row.Shown = () => above.Visible && (when != null ? when(above.Text) : !string.Equals(above.Text, "false", StringComparison.OrdinalIgnoreCase));
        }

        public void KeyGrid(KeySetting row, string gridRow) => row.GridRow = gridRow;
    }

    public static class Settings
    {
        static readonly Dictionary<string, object> _rows = new Dictionary<string, object>();

        // Whether this player may change admin rows; with no server here the local player may.
        public static bool CanAdmin { get; set; } = true;

        // The settings screen's component while one is shown; the host shows none, so it stays null.
        public static UnityEngine.MonoBehaviour instance;

        public static SettingsPage Page(ConfigFile config, string id, string title)
            => new SettingsPage(config, id, title);

        // The row bound under "page.key", or null.
        public static object Find(string path) => _rows.TryGetValue(path, out var row) ? row : null;

        // Removes keys that earlier versions wrote from the pages' section of the config file.
        public static void DropRetired(ConfigFile config, params string[] keys)
        {
            foreach (var key in keys) config.Remove(new ConfigDefinition(SettingsPage.Section, key));
        }

        internal static T Add<T>(string page, string key, T row)
        {
            string path = page + "." + key;
            _rows[path] = row;
            Ledger.Add("setting " + path, delegate { _rows.Remove(path); });
            return row;
        }
    }
}
