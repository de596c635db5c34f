// Stands in for the core plug-in's death pieces: the signature item every player keeps on death
// (set by the host; none by default), the death card's hook naming what a module kept, and the
// core's patches that hand the game's death and grave take-back to the grave hooks a module sets
// in InventoryPersistence.
using System;
using System.Linq;
using HarmonyLib;

namespace CyriBex.Core
{
    public static class DeathItemRetention
    {
        public static string SignaturePrefab;

        public static int SignaturePrefabHash => string.IsNullOrEmpty(SignaturePrefab) ? 0 : SignaturePrefab.GetStableHashCode();

        public static bool AlwaysKeeps(ItemDrop.ItemData item) =>
            SignaturePrefabHash != 0 && item?.m_dropPrefab != null && item.m_dropPrefab.name.GetStableHashCode() == SignaturePrefabHash;
    }

    public static class DeathCard
    {
        // The line the death card shows for what the module kept; null shows none.
        public static Func<string> Kept;
    }

    static class GraveHooks
    {
        // Before anything else of the local player's death, each item that does not stay on the
        // body (the game's own test is the item being worn) is readied for the grave.
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void ReadyForGrave(Player __instance)
        {
            if (__instance != Player.m_localPlayer || InventoryPersistence.PrepareGraveItem == null) return;
            foreach (var item in __instance.GetInventory().GetAllItems().ToList())
                if (!(InventoryPersistence.KeepPhysicalOnDeath?.Invoke(item) ?? item.m_equipped))
                    InventoryPersistence.PrepareGraveItem(__instance, item);
        }

        // Everything of a grave moving into the local player's bag (take-all) goes through the
        // module's layout first; the game's move runs only when the layout took nothing.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveAll))]
        [HarmonyPrefix]
        static bool TakeGrave(Inventory __instance, Inventory fromInventory)
        {
            var player = Player.m_localPlayer;
            if (player == null || InventoryPersistence.TakeGraveLayout == null || __instance != player.GetInventory() ||
                !UnityEngine.Object.FindObjectsOfType<TombStone>().Any(t => t.GetComponent<Container>()?.GetInventory() == fromInventory))
                return true;
            return !InventoryPersistence.TakeGraveLayout(player, fromInventory);
        }
    }
}
