// Stands in for the core plug-in's hooks that a module fills for the others: the extra utility
// and trinket a player wears, the pickup range its gear gives, the auto-pickup state the HUD
// shows, and the cells a module keeps locked (which payments may not use).
using System;

namespace CyriBex.Core
{
    public static class ExtraEquipment
    {
        public static Func<Player, ItemDrop.ItemData> SecondUtility;
        public static Func<Player, ItemDrop.ItemData> SecondTrinket;
    }

    public static class WorldGearEffects
    {
        // A multiplier on the pickup range from what the player wears; null counts as 1.
        public static Func<Player, float> PickupRangeMultiplier;
    }

    public static class HudPickup
    {
        // Whether auto pickup runs, and its radius in metres; null shows no pickup state.
        public static Func<bool> StateSource;
        public static Func<float> RadiusSource;
    }

    public static class LockedSlots
    {
        public static Func<Inventory, Vector2i, bool> Check;
        public static Func<Inventory, int> EmptyForPayment;
        public static Func<Inventory, bool> HasAny;

        public static bool Holds(Inventory inventory, Vector2i cell) => inventory != null && Check != null && Check(inventory, cell);
    }

    // The weight a player may carry and still pick up: its own limit and what the core's sources add.
    public static class PickupWeight
    {
        public static float For(Player player) => player == null ? 0f : player.GetMaxCarryWeight() + StatSources.Total(Stat.CarryWeight, player);
    }

    // The one object the core's screen pieces hang under: a rect the size of the screen.
    public static class Root
    {
        static UnityEngine.GameObject _root;

        public static UnityEngine.Transform Transform
        {
            get
            {
                if (_root == null)
                {
                    _root = new UnityEngine.GameObject("CyriBex", typeof(UnityEngine.RectTransform));
                    ((UnityEngine.RectTransform)_root.transform).sizeDelta = new UnityEngine.Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height);
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                }
                return _root.transform;
            }
        }
    }
}
