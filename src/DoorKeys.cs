/*
 * Replaces the stock keyed-door use by the local player with a request and reply over two routed
 * RPCs. The Interact and UseItem prefixes call Start, which either opens an already unlocked door
 * at once or records one Pending request and sends a fresh ticket to the door's ZDO owner. On the
 * owner, Receive checks the request and OpenFirst toggles the door and writes the ticket into the
 * ZDO. The reply, or Tick finding that ticket in the ZDO, runs Complete, which spends the key.
 * _rpc and _pending are the shared state, and Clear resets both.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;

/* Keyed doors, decided once per use. A keyed use by the local player gets a
   nonzero ticket and asks the door's owner to open it. The owner checks the
   requesting player, opens the door and stores the ticket in the ZDO. The
   key is spent when the reply (or the stored ticket) confirms that unlock,
   once per ticket. A door whose stored ticket marks it unlocked opens
   without a key. Keyless doors and unsupported setups keep the stock path.
*/
namespace CyriBex.Inventory {
    internal static class DoorKeys {
        /// <summary>
        /// ZDO field for the ticket of the unlock that opened the door; 0, the GetLong default used
        /// throughout, means no ticket is stored.
        /// </summary>
        internal static readonly int UnlockKey =
            StringExtensionMethods.GetStableHashCode("cyribex.inventory.door.unlock");
        private const string RequestRpc = "CyriBex.Inventory.DoorUnlock.1";
        private const string ReplyRpc = "CyriBex.Inventory.DoorUnlocked.1";
        // Long enough for a round trip, short enough that a lost reply does
        // not block new requests for long.
        private const double RequestSeconds = 8.0;
        /// <summary>
        /// The routed RPC instance the two handlers are registered on. Active and CurrentPlayer
        /// compare it with ZRoutedRpc.instance, so a replaced network instance turns the keyed path
        /// off until Register runs again.
        /// </summary>
        private static ZRoutedRpc _rpc;
        /// <summary>
        /// The local player's one outstanding request. While it is set, Start sends no further
        /// request. Complete, Tick's expiry or Clear clears it.
        /// </summary>
        private static Pending _pending;

        /// <summary>
        /// The patches go in first, because Register may find no ZRoutedRpc yet; in that case the
        /// ZNet.Awake postfix registers the handlers later.
        /// </summary>
        internal static void Init() {
            var h = new Harmony("miteren.cyribex.inventory.doorkeys");
            LedgerTrack.Patch(h, "door keys");
            h.PatchAll(typeof(Patches));
            RoutedRpcGuard.Register(RequestRpc, ReplyRpc);
            Register();
            Ledger.Add("door unlock requests", Clear);
        }

        private static void Register() {
            var instance = ZRoutedRpc.instance;
            // Registering again on the same instance is skipped, so calls from both Init and the
            // ZNet.Awake postfix bind each handler once per instance.
            if (instance == null || instance == _rpc) return;
            // Handlers and any pending request tied to a previous instance are dropped before
            // binding to the new one.
            Clear();
            _rpc = instance;
            instance.Register<ZDOID, long, double>(
                RequestRpc, Receive);
            instance.Register<ZDOID, long, bool>(
                ReplyRpc, Complete);
        }

        /// <summary>
        /// Removes both handlers under the stable hash of their names, which is how m_functions is
        /// keyed here. It also forgets the pending request, which can no longer be answered.
        /// </summary>
        private static void Clear() {
            _rpc?.m_functions.Remove(RequestRpc.GetStableHashCode());
            _rpc?.m_functions.Remove(ReplyRpc.GetStableHashCode());
            _rpc = null;
            _pending = null;
        }

        /// <summary>
        /// zdo is filled whenever the view is valid, even when the result is false. The result is
        /// true only for a keyed door with a ZDO, while the handlers sit on the current RPC
        /// instance and the server reports the inventory module as Present; otherwise callers keep
        /// the stock door code.
        /// </summary>
        private static bool Active(Door door, out ZDO zdo) {
            zdo = door.m_nview != null && door.m_nview.IsValid()
                ? door.m_nview.GetZDO() : null;
            return door.m_keyItem != null && zdo != null && _rpc != null &&
                   _rpc == ZRoutedRpc.instance &&
                   ModuleSetParity.ServerModule("inventory") ==
                       ModulePresence.Present;
        }

        /// <summary>
        /// Decides whether a request can be sent to the ZDO owner; false sends the caller back to
        /// the stock path.
        /// </summary>
        private static bool SupportedOwner(long owner) {
            // An unowned door has nobody to ask. On the server, a remote
            // owner must run this module too.
            if (owner == 0L) return false;
            var net = ZNet.instance;
            // Only the server checks the owner's peer. A client does not check the owner's module,
            // and an owner equal to the local id is this process itself.
            if (owner != _rpc.m_id && net.IsServer()) {
                var peer = net.GetPeer(owner);
                if (ModuleSetParity.ClientModule(peer?.m_rpc, "inventory") ==
                    ModulePresence.Unsupported) return false;
            }
            return true;
        }

        private static string KeyName(Door door) {
            return door.m_keyItem.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Returns the first item with the given shared name, a world level at least the game's
        /// current one and a positive stack, or null.
        /// </summary>
        private static ItemDrop.ItemData FindKey(
            global::Inventory inventory, string name) {
            return inventory.GetAllItems().Find(item =>
                item.m_shared.m_name == name &&
                item.m_worldLevel >= Game.m_worldLevel &&
                item.m_stack > 0);
        }

        /// <summary>
        /// LimitNativeUse also swaps this in for Inventory.RemoveItem(ItemData) inside
        /// Door.UseItem, so it takes the inventory first to match that instance call. A zero charge
        /// from DoorKeyRules removes nothing and returns false.
        /// </summary>
        internal static bool RemoveOne(
            global::Inventory inventory, ItemDrop.ItemData item) {
            int charge = DoorKeyRules.Charge(item.m_stack);
            return charge != 0 && inventory.RemoveItem(item, charge);
        }

        /// <summary>
        /// Returns true on every branch, and the prefixes pass that on as the use result even when
        /// a request is only sent or nothing happens. countStat is true from Interact and false
        /// from UseItem.
        /// </summary>
        private static bool Start(
            Door door, Player player, ZDO zdo, ItemDrop.ItemData item,
            bool countStat) {
            // Guard-stone denial and a request already in flight end here,
            // before any network write.
            if (door.m_checkGuardStone &&
                !PrivateArea.CheckAccess(door.transform.position, 0f,
                    true, false)) return true;
            // When DoorKeyRules says the stored ticket needs no key, the door opens here with no
            // request and no key spent. The opening direction points from the door to the player.
            if (!DoorKeyRules.RequiresKey(zdo.GetLong(UnlockKey, 0L))) {
                // CountDoor reads the state before Open, so a closed door (state 0) is counted as
                // opened.
                if (countStat) CountDoor(zdo);
                door.Open((player.transform.position - door.transform.position)
                    .normalized);
                return true;
            }
            // Tick first settles an old request: it completes it if its ticket is already in the
            // ZDO, or drops it once expired. Only a live request blocks here.
            Tick();
            if (_pending != null) return true;

            long owner = zdo.GetOwner();
            long ticket;
            // Ticket 0 means no ticket in the ZDO and Receive rejects it, so the draw from the
            // first eight bytes of a GUID repeats until it is nonzero.
            do {
                ticket = BitConverter.ToInt64(
                    Guid.NewGuid().ToByteArray(), 0);
            } while (ticket == 0L);
            // The deadline travels with the request. The owner rejects the request once the
            // deadline has passed, and Tick drops the pending entry two seconds after it.
            var until = ZNet.instance.GetTimeSeconds() + RequestSeconds;
            _pending = new Pending {
                Door = door, DoorId = zdo.m_uid, Player = player, Key = item,
                Owner = owner, Ticket = ticket, Until = until,
                CountStat = countStat
            };
            // The request goes to the ZDO owner at request time, and Complete accepts a reply only
            // from that same owner.
            _rpc.InvokeRoutedRPC(owner, RequestRpc,
                zdo.m_uid, ticket, until);
            return true;
        }

        /// <summary>
        /// Runs on the receiving process for every request, including one the local player sends to
        /// itself when it owns the door.
        /// </summary>
        private static void Receive(
            long sender, ZDOID id, long ticket, double until) {
            if (sender == 0L || ticket == 0L) return;
            double now = ZNet.instance.GetTimeSeconds();
            // The deadline must lie between now and now plus RequestSeconds plus two seconds. The
            // negated form also rejects NaN. Example: at now 100, a deadline of 111 is refused and
            // 109 passes.
            if (!(until >= now) || !(until <= now + RequestSeconds + 2.0)) return;
            var instance = ZNetScene.instance?.FindInstance(id);
            var door = instance != null
                ? instance.GetComponent<Door>() : null;
            // accepted is false when the door is not loaded here, not active, or not owned by this
            // process. Otherwise it is what DoorKeyRules.TryOpen returns from the stored ticket,
            // the door state and OpenFirst as callback. Every request that got past the checks
            // above gets a reply.
            bool accepted = door != null && Active(door, out var zdo) &&
                            door.m_nview.IsOwner() && DoorKeyRules.TryOpen(
                                zdo.GetLong(UnlockKey, 0L),
                                zdo.GetInt(ZDOVars.s_state, 0),
                                () => OpenFirst(door, zdo, sender, ticket));
            // The reply tells the requester whether its ticket was accepted.
            _rpc.InvokeRoutedRPC(
                sender, ReplyRpc, id, ticket, accepted);
        }

        /// <summary>
        /// Opens the door for the requesting player and records the ticket; false means no ticket
        /// was recorded.
        /// </summary>
        private static bool OpenFirst(
            Door door, ZDO zdo, long sender, long ticket) {
            var actor = Actor(sender);
            // The reach allowance is the player's interact distance plus the door's hover offset
            // plus two. With a distance of 5 and an offset of 0.5, an eye point 7.6 away is
            // refused. A guarded door also needs ChestShare.WardAt to allow the player's id.
            if (actor == null || actor.IsDead() || !door.CanInteract() ||
                Vector3.Distance(actor.GetEyePoint(),
                    door.transform.position) >
                    actor.m_maxInteractDistance + door.m_hoverOffset + 2f ||
                (door.m_checkGuardStone &&
                 !ChestShare.WardAt(door.transform.position,
                     actor.GetPlayerID()))) return false;
            // When the owner is also the requester, the request must still be this process's
            // pending one and its key must still be held. A key lost in the meantime stops the
            // open.
            if (actor == Player.m_localPlayer && (_pending == null ||
                _pending.Ticket != ticket ||
                !_pending.Player.GetInventory().ContainsItem(
                    _pending.Key) || _pending.Key.m_stack <= 0)) return false;
            // inFront is true when the player stands on the side opposite the door's forward axis,
            // where the dot product is negative.
            bool inFront = Vector3.Dot(door.transform.forward,
                actor.transform.position - door.transform.position) < 0f;
            door.RPC_UseDoor(sender, inFront);
            // RPC_UseDoor toggles the door. If it ended closed (state 0), no ticket is stored and
            // the request counts as refused.
            if (zdo.GetInt(ZDOVars.s_state, 0) == 0) return false;
            // The stored ticket marks the door unlocked for later uses. It also lets the
            // requester's Tick confirm the unlock if the reply is lost.
            zdo.Set(UnlockKey, ticket);
            return true;
        }

        /// <summary>
        /// Resolves the sender's Player, or null when no player can be tied to that sender.
        /// </summary>
        private static Player Actor(long sender) {
            if (sender == _rpc.m_id) return Player.m_localPlayer;
            var net = ZNet.instance;
            // The server resolves the sender through the peer's character instance and refuses
            // peers that are not ready or lack the module. A client can only search the players it
            // has loaded.
            if (net.IsServer()) {
                var peer = net.GetPeer(sender);
                if (peer == null || !peer.IsReady() ||
                    ModuleSetParity.ClientModule(peer.m_rpc, "inventory") ==
                        ModulePresence.Unsupported) return null;
                var host = ZNetScene.instance.FindInstance(
                    peer.m_characterID);
                var remotePlayer = host != null
                    ? host.GetComponent<Player>() : null;
                return remotePlayer != null && OwnedBy(remotePlayer, sender)
                    ? remotePlayer : null;
            }
            // Off the server, look for the sender's player among the known
            // players.
            return Player.GetAllPlayers().Find(
                player => OwnedBy(player, sender));
        }

        /// <summary>
        /// A player belongs to the sender when its valid view's ZDO is owned by that sender id.
        /// </summary>
        private static bool OwnedBy(Player player, long sender) {
            return player != null && player.m_nview.IsValid() &&
                   player.m_nview.GetZDO().GetOwner() == sender;
        }

        private static void CountDoor(ZDO zdo) {
            Game.instance.IncrementPlayerStat(
                zdo.GetInt(ZDOVars.s_state, 0) == 0
                    ? PlayerStatType.DoorsOpened
                    : PlayerStatType.DoorsClosed, 1);
        }

        /// <summary>
        /// Reply handler on the requester. Tick also calls it with the pending entry's own values
        /// when the ticket appears in the door's ZDO.
        /// </summary>
        private static void Complete(
            long sender, ZDOID id, long ticket, bool accepted) {
            const string usingKey = "$msg_door_usingkey";
            var pending = _pending;
            // A reply is taken only if the ticket, owner and door id all match the pending entry.
            // Anything else is ignored, including a late reply after Tick has already completed
            // the request.
            if (pending == null || pending.Ticket != ticket ||
                pending.Owner != sender || pending.DoorId != id) return;
            // _pending is cleared before the result is checked, so a refusal ends the request too
            // and a second confirmation of the same ticket finds nothing.
            _pending = null;
            if (!accepted || !CurrentPlayer(pending)) return;
            var inventory = pending.Player.GetInventory();
            // Spend the requested key while it is still held; otherwise any
            // matching key.
            var spend = inventory.ContainsItem(pending.Key) &&
                        pending.Key.m_stack > 0
                ? pending.Key
                : FindKey(inventory, pending.Key.m_shared.m_name);
            // When no key can be spent, no stat or message follows, and the door is not closed
            // again.
            if (spend == null || !RemoveOne(inventory, spend)) return;
            // Only requests started by Interact count a stat, because UseItem passes false.
            if (pending.CountStat) {
                Game.instance.IncrementPlayerStat(
                    PlayerStatType.DoorsOpened, 1);
            }
            // The message names the key that was actually spent.
            pending.Player.Message(
                MessageHud.MessageType.Center,
                Localization.instance.Localize(usingKey,
                    spend.m_shared.m_name));
        }

        /// <summary>
        /// A pending entry belongs to this session only while the RPC instance is unchanged and its
        /// player is still the local player.
        /// </summary>
        private static bool CurrentPlayer(Pending pending) {
            return _rpc == ZRoutedRpc.instance && pending.Player != null &&
                   pending.Player == Player.m_localPlayer;
        }

        /// <summary>
        /// Start calls this before any new request. It completes a request confirmed through the
        /// ZDO or expires one that was not.
        /// </summary>
        internal static void Tick() {
            var pending = _pending;
            if (pending == null) return;
            // A changed local player or RPC instance drops the request without spending anything.
            if (!CurrentPlayer(pending)) {
                _pending = null;
                return;
            }
            var view = pending.Door != null ? pending.Door.m_nview : null;
            // If the door's ZDO carries exactly this ticket, it counts as an accepted reply from
            // the owner.
            if (view != null && view.IsValid() &&
                view.GetZDO().m_uid == pending.DoorId &&
                view.GetZDO().GetLong(UnlockKey, 0L) == pending.Ticket) {
                Complete(pending.Owner, pending.DoorId, pending.Ticket, true);
                return;
            }
            // Without a confirmation the request expires after a grace
            // period and nothing is spent.
            if (ZNet.instance.GetTimeSeconds() > pending.Until + 2.0)
                _pending = null;
        }

        /// <summary>
        /// LetUnlockedDoorsClose swaps this in for the m_keyItem load inside Door.CanInteract. It
        /// returns null, so stock code treats the door as keyless, when the stored ticket unlocks
        /// it and the keyed path is active; otherwise it returns the real key item.
        /// </summary>
        private static ItemDrop ClosingKey(Door door) {
            return door.m_keyItem != null && door.m_nview.IsValid() &&
                   !DoorKeyRules.RequiresKey(door.m_nview.GetZDO()
                       .GetLong(UnlockKey, 0L)) &&
                   Active(door, out _) ? null : door.m_keyItem;
        }

        /// <summary>
        /// State of one outstanding request. DoorId keeps the ZDO id for matching replies even if
        /// the Door reference is destroyed.
        /// </summary>
        private sealed class Pending {
            internal Door Door;
            internal ZDOID DoorId;
            internal Player Player;
            internal ItemDrop.ItemData Key;
            internal long Owner;
            internal long Ticket;
            internal double Until;
            internal bool CountStat;
        }

        /* Keyed uses by the local player go through a ticketed request;
           everything else keeps the stock path. Stock key removal takes
           DoorKeyRules' charge, and a door unlocked by a ticket can be
           closed without its key. */
        private static class Patches {
            /// <summary>
            /// A new ZNet brings a new routed RPC instance, so the handlers are registered again
            /// here.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "Awake")]
            private static void NetworkReady() { Register(); }

            [HarmonyPrefix, HarmonyPatch(typeof(Door), "Interact")]
            private static bool Interact(
                Door __instance, Humanoid character, bool hold, bool __runOriginal,
                ref bool __result) {
                // When another prefix has already skipped the original, this one skips it too.
                if (!__runOriginal) return false;
                Player player;
                ZDO zdo;
                // Hold uses, other characters, inactive doors, unsupported owners and doors that
                // refuse interaction all return true to the stock Interact.
                if (hold || (player = character as Player) == null ||
                    player != Player.m_localPlayer ||
                    !Active(__instance, out zdo) ||
                    !SupportedOwner(zdo.GetOwner()) ||
                    !__instance.CanInteract()) return true;
                var item = FindKey(player.GetInventory(), KeyName(__instance));
                long presented = zdo.GetLong(UnlockKey, 0L);
                // Without a matching key, a still locked door is left to stock code. An unlocked
                // door goes on with a null key, which Start's unlocked branch never reads.
                if (item == null && DoorKeyRules.RequiresKey(presented))
                    return true;
                __result = Start(
                    __instance, player, zdo, item, true);
                return false;
            }

            /// <summary>
            /// Offering the door's own key item routes the use through Start; other items and
            /// non-local users keep the stock UseItem.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(Door), "UseItem")]
            private static bool UseItem(
                Door __instance, Humanoid user, ItemDrop.ItemData item,
                bool __runOriginal, ref bool __result) {
                if (!__runOriginal) return false;
                Player player;
                ZDO zdo;
                if ((player = user as Player) == null ||
                    player != Player.m_localPlayer ||
                    !Active(__instance, out zdo) ||
                    !SupportedOwner(zdo.GetOwner())) return true;
                if (item.m_shared.m_name != KeyName(__instance) ||
                    !__instance.CanInteract()) return true;
                long presented = zdo.GetLong(UnlockKey, 0L);
                // On a locked door, a key that is empty or no longer in the inventory ends the use
                // here without running stock UseItem.
                if (DoorKeyRules.RequiresKey(presented) &&
                    (item.m_stack <= 0 ||
                     !player.GetInventory().ContainsItem(item)))
                    return false;
                __result = Start(
                    __instance, player, zdo, item, false);
                return false;
            }

            /// <summary>
            /// Swaps each Inventory.RemoveItem(ItemData) call in Door.UseItem for RemoveOne. Its
            /// static (Inventory, ItemData) signature takes the same operands from the stack and
            /// also returns bool.
            /// </summary>
            [HarmonyTranspiler, HarmonyPatch(typeof(Door), "UseItem")]
            private static IEnumerable<CodeInstruction> LimitNativeUse(
                IEnumerable<CodeInstruction> instructions) {
                var remove = AccessTools.Method(typeof(global::Inventory), "RemoveItem",
                    new[] { typeof(ItemDrop.ItemData) });
                var one = AccessTools.Method(typeof(DoorKeys), nameof(RemoveOne));
                foreach (var instruction in instructions) {
                    if (instruction.Calls(remove)) {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = one;
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Swaps each m_keyItem load in Door.CanInteract for a ClosingKey call. The Door
            /// reference that the field load would have consumed becomes the call's argument.
            /// </summary>
            [HarmonyTranspiler, HarmonyPatch(typeof(Door), "CanInteract")]
            private static IEnumerable<CodeInstruction> LetUnlockedDoorsClose(
                IEnumerable<CodeInstruction> instructions) {
                var key = AccessTools.Field(typeof(Door), "m_keyItem");
                var closing = AccessTools.Method(typeof(DoorKeys), nameof(ClosingKey));
                foreach (var instruction in instructions) {
                    if (instruction.LoadsField(key)) {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = closing;
                    }
                    yield return instruction;
                }
            }
        }
    }
}
