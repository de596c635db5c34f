// Stands in for the core plug-in's bulk tables: a module's table is a JSON array of objects in
// <config>/cyribex/<module>/<name>.json, each object read into a row by the module's reader.
// Rows that the reader refuses are skipped with a warning; a file past its bounds is not read.
// Register also takes a reader as a plain method group: its row type is then taken where the
// result is assigned to a BulkTable<T>. No table travels between peers here: the rows are the
// server's only where this peer is the server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyriBex.Core
{
    public delegate bool BulkRowReader<T>(Dictionary<string, object> fields, out T row, out string error);

    public sealed class BulkTableBounds
    {
        public int MaxBytes { get; }
        public int MaxRows { get; }
        public int MaxText { get; }
        public int MaxDepth { get; }

        public BulkTableBounds(int maxBytes, int maxRows, int maxText, int maxDepth)
        {
            MaxBytes = maxBytes;
            MaxRows = maxRows;
            MaxText = maxText;
            MaxDepth = maxDepth;
        }
    }

    public interface IBulkTable
    {
        void Reload();
    }

    public sealed class BulkTable<T> : IBulkTable, IDisposable
    {
        readonly BulkRowReader<T> _read;
        readonly BulkTableBounds _bounds;

        public string Path { get; }
        public IReadOnlyList<T> Rows { get; private set; }
        public bool FromServer => ZNet.instance == null || ZNet.instance.IsServer();
        public event Action Changed;

        internal BulkTable(string path, BulkRowReader<T> read, BulkTableBounds bounds)
        {
            Path = path;
            _read = read;
            _bounds = bounds;
            Rows = Load();
        }

        // Reads the file again and fires Changed when it now holds other rows.
        public void Reload()
        {
            var rows = Load();
            if (rows.SequenceEqual(Rows)) return;
            Rows = rows;
            Changed?.Invoke();
        }

        List<T> Load()
        {
            var rows = new List<T>();
            if (!File.Exists(Path)) return rows;
            if (new FileInfo(Path).Length > _bounds.MaxBytes) throw new InvalidDataException(Path + " is larger than " + _bounds.MaxBytes + " bytes");
            var settings = new JsonSerializerSettings { MaxDepth = _bounds.MaxDepth };
            var array = JsonConvert.DeserializeObject<JArray>(File.ReadAllText(Path), settings) ?? new JArray();
            foreach (var item in array)
            {
                if (rows.Count >= _bounds.MaxRows) { MwLog.Warn(Path + ": rows past " + _bounds.MaxRows + " are left out"); break; }
                if (item is not JObject fields) { MwLog.Warn(Path + ": a row is not an object"); continue; }
                var values = fields.Properties().ToDictionary(p => p.Name, p => p.Value is JValue v ? v.Value : (object)p.Value.ToString());
                if (values.Values.OfType<string>().Any(s => s.Length > _bounds.MaxText)) { MwLog.Warn(Path + ": a row holds text past " + _bounds.MaxText); continue; }
                if (_read(values, out var row, out var error)) rows.Add(row);
                else MwLog.Warn(Path + ": row " + (rows.Count + 1) + " left out: " + error);
            }
            return rows;
        }

        public void Dispose() => BulkTables.Forget(this);

        public static implicit operator BulkTable<T>(BulkTableRequest request) =>
            BulkTables.Register(request.Module, request.Name, request.Read.Method.CreateDelegate<BulkRowReader<T>>(request.Read.Target), request.Bounds);
    }

    // A table asked for with a reader whose row type is not yet named.
    public sealed record BulkTableRequest(string Module, string Name, Delegate Read, BulkTableBounds Bounds);

    public static class BulkTables
    {
        static readonly List<IBulkTable> _tables = new List<IBulkTable>();

        public static BulkTable<T> Register<T>(string module, string name, BulkRowReader<T> read, BulkTableBounds bounds)
        {
            var path = System.IO.Path.Combine(Paths.ConfigPath, "cyribex", module, name + ".json");
            var table = new BulkTable<T>(path, read, bounds);
            _tables.Add(table);
            return table;
        }

        public static BulkTableRequest Register(string module, string name, Delegate read, BulkTableBounds bounds) =>
            new BulkTableRequest(module, name, read, bounds);

        // Reads every registered table again (the host's "reload" command).
        public static void ReloadAll()
        {
            foreach (var table in _tables.ToArray()) table.Reload();
        }

        internal static void Forget(IBulkTable table) => _tables.Remove(table);
    }

    // Reads checked values out of a row's fields.
    public static class BulkTableRules
    {
        public static bool TryText(Dictionary<string, object> fields, string key, int maxLength, out string text)
        {
            text = fields != null && fields.TryGetValue(key, out var value) ? value as string : null;
            return text != null && text.Length <= maxLength;
        }

        public static bool TryWhole(Dictionary<string, object> fields, string key, int min, int max, out int whole)
        {
            whole = 0;
            if (fields == null || !fields.TryGetValue(key, out var value) || value is not long number || number < min || number > max) return false;
            whole = (int)number;
            return true;
        }
    }
}
