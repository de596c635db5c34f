/*
 * Keeps the receipts one peer owes for chest takes in a list, each keyed by chest user, chest
 * object, id, world and player. Owe adds an entry once, and Stage followed by Written makes a
 * player's entries sendable after a save. WaitForSave puts one entry back to waiting. ChestGone
 * and Written remove entries whose chest is gone once they are sendable. The Sendable lists feed
 * sending, and Drop removes single entries.
 */
using System; using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Inventory
{
    // Owned answers for one peer. Items stage while held, become sendable after
    // Save, and leave when acknowledged.
    public sealed class AckLedger
    {
        /// <summary>
        /// ChestAckRules.MayRequest uses these as its limits, and Owe bounds zero-id entries by
        /// MaxPending.
        /// </summary>
        public const int MaxOwed = 8192, MaxPending = 512;
        readonly List<Item> _items = new List<Item>();
        public int Count { get { return _items.Count; } }
        public IEnumerable<Item> For(long player, long world) { return _items.Where(i => i.PlayerId == player && i.World == world); }
        public IEnumerable<Item> Items { get { return _items; } }
        public void Owe(long chestUser, uint chestObject, long id, long world, long playerId = 0, bool prompt = false, bool seen = false)
        {
            // An exact match on all five keys is ignored, so repeats do not grow the list.
            if (_items.Any(i => i.ChestUser == chestUser && i.ChestObject == chestObject && i.Id == id && i.World == world && i.PlayerId == playerId)) return;
            // Zero-id entries are bounded: the oldest from another world
            // leaves first, otherwise the oldest of all.
            if (id == 0) while (_items.Count(i => i.Id == 0) >= MaxPending)
            {
                // Entries from another world are evicted before any from this one; within each
                // group the earliest added goes first.
                var oldest = _items.FirstOrDefault(i => i.Id == 0 && i.World != world) ?? _items.First(i => i.Id == 0);
                _items.Remove(oldest);
            }
            // Only positive ids can start out sendable or seen; zero ids wait for Written.
            _items.Add(new Item { ChestUser = chestUser, ChestObject = chestObject, Id = id, World = world, PlayerId = playerId, Sendable = prompt && id > 0, Seen = seen && id > 0 });
        }
        public void Stage(long playerId = 0) { foreach (var i in _items) if (i.PlayerId == playerId) i.Staged = true; }
        /// <summary>
        /// Only entries staged before this call become sendable, so an entry owed after Stage waits
        /// for the next save. Gone entries leave once they are sendable.
        /// </summary>
        public void Written(long playerId = 0) { foreach (var i in _items) if (i.PlayerId == playerId && i.Staged) i.Sendable = i.Confirmed = true; _items.RemoveAll(i => i.Gone && i.Sendable); }
        /// <summary>
        /// True if any entry, of any player, still waits for a save.
        /// </summary>
        public bool AnyUnwritten { get { return _items.Any(i => !i.Sendable); } }
        public void WaitForSave(long world, long player, long user, uint chest, long id)
        {
            // All five keys must match. Matching entries lose their staging and must go through
            // Stage and Written again.
            foreach (var i in _items.Where(x => x.World == world && x.PlayerId == player && x.ChestUser == user && x.ChestObject == chest && x.Id == id))
                i.Sendable = i.Staged = i.Confirmed = false;
        }
        public int Unconfirmed { get { return _items.Count(i => !i.Sendable); } }
        /// <summary>
        /// Zero ids are never returned per chest, even when sendable.
        /// </summary>
        public List<Item> SendableFor(long chestUser, uint chestObject) { return _items.Where(i => i.Sendable && i.Id > 0 && i.ChestUser == chestUser && i.ChestObject == chestObject).ToList(); }
        public List<Item> Sendable() { return _items.Where(i => i.Sendable).ToList(); }
        /// <summary>
        /// Gone entries that are not yet sendable stay until Written clears them.
        /// </summary>
        public void ChestGone(long user, uint obj, long world) { foreach (var i in _items.Where(x => x.Id > 0 && x.ChestUser == user && x.ChestObject == obj && x.World == world)) i.Gone = true; _items.RemoveAll(i => i.Gone && i.Sendable); }
        public void Drop(Item item) { _items.Remove(item); }
        /// <summary>
        /// Entries of other players, or in the next method other worlds, are dropped at once
        /// whatever their state.
        /// </summary>
        public void DropPlayersOtherThan(long player) { _items.RemoveAll(i => i.PlayerId != player); }
        public void DropWorldsOtherThan(long world) { _items.RemoveAll(i => i.World != world); }
        public sealed class Item { public long ChestUser, World, PlayerId; public uint ChestObject; public long Id; public bool Staged, Sendable, Confirmed, Gone, Seen; public double SentAt, LastSent; }
    }
}
