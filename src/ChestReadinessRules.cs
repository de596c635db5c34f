/*
 * Makes the core container claim rule available in this namespace by forwarding all four flags
 * unchanged.
 */
namespace CyriBex.Inventory;

public static class ChestReadinessRules
{
    public static bool MayClaim(bool hasOwner, bool inUse, bool moving,
        bool allowed)
    {
        return CyriBex.Core.ContainerAccessRules.MayClaim(
            hasOwner, inUse, moving, allowed);
    }
}
