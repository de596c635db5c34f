// Stands in for the core plug-in's HUD slot groups and their counts: how many food, mead and ammo
// boxes the HUD shows (each 1 to 5).
using System;

namespace CyriBex.Core
{
    public enum HudGroup
    {
        Food,
        Mead,
        Ammo,
    }

    public readonly struct SlotCounts
    {
        public static readonly SlotCounts Default = new SlotCounts(3, 3, 3);

        public int Food { get; }
        public int Mead { get; }
        public int Ammo { get; }

        public SlotCounts(int food, int mead, int ammo)
        {
            Food = Math.Clamp(food, 1, 5);
            Mead = Math.Clamp(mead, 1, 5);
            Ammo = Math.Clamp(ammo, 1, 5);
        }

        public int Count(HudGroup group) => group == HudGroup.Food ? Food : group == HudGroup.Mead ? Mead : Ammo;
    }
}
