// Stands in for the core plug-in's world-save receipts: modules register a reader for their
// sources (by prefix); at world load the reader lists what each saved object delivered, a save
// commit adds what the reader prepares, and questions about receipts are answered from that
// record. No network here: a question goes to the world save on this machine, and its answer
// comes back at once.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class WorldSaveReceipts
    {
        public sealed class Reader
        {
            public string Prefix;
            public Func<ZDO, bool> Eligible;
            public Func<ZDO, bool> KeepTrailerProjected;
            public Func<IReadOnlyList<KeyValuePair<int, int>>, IReadOnlyList<KeyValuePair<int, long>>, IReadOnlyList<KeyValuePair<int, byte[]>>, IEnumerable<GraveCommitRules.Delivery>> Saved;
            public Func<ZDO, IEnumerable<GraveCommitRules.Delivery>> Loaded;
            public Action<long, long, string, string[]> Confirm;
            public Action BeginLoaded, EndLoaded;
            public Func<uint, IEnumerable<GraveCommitRules.Delivery>> Preparing;
            public Action<IEnumerable<GraveCommitRules.Delivery>> Committed;
            public Func<long, string, string[], long[], ReceiptState[]> Reconcile;
            public Action<long, long, string, string[], ReceiptState[]> Reconciled;
        }

        static readonly List<Reader> _readers = new List<Reader>();
        // The tokens the world save holds, by owner and source.
        static readonly Dictionary<(long, string), HashSet<string>> _durable = new Dictionary<(long, string), HashSet<string>>();

        static long World => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;

        static Reader For(string source) => source == null ? null : _readers.LastOrDefault(r => r.Prefix != null && source.StartsWith(r.Prefix, StringComparison.Ordinal));

        public static void Register(Reader reader)
        {
            _readers.Add(reader);
            Ledger.Add("world save receipts " + reader.Prefix, delegate { _readers.Remove(reader); });
        }

        static void Record(IEnumerable<GraveCommitRules.Delivery> deliveries)
        {
            foreach (var d in deliveries ?? Enumerable.Empty<GraveCommitRules.Delivery>())
            {
                if (d?.Source == null) continue;
                if (!_durable.TryGetValue((d.Owner, d.Source), out var tokens)) _durable[(d.Owner, d.Source)] = tokens = new HashSet<string>(StringComparer.Ordinal);
                if (d.Tokens != null) tokens.UnionWith(d.Tokens);
            }
        }

        // World load: each reader reads the eligible objects, and what they delivered is on record.
        public static void Load(IEnumerable<ZDO> zdos)
        {
            _durable.Clear();
            var all = zdos.ToList();
            foreach (var reader in _readers.ToArray())
            {
                reader.BeginLoaded?.Invoke();
                foreach (var zdo in all.Where(z => reader.Eligible == null || reader.Eligible(z)))
                    Record(reader.Loaded?.Invoke(zdo)?.ToArray());
                reader.EndLoaded?.Invoke();
            }
        }

        // A world save: it takes the next save number, each reader prepares its deliveries for that
        // attempt, they go on record, and the reader hears they are committed.
        public static void Commit()
        {
            uint attempt = SaveSystem.Next();
            foreach (var reader in _readers.ToArray())
            {
                var deliveries = reader.Preparing?.Invoke(attempt)?.ToArray() ?? Array.Empty<GraveCommitRules.Delivery>();
                Record(deliveries);
                reader.Committed?.Invoke(deliveries);
            }
        }

        // Asks the world save what became of tokens delivered by owner (epochs beside them); the
        // reader answers, and its answer comes back to Reconciled in batches of at most batch tokens.
        public static void ReconcileLoaded(long owner, string source, string[] tokens, long[] epochs, int batch = 0)
        {
            var reader = For(source);
            if (reader?.Reconcile == null || tokens == null) return;
            foreach (var (part, at) in Batches(tokens, batch))
            {
                var slice = epochs == null ? null : epochs.Skip(at).Take(part.Length).ToArray();
                var states = reader.Reconcile(owner, source, part, slice);
                if (states != null && states.Length == part.Length) reader.Reconciled?.Invoke(World, owner, source, part, states);
            }
        }

        // Asks whether the world save holds tokens; the ones it holds are confirmed to the reader.
        public static void Query(long owner, string source, string[] tokens, int batch = 0)
        {
            var reader = For(source);
            if (reader?.Confirm == null || tokens == null || !_durable.TryGetValue((owner, source), out var held)) return;
            foreach (var (part, _) in Batches(tokens, batch))
            {
                var found = part.Where(held.Contains).ToArray();
                if (found.Length > 0) reader.Confirm(World, owner, source, found);
            }
        }

        static IEnumerable<(string[], int)> Batches(string[] tokens, int batch)
        {
            int size = batch > 0 ? batch : Math.Max(1, tokens.Length);
            for (int at = 0; at < tokens.Length; at += size) yield return (tokens.Skip(at).Take(size).ToArray(), at);
        }
    }
}
