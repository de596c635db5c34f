/*
 * The direct add and take guard that AddGuardPatches and the move patches call, which no other
 * part declared. On a client, a chest the server owns (sequenced or carrying the native mark) or
 * one being handed over is only a copy, so a direct add to it or take from it would not reach the
 * server: ChestAddGuardRules refuses it. Reading a record (an Inventory.Load the patches recorded)
 * and the safe insertion path are exempt. Each refusal toasts at most every MessageGap seconds and
 * is logged once, naming the first assembly on the stack that is not the game's or a library's.
 * Also AccessReturn, which ChestAccess.Return calls: a station hands unused units back to the chest.
 */
using System;
using System.Diagnostics;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory
{
    public static partial class ChestShare
    {
        private static double _takeTold = double.NegativeInfinity;

        /// <summary>
        /// True when the inventory belongs to a tracked chest whose contents this game only
        /// mirrors.
        /// </summary>
        private static bool ViewOnly(global::Inventory inventory)
        {
            if (inventory == null || ZNet.instance == null) return false;
            Container chest = Chests.FirstOrDefault(c => c != null && c.m_inventory == inventory);
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return false;
            ZDO zdo = chest.m_nview.GetZDO();
            return ChestAddGuardRules.ViewOnly(On(), ZNet.instance.IsServer(), Handing.ContainsKey(chest),
                zdo.GetOwner() == Server, Sequenced(zdo), zdo.GetLong(NativeHash) != 0);
        }

        private static bool RefusesAdd(global::Inventory inventory)
        {
            if (!ChestAddGuardRules.Refuses(ViewOnly(inventory), RecordLoads.Contains(inventory), InsertingSafely)) return false;
            Tell(ref _addTold, "chest-add-refused", true);
            return true;
        }

        private static bool RefusesTake(global::Inventory inventory)
        {
            if (!ChestAddGuardRules.Refuses(ViewOnly(inventory), false, InsertingSafely)) return false;
            Tell(ref _takeTold, "chest-take-refused", false);
            return true;
        }

        private static void Tell(ref double told, string key, bool add)
        {
            string caller = ChestAddGuardRules.Caller(new StackTrace().GetFrames()?
                .Select(f => f.GetMethod()?.DeclaringType?.Assembly.GetName().Name).Where(n => n != null));
            MwLog.WarnOnce(key, add ? ChestAddGuardRules.Line(caller) : ChestAddGuardRules.TakeLine(caller));
            if (!ChestAddGuardRules.Due(Now, told)) return;
            told = Now;
            ChestPanel.Toast(add ? ChestAddGuardRules.Words() : ChestAddGuardRules.TakeWords());
        }

        /// <summary>
        /// The Load finalizers end the record read here, whether Load finished or threw.
        /// </summary>
        private static void RecordRead(global::Inventory inventory, bool recorded)
        {
            if (recorded) RecordLoads.Remove(inventory);
        }

        private static void ForgetAddGuard()
        {
            RecordLoads.Clear();
            _addTold = _takeTold = double.NegativeInfinity;
        }

        /// <summary>
        /// Puts amount of a copy of item back into the chest for a station, as a StationReturn put.
        /// Units the chest refuses come back to the bag, as for any put. Returns the request id, or
        /// 0 when nothing was asked.
        /// </summary>
        internal static long AccessReturn(Container c, ItemDrop.ItemData item, int amount, ZDOID station)
        {
            if (!On()) return 0;
            var pl = Player.m_localPlayer;
            if (pl == null || pl.IsDead() || c == null || item == null || item.m_shared == null || item.m_shared.m_questItem ||
                amount <= 0 || amount > item.m_shared.m_maxStackSize || !MayRequest(c, ChestShareRules.StationReturn))
                return 0;
            var stack = item.Clone();
            stack.m_stack = amount;
            stack.m_equipped = false;
            Outgoing o;
            try
            {
                var copy = Unpack(Pack(stack));
                if (copy == null || !ChestOperationRules.RoundTrips(Key(stack), amount, Key(copy), copy.m_stack)) return 0;
                o = Prepare(c, pl, ReqKind.Put, stack, amount, new Vector2i(0, 0), null, ChestShareRules.StationReturn, station);
            }
            catch (Exception e) { MwLog.Debug("chest return not asked: " + e.GetType().Name); return 0; }
            Hold(o);
            Transmit(c, pl, o);
            return o.Id;
        }
    }
}
