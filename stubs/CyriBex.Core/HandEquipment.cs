// Stands in for the core plug-in's hand equipment: which hand an item is held in, whether an item
// fits a hand beside another (one-handed weapons and torches may go to the off hand), equipping
// into a requested hand through the game's EquipItem, unequipping, and a scope while a player's
// equipment is restored (then equip checks do not refuse). Also the game-side equip checks.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    // A hand: None, the main (right) hand, the off (left) hand, or any (the game picks).
    public enum HandRole
    {
        None = 0,
        Main = 1,
        Off = 2,
        All = 3,
        Right = Main,
        RightHand = Main,
        Weapon = Main,
        Left = Off,
        LeftHand = Off,
        Offhand = Off,
        Automatic = All,
        Use = All,
    }

    // What a fit test is asked for; the stand-in judges them alike.
    public enum HandFitUse
    {
        Equipment,
        Equip = Equipment,
        Attack,
        Panel,
    }

    public readonly struct EquipmentState
    {
        public bool Equipped { get; }
        public HandRole Hand { get; }

        public EquipmentState(bool equipped, HandRole hand)
        {
            Equipped = equipped;
            Hand = hand;
        }
    }

    public readonly struct EquipResult
    {
        public bool Succeeded { get; }
        public bool Equipped { get; }
        public HandRole Hand { get; }
        public Exception Error { get; }

        public EquipResult(bool succeeded, bool equipped, HandRole hand, Exception error = null)
        {
            Succeeded = succeeded;
            Equipped = equipped;
            Hand = hand;
            Error = error;
        }
    }

    public sealed class HandEquipment
    {
        const string HandKey = "mw.equipment.hand";

        public static HandEquipment Current { get; } = new HandEquipment();

        readonly Dictionary<Player, int> _restoring = new Dictionary<Player, int>();

        // Whether off-hand weapons are on.
        public bool Enabled { get; set; } = true;

        public static HandRole ReadHand(ItemDrop.ItemData item, ItemDrop.ItemData main, ItemDrop.ItemData off, ItemDrop.ItemData hiddenMain, ItemDrop.ItemData hiddenOff) =>
            item == null ? HandRole.None
            : item == main || item == hiddenMain ? HandRole.Main
            : item == off || item == hiddenOff ? HandRole.Off
            : HandRole.None;

        public static HandRole ReadHand(Player player, ItemDrop.ItemData item) =>
            player == null ? HandRole.None : ReadHand(item, player.m_rightItem, player.m_leftItem, player.m_hiddenRightItem, player.m_hiddenLeftItem);

        public EquipmentState Read(Player player, ItemDrop.ItemData item) =>
            new EquipmentState(player != null && player.IsItemEquiped(item), ReadHand(player, item));

        // An item that may be held in either hand.
        public bool OffhandKind(ItemDrop.ItemData item) => Enabled && item != null
            && (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);

        // Whether item fits the role's hand with main in the main hand; eligible is the caller's
        // type test. The off hand also takes an off-hand kind beside a one-handed main item.
        public bool Fits(HandRole role, ItemDrop.ItemData main, ItemDrop.ItemData item, HandFitUse use, bool eligible)
        {
            if (role != HandRole.Off) return eligible;
            if (item == null) return false;
            return eligible || OffhandKind(item) && (main == null || main != item && !main.IsTwoHanded());
        }

        public bool IsRestoring(Player player) => player != null && _restoring.ContainsKey(player);

        public IDisposable Restoring(Player player) => new Scope(this, player);

        // Equips into the requested hand; All (or None) follows the item's hand mark, else the game picks.
        public EquipResult Equip(Player player, ItemDrop.ItemData item, HandRole role, bool triggerEquipEffects = true)
        {
            if (player == null || item == null) return new EquipResult(false, false, HandRole.None, new ArgumentNullException(player == null ? "player" : "item"));
            try
            {
                if (!IsRestoring(player) && EquipChecks.Current.Refusal(item, null) is string refusal)
                    return new EquipResult(false, player.IsItemEquiped(item), ReadHand(player, item), new InvalidOperationException(refusal));
                var hand = role == HandRole.Main || role == HandRole.Off ? role
                    : item.m_customData.TryGetValue(HandKey, out var mark) ? mark == "off" ? HandRole.Off : mark == "main" ? HandRole.Main : HandRole.All
                    : HandRole.All;
                if (player.IsItemEquiped(item) && hand != HandRole.All && ReadHand(player, item) != hand) player.UnequipItem(item, false);
                if (hand == HandRole.Off && OffhandKind(item) && Fits(HandRole.Off, player.m_rightItem, item, HandFitUse.Equip, false))
                {
                    player.UnequipItem(player.m_leftItem, triggerEquipEffects);
                    player.m_leftItem = item;
                    item.m_equipped = true;
                    player.SetupEquipment();
                }
                else if (!player.IsItemEquiped(item)) player.EquipItem(item, triggerEquipEffects);
                var state = Read(player, item);
                return new EquipResult(state.Equipped, state.Equipped, state.Hand);
            }
            catch (Exception e) { return new EquipResult(false, player.IsItemEquiped(item), ReadHand(player, item), e); }
        }

        public EquipResult Unequip(Player player, ItemDrop.ItemData item, bool triggerEquipEffects = true)
        {
            if (player == null || item == null) return new EquipResult(false, false, HandRole.None, new ArgumentNullException(player == null ? "player" : "item"));
            try
            {
                player.UnequipItem(item, triggerEquipEffects);
                bool equipped = player.IsItemEquiped(item);
                return new EquipResult(!equipped, equipped, ReadHand(player, item));
            }
            catch (Exception e) { return new EquipResult(false, player.IsItemEquiped(item), ReadHand(player, item), e); }
        }

        sealed class Scope : IDisposable
        {
            readonly HandEquipment _owner;
            Player _player;

            public Scope(HandEquipment owner, Player player)
            {
                _owner = owner;
                _player = player;
                if (player != null) owner._restoring[player] = owner._restoring.GetValueOrDefault(player) + 1;
            }

            public void Dispose()
            {
                if (_player == null) return;
                if (--_owner._restoring[_player] <= 0) _owner._restoring.Remove(_player);
                _player = null;
            }
        }
    }

    // The game's own limits on putting an item on, as the core reads them.
    public sealed class EquipChecks
    {
        public static EquipChecks Current { get; } = new EquipChecks();

        // Whether hand items may be put on while swimming.
        public bool SwimmingAllowed { get; set; }

        public bool IsBroken(ItemDrop.ItemData item) => item != null && item.m_shared.m_useDurability && item.m_durability <= 0f;

        // The text shown when item may not go on (in place of leaving, which comes off), or null.
        public string Refusal(ItemDrop.ItemData item, ItemDrop.ItemData leaving)
        {
            if (item == null) return null;
            if (IsBroken(item)) return Lang.T("core.equip.broken", "That item is broken");
            var player = Player.m_localPlayer;
            if (player != null && player.IsSwimming() && !player.IsOnGround() && !SwimmingAllowed && InHand(item))
                return Lang.T("core.equip.swimming", "Not while swimming");
            return null;
        }

        static bool InHand(ItemDrop.ItemData item) => item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeapon
            or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Torch or ItemDrop.ItemData.ItemType.Tool;
    }
}
