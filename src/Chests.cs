/*
 * Lets the local player step between nearby chests from the open chest view. Move closes the
 * current container, asks the next eligible chest to open, and then waits for that chest's open
 * reply. Refresh builds the cycle order by sorting nearby chests on their sideways offset along a
 * right vector taken when the cycle starts, then on distance, then on object id. Static fields
 * link Move to the Harmony patches. The reply patch accepts only the current pending attempt, and
 * a granted reply marks the chest as ranged so UpdateContainer uses the registry range. Closing or
 * hiding the view resets the cycle, except for the close that Move itself performs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static class ChestEligibilityRules
    {
        public static bool Prefab(bool supported, bool hasPiece, bool hasDefaultLoot)
        {
            return supported && hasPiece && !hasDefaultLoot;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a chest that was shared before counts no matter
        /// what the other inputs are. Otherwise it needs both an eligible prefab and a non-zero
        /// creator: eligiblePrefab true, creator 0 and previouslyShared false gives false.
        /// </summary>
        public static bool Instance(bool eligiblePrefab, long creator, bool previouslyShared)
        {
            return previouslyShared || eligiblePrefab && creator != 0;
        }
    }

    public static class ChestDataRules
    {
        public const int MaxNear = 5;
        public const double ScanEvery = 1.0;

        /// <summary>
        /// The radius is clamped to 0..MaxNear. Each peer then scans a square of (2*near+1)²
        /// sectors around itself, and the set ensures visit runs at most once per sector across all
        /// peers. Example: peers (0,0) and (1,0), near 1, active always true. That is 9+9 cells
        /// with 6 shared, so visit runs 12 times and the method returns 12.
        /// </summary>
        public static int VisitSectors(IEnumerable<Tuple<int, int>> peers, int near,
                                       Func<int, int, int, int, bool> active,
                                       Action<int, int> visit)
        {
            near = Math.Max(0, Math.Min(MaxNear, near));
            var visited = new HashSet<Tuple<int, int>>();
            foreach (Tuple<int, int> peer in peers)
            for (int dx = peer.Item1 - near; dx <= peer.Item1 + near; dx++)
            for (int dy = peer.Item2 - near; dy <= peer.Item2 + near; dy++)
            {
                // A sector is added to the set only after active accepts it, because &&
                // short-circuits. A sector that active rejects for one peer can therefore still be
                // visited from another peer.
                if (!active(peer.Item1, peer.Item2, dx, dy) ||
                    !visited.Add(Tuple.Create(dx, dy))) continue;
                visit(dx, dy);
            }
            return visited.Count;
        }

        public static bool Unchanged(bool owns, bool uncertain, bool checkedBefore,
                                     uint checkedRevision, uint revision, bool loaded,
                                     uint loadedRevision, bool resize)
        {
            // Returns true only when every condition holds: owned, not uncertain, checked and
            // loaded at the current revision, and no resize. Any single mismatch returns false.
            return owns && !uncertain && checkedBefore && checkedRevision == revision &&
                   loaded && loadedRevision == revision && !resize;
        }

        public static void UnloadOutside<TId, TLoad>(IDictionary<TId, TLoad> loaded,
                                                     ISet<TId> active,
                                                     Action<TId, TLoad> unload)
        {
            // Stale keys are gathered first because removing from the dictionary while enumerating
            // its Keys would throw.
            var stale = new List<TId>();
            foreach (TId id in loaded.Keys)
                if (!active.Contains(id)) stale.Add(id);
            foreach (TId id in stale)
            {
                // The callback receives the value before the entry is removed.
                unload(id, loaded[id]);
                loaded.Remove(id);
            }
        }

        public static bool TryLoad<T>(byte[] items, Func<byte[], T> load,
                                      Func<T, byte[]> save, out T inventory) where T : class
        {
            inventory = null;
            // Null, empty or over-1048576-byte input is refused before load runs, and inventory
            // stays null.
            if (items == null || items.Length == 0 ||
                items.Length > 1048576) return false;
            try
            {
                T loaded = load(items);
                // The loaded value must save back to bytes that ChestPublicationRules.Same accepts
                // against the input. Any exception from load or save also ends in false.
                if (!ChestPublicationRules.Same(items, save(loaded))) return false;
                inventory = loaded;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class ChestCycleRules
    {
        /// <summary>
        /// Seconds Move waits for an open reply; Attempt.Until is set to now plus this.
        /// </summary>
        public const float ReplyWait = 5.0f;
        public const float LateReply = 30.0f;

        /// <summary>
        /// Refresh drops a reply entry only this long after its deadline. An attempt started at 100
        /// has Until 105 and is forgotten once now exceeds 135.
        /// </summary>
        public static bool Forgotten(float now, float until)
        {
            return now > until + LateReply;
        }

        public static bool Eligible(bool chest, bool access, bool ward, bool busy,
                                    bool shared, float distanceSquared, float range)
        {
            // A busy chest still qualifies when it is shared. The range test takes a squared
            // distance.
            return chest && access && ward && (!busy || shared) &&
                   ChestRangeRules.Within(distanceSquared, range);
        }

        public static bool AcceptReply(bool currentAttempt, bool sameView, bool visible,
                                       bool inReach, float now, float until)
        {
            // The deadline is inclusive: now equal to until is still accepted.
            return currentAttempt && sameView && visible && inReach && now <= until;
        }

        /// <summary>
        /// A negative current means the chest is not in the list, so the result is null. Steps
        /// 1..Count-1 move in direction and wrap, and adding Count keeps the index non-negative for
        /// direction -1. Example: Count 4, current 0, direction -1, step 1 gives (0-1+4)%4 = 3. The
        /// current entry itself is never returned, so a one-entry list yields null.
        /// </summary>
        public static T Neighbor<T>(IReadOnlyList<T> ordered, int current, int direction,
                                    Predicate<T> eligible) where T : class
        {
            if (current < 0) return null;
            for (int step = 1; step < ordered.Count; step++)
            {
                T candidate = ordered[(current + direction * step + ordered.Count) %
                                      ordered.Count];
                if (eligible(candidate)) return candidate;
            }
            return null;
        }
    }

    [HarmonyPatch]
    internal static class ChestCycle
    {
        /// <summary>
        /// One open request Move has issued: the InventoryGui it came from and the unscaled-time
        /// deadline for its reply.
        /// </summary>
        private sealed class Attempt
        {
            internal InventoryGui Gui;
            internal float Until;
        }

        /// <summary>
        /// _pending is the chest whose reply Move awaits; _ranged is the chest opened by cycling;
        /// _issuing is set only during Move's own Interact call, so ManualOpen can tell that call
        /// apart from a player's.
        /// </summary>
        private static Container _pending, _ranged, _issuing;
        private static Player _player;
        /// <summary>
        /// Captured on the first Refresh after a reset, these fix the ordering frame for the whole
        /// cycle, so moving the player or camera does not reshuffle the order.
        /// </summary>
        private static Vector3 _origin, _right;
        /// <summary>
        /// True only while Move closes the current container, so the Closed postfix leaves the
        /// cycle state intact.
        /// </summary>
        private static bool _switching;
        private static readonly List<Container> Nearby = new();
        /// <summary>
        /// Cached sort key per chest: sideways offset, squared distance from _origin, then object
        /// id, compared item by item. Entries persist until Reset, so a chest's place stays stable.
        /// </summary>
        private static readonly Dictionary<Container, (float, float, ZDOID)> Positions = new();
        /// <summary>
        /// Chests with a request in flight. Eligible skips them, and Reset leaves them in place so
        /// late replies are still recognised.
        /// </summary>
        private static readonly Dictionary<Container, Attempt> Replies = new();
        private static Container[] _ordered = Array.Empty<Container>();

        internal static void Init(SettingsPage page)
        {
            Keys.Register("inventory.previous_chest", "None", () => Move(-1), KeyScope.Inventory);
            Keys.Register("inventory.next_chest", "None", () => Move(1), KeyScope.Inventory);
            page.Key("previous_chest_key", "inventory.previous_chest", "Previous chest", true);
            page.Key("next_chest_key", "inventory.next_chest", "Next chest", true);

            Harmony harmony = new("miteren.cyribex.inventory.chestcycle");
            LedgerTrack.Patch(harmony, "inventory chest cycle");
            harmony.PatchAll(typeof(Patches));
            // The registered callback clears Replies as well as the state Reset clears.
            Ledger.Add("inventory chest cycle state", () =>
            {
                Reset();
                Replies.Clear();
            });
        }

        internal static bool IsRanged(Container chest)
        {
            return chest != null && chest == _ranged;
        }

        /// <summary>
        /// Replies is not cleared here. A reply arriving after a reset finds _pending null, so
        /// OpenReply skips the original open.
        /// </summary>
        private static void Reset()
        {
            _player = null;
            _ranged = null;
            _pending = null;
            Positions.Clear();
            _ordered = Array.Empty<Container>();
        }

        private static bool Valid(Container chest)
        {
            return chest != null && chest.m_nview != null && chest.m_nview.IsValid();
        }

        private static bool InReach(Container chest, Player player)
        {
            // Re-checks at reply time what Eligible checked when the cycle order was built:
            // access, ward and range, plus whether the player is alive and not teleporting.
            return Valid(chest) && player != null && !player.IsDead() && !player.IsTeleporting() &&
                   Access(chest) && Ward(chest) &&
                   ChestRangeRules.Within((chest.transform.position - player.transform.position).
                                              sqrMagnitude, ChestRegistry.Range);
        }

        private static bool Access(Container chest)
        {
            PlayerProfile profile = Game.instance?.GetPlayerProfile();
            // Without a player profile, access is denied.
            return profile != null && chest.CheckAccess(profile.GetPlayerID());
        }

        private static bool Ward(Container chest)
        {
            // The ward check applies only to chests flagged for it.
            return !chest.m_checkGuardStone ||
                   PrivateArea.CheckAccess(chest.transform.position, 0f, false, false);
        }

        private static bool Eligible(Container chest, Player player)
        {
            // Besides validity and the reply check, only Chest and Personal container kinds
            // pass.
            if (!Valid(chest) || Replies.ContainsKey(chest)) return false;
            ContainerKind kind = ChestPanel.Kind(chest);
            return ChestCycleRules.Eligible(
                kind == ContainerKind.Chest || kind == ContainerKind.Personal,
                Access(chest), Ward(chest), ContainerAccess.InUse(chest),
                ChestShare.ByRequest(chest), (chest.transform.position - player.transform.position).
                    sqrMagnitude, ChestRegistry.Range);
        }

        internal static void Refresh(Container current)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Valid(current)) return;
            // A changed player, including null after Reset, starts a new frame. Ordering is kept
            // until then.
            if (_player != player)
            {
                Reset();
                _player = player;
                _origin = player.transform.position;
                GameCamera camera = GameCamera.instance;
                _right = camera != null ? camera.transform.right : player.transform.right;
                // Flattened so a tilted camera does not let height affect the sideways offset.
                _right.y = 0f;
            }
            // Keys are copied because entries are removed in the loop. Destroyed chests and
            // attempts past Until plus LateReply are dropped.
            foreach (Container chest in new List<Container>(Replies.Keys))
                if (chest == null || ChestCycleRules.Forgotten(Time.unscaledTime, Replies[chest].Until))
                    Replies.Remove(chest);

            ChestRegistry.Near(player.transform.position, ChestRegistry.Range, Nearby);
            // The current chest is always added so IndexOf in Neighbor can find it.
            if (!Nearby.Contains(current)) Nearby.Add(current);
            foreach (Container chest in Nearby)
            {
                // An existing key is kept so a chest's place does not change within a cycle.
                if (!Valid(chest) || Positions.ContainsKey(chest)) continue;
                Vector3 delta = chest.transform.position - _origin;
                Positions.Add(chest, (Vector3.Dot(delta, _right), delta.sqrMagnitude,
                                      chest.m_nview.GetZDO().m_uid));
            }
            // The current chest stays in the order even if it is no longer eligible, because it
            // anchors the step to its neighbours.
            _ordered = Nearby
                .Where(chest => chest == current || Eligible(chest, player))
                .OrderBy(chest => Positions[chest]).ToArray();
        }

        internal static Container Neighbor(Container current, int direction)
        {
            // Eligibility was already applied in Refresh, so the predicate only screens out null.
            return ChestCycleRules.Neighbor(_ordered, Array.IndexOf(_ordered, current),
                                            direction, chest => chest != null);
        }

        internal static void Move(int direction)
        {
            if (!Layout3.ActionKeysAvailable || !ChestPanel.Shown) return;
            InventoryGui gui = InventoryGui.instance;
            Container current = gui.m_currentContainer;
            Player player = Player.m_localPlayer;
            // A pending attempt blocks further moves only until its deadline; after that the next
            // key press may issue a new request.
            if (player.IsDead() || player.IsTeleporting() ||
                (_pending != null && Replies.TryGetValue(_pending, out Attempt attempt) &&
                 Time.unscaledTime <= attempt.Until))
                return;
            Refresh(current);
            ChestPanel.RefreshArrows();
            Container next = Neighbor(current, direction);
            if (next == null) return;

            _switching = true;
            // The close runs with _switching set so the Closed postfix does not reset the cycle;
            // finally clears the flag even if closing throws.
            try { gui.CloseContainer(); }
            finally { _switching = false; }
            // If a container is still open after the close, no request is issued.
            if (gui.m_currentContainer != null) return;
            _ranged = null;
            _pending = next;
            // next is never current and Eligible excludes chests already in Replies, so Add does
            // not meet a duplicate key.
            Replies.Add(next, new Attempt { Gui = gui, Until = Time.unscaledTime + ChestCycleRules.ReplyWait });
            try
            {
                _issuing = next;
                next.Interact(player, false, false);
            }
            finally { _issuing = null; }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Container), "Interact")]
            [HarmonyPrefix]
            private static void ManualOpen(Container __instance, bool hold)
            {
                // A non-hold Interact that Move did not issue cancels any tracked attempt for that
                // chest. The vanilla reply then runs untouched as a manual open.
                if (!hold && __instance != _issuing && Replies.Remove(__instance) && _pending == __instance)
                    _pending = null;
            }

            [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static bool OpenReply(Container __instance, bool granted, bool __runOriginal = true)
            {
                // Running last, this sees whether another prefix already skipped the original, and
                // leaves replies for untracked chests alone.
                if (!__runOriginal || !Replies.TryGetValue(__instance, out Attempt attempt))
                    return __runOriginal;
                Replies.Remove(__instance);
                bool current = _pending == __instance;
                if (current) _pending = null;
                // The entry is removed first so each reply is handled once. A denial for the
                // current attempt runs the original, while a stale denial is swallowed.
                if (!granted) return current;

                InventoryGui gui = InventoryGui.instance;
                // A granted reply that fails any check returns false, which skips the original so
                // the chest does not open.
                if (!ChestCycleRules.AcceptReply(
                        current, gui != null && gui == attempt.Gui &&
                                 gui.m_currentContainer == null,
                        Layout3.ActionKeysAvailable,
                        ChestCycle.InReach(__instance, Player.m_localPlayer),
                        Time.unscaledTime,
                        attempt.Until)) return false;
                _ranged = __instance;
                return true;
            }

            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
            [HarmonyPrefix]
            private static void OtherOpen(InventoryGui __instance, Container container,
                                          bool __runOriginal = true)
            {
                Container current = __instance.m_currentContainer;
                // Opening a different container while a cycle is pending or active closes the
                // current one first. That close runs Closed outside a switch, so the cycle resets.
                if (__runOriginal && current != null && current != container &&
                    (_pending != null || IsRanged(current)))
                    __instance.CloseContainer();
            }


            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
            [HarmonyPostfix]
            private static void Closed()
            {
                if (!_switching) Reset();
            }

            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
            [HarmonyPostfix]
            private static void Hidden() { Reset(); }

            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
            [HarmonyPrefix]
            private static void UseCycleReach(InventoryGui __instance, out float? __state)
            {
                __state = null;
                if (!IsRanged(__instance.m_currentContainer)) return;
                __state = __instance.m_autoCloseDistance;
                __instance.m_autoCloseDistance = ChestRegistry.Range;
            }

            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
            [HarmonyFinalizer]
            private static void RestoreNativeReach(InventoryGui __instance, float? __state)
            {
                if (__state.HasValue) __instance.m_autoCloseDistance = __state.Value;
            }
        }
    }
}
