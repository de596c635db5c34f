namespace CyriBex.Inventory
{
    /// <summary>
    /// None is zero, so default(GearSlot) is None.
    /// </summary>
    /// <summary>Where a chest label edit goes: through the open panel, straight to the chest, or nowhere.</summary>
    public enum LabelRoute
    {
        Panel,
        Direct,
        Refused
    }

    /// <summary>Where a utility item goes: the native slot, a swap with it, an extra slot, or nowhere.</summary>
    public enum Wear
    {
        Native,
        Swap,
        Extra,
        Refuse
    }

    public enum GearSlot
    {
        None,
        Head,
        Chest,
        Legs,
        Cape,
        Utility,
        Pack
    }

    /// <summary>
    /// Starts at 1, so default(GraveClaim), which is zero, matches no named member.
    /// </summary>
    public enum GraveClaim
    {
        Open = 1,
        TakeAll = 2,
        Stack = 3,
        Recover = 4
    }

    public enum GraveRegion
    {
        ActionBar,
        Bag,
        PackRows,
        Dedicated
    }

    public enum GraveYield
    {
        Wait,
        Release,
        Refuse
    }

    public enum HeaderIcon
    {
        Texts,
        Skills,
        Trophies,
        Achievements
    }

    public enum HeaderTarget
    {
        Native,
        HostTab,
        ColumnTab
    }
}
