/*
 * Checks that a chest's network view, data object and inventory exist and that it is not loading.
 * It then tells ContainerAccess.Inspect whether this peer owns the chest or may use it, either as
 * a station on a dedicated server or as a living local player with access.
 */
namespace CyriBex.Inventory;

using CyriBex.Core;

internal static class ChestReadiness
{
    internal static bool Inspect(Container chest, bool station = false)
    {
        ZNetView v = chest?.m_nview;
        if (v == null || !v.IsValid() || v.GetZDO() == null ||
            chest.m_inventory == null || chest.m_loading) return false;
        Player player = Player.m_localPlayer;
        bool allowed = station && ZNet.instance != null &&
                ZNet.instance.IsDedicated() ||
            player != null && !player.IsDead() &&
                chest.CheckAccess(player.GetPlayerID()) &&
                (!chest.m_checkGuardStone ||
                    PrivateArea.CheckAccess(chest.transform.position,
                    0f, false, false));
        return ContainerAccess.Inspect(chest, v.IsOwner() | allowed);
    }
}
