// Stands in for the core plug-in's world-save receipts: modules register a reader for their
// sources (by prefix); at world load the reader lists what each saved object delivered, a save
// commit adds what the reader prepares, and questions about receipts are answered from that
// record. The world save is the server's: a client's question goes to the server as a routed call,
// and the answer comes back to the client the same way.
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

        const string AskRpc = "CyriBex.WorldSaveReceipts.Ask", AnswerRpc = "CyriBex.WorldSaveReceipts.Answer";
        static ZRoutedRpc _wired;

        // The question and answer calls, once for each routed-call instance.
        static void Wire()
        {
            var routed = ZRoutedRpc.instance;
            if (routed == null || routed == _wired) return;
            _wired = routed;
            routed.Register<ZPackage>(AskRpc, (sender, pkg) => Asked(sender, pkg));
            routed.Register<ZPackage>(AnswerRpc, (sender, pkg) => Answered(pkg));
        }

        static bool Client => ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null;

        // A question: reconcile (with epochs) or query, the owner, the source, the tokens and the batch size.
        static void Ask(bool reconcile, long owner, string source, string[] tokens, long[] epochs, int batch)
        {
            Wire();
            var pkg = new ZPackage();
            pkg.Write(reconcile); pkg.Write(owner); pkg.Write(source); pkg.Write(batch);
            Write(pkg, tokens);
            pkg.Write(epochs == null ? -1 : epochs.Length);
            foreach (var epoch in epochs ?? Array.Empty<long>()) pkg.Write(epoch);
            ZRoutedRpc.instance.InvokeRoutedRPC(AskRpc, pkg);
        }

        // The server answers from its world save, to the peer that asked.
        static void Asked(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            bool reconcile = pkg.ReadBool();
            long owner = pkg.ReadLong();
            string source = pkg.ReadString();
            int batch = pkg.ReadInt();
            var tokens = ReadTokens(pkg);
            int count = pkg.ReadInt();
            long[] epochs = count < 0 ? null : new long[count];
            for (int i = 0; i < count; i++) epochs[i] = pkg.ReadLong();
            Action<bool, long, long, string, string[], ReceiptState[]> answer = (reconciled, world, who, from, part, states) =>
            {
                var reply = new ZPackage();
                reply.Write(reconciled); reply.Write(world); reply.Write(who); reply.Write(from);
                Write(reply, part);
                foreach (var state in states ?? Array.Empty<ReceiptState>()) reply.Write((int)state);
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, reply);
            };
            if (reconcile) Reconcile(owner, source, tokens, epochs, batch, (world, who, from, part, states) => answer(true, world, who, from, part, states));
            else Confirm(owner, source, tokens, batch, (world, who, from, part) => answer(false, world, who, from, part, null));
        }

        // The client hands the server's answer to its reader.
        static void Answered(ZPackage pkg)
        {
            bool reconciled = pkg.ReadBool();
            long world = pkg.ReadLong(), owner = pkg.ReadLong();
            string source = pkg.ReadString();
            var tokens = ReadTokens(pkg);
            var reader = For(source);
            if (!reconciled) { reader?.Confirm?.Invoke(world, owner, source, tokens); return; }
            var states = tokens.Select(_ => (ReceiptState)pkg.ReadInt()).ToArray();
            reader?.Reconciled?.Invoke(world, owner, source, tokens, states);
        }

        static void Write(ZPackage pkg, string[] tokens)
        {
            pkg.Write(tokens.Length);
            foreach (var token in tokens) pkg.Write(token);
        }

        static string[] ReadTokens(ZPackage pkg)
        {
            var tokens = new string[pkg.ReadInt()];
            for (int i = 0; i < tokens.Length; i++) tokens[i] = pkg.ReadString();
            return tokens;
        }

        public static void Register(Reader reader)
        {
            Wire();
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
            if (tokens == null) return;
            if (Client) Ask(true, owner, source, tokens, epochs, batch);
            else Reconcile(owner, source, tokens, epochs, batch, For(source)?.Reconciled);
        }

        static void Reconcile(long owner, string source, string[] tokens, long[] epochs, int batch, Action<long, long, string, string[], ReceiptState[]> reconciled)
        {
            var reader = For(source);
            if (reader?.Reconcile == null) return;
            foreach (var (part, at) in Batches(tokens, batch))
            {
                var slice = epochs == null ? null : epochs.Skip(at).Take(part.Length).ToArray();
                var states = reader.Reconcile(owner, source, part, slice);
                if (states != null && states.Length == part.Length) reconciled?.Invoke(World, owner, source, part, states);
            }
        }

        // Asks whether the world save holds tokens; the ones it holds are confirmed to the reader.
        public static void Query(long owner, string source, string[] tokens, int batch = 0)
        {
            if (tokens == null) return;
            if (Client) Ask(false, owner, source, tokens, null, batch);
            else Confirm(owner, source, tokens, batch, For(source)?.Confirm);
        }

        static void Confirm(long owner, string source, string[] tokens, int batch, Action<long, long, string, string[]> confirm)
        {
            if (For(source)?.Confirm == null || !_durable.TryGetValue((owner, source), out var held)) return;
            foreach (var (part, _) in Batches(tokens, batch))
            {
                var found = part.Where(held.Contains).ToArray();
                if (found.Length > 0) confirm?.Invoke(World, owner, source, found);
            }
        }

        static IEnumerable<(string[], int)> Batches(string[] tokens, int batch)
        {
            int size = batch > 0 ? batch : Math.Max(1, tokens.Length);
            for (int at = 0; at < tokens.Length; at += size) yield return (tokens.Skip(at).Take(size).ToArray(), at);
        }
    }
}
