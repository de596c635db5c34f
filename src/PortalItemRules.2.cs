namespace CyriBex.Inventory
{
    /// <summary>
    /// Whether portals take all items, as the game's global key read answers it, with the mod's
    /// setting added.
    /// </summary>
    public static class PortalItemRules
    {
        /// <summary>
        /// The game's own answer, or the teleport-all key asked while the setting ("Portals take
        /// all items") is on. It never says no where the game said yes.
        /// </summary>
        public static bool KeySet(bool gameSays, bool teleportAllKey, bool settingOn)
        {
            // Example: game says no, key is teleport-all, setting on gives true; any other key
            // with the game saying no stays false.
            return gameSays || (teleportAllKey && settingOn);
        }
    }
}
