/*
 * A key is set if the game says so, or if it is teleport-all while the setting is on.
 */
namespace CyriBex.Inventory
{
    public static class PortalItemRules
    {
        public static bool KeySet(bool gameSays, bool teleportAllKey, bool settingOn) =>
            gameSays || teleportAllKey && settingOn;
    }
}
