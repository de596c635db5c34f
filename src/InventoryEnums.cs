namespace CyriBex.Inventory
{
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

    /// <summary>
    /// The kind of a dedicated slot. The gear kinds come first, numbered 8 or below (SlotRules.Gear);
    /// each kind is one bit of an item's Kinds mask (SlotRules.Bit).
    /// </summary>
    public enum SlotKind
    {
        Head,
        Chest,
        Legs,
        Cape,
        Utility,
        Trinket,
        MainHand,
        OffHand,
        Backpack,
        Food,
        Mead,
        Ammo,
        Coin,
        Key,
        Shoulder,
        Cloak,
        Pack,
        ExtraBag,
        ExtraPack
    }

    /// <summary>What pressing a dedicated slot does (SlotRegistry.Action).</summary>
    public enum SlotAction
    {
        Equip,
        SelectAmmo,
        Use,
        Store
    }

    /// <summary>What a drop on a dedicated slot does (SlotRules.Drop).</summary>
    public enum SlotDrop
    {
        Refuse,
        Mark,
        Split,
        Merge,
        Swap
    }

    /// <summary>How a slot move ended (SlotMovement.Finish). Rejected is zero, so default(SlotMoveOutcome) is Rejected.</summary>
    public enum SlotMoveOutcome
    {
        Rejected,
        Complete,
        Partial
    }

    /// <summary>
    /// None is zero, so default(GearSlot) is None.
    /// </summary>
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

    /// <summary>
    /// The kind of a saved transfer (SavedTransfer.Kind, written as an int): 0 a take from a chest
    /// into the bag (a give to the player), 1 a put into a chest.
    /// </summary>
    public static class TransferKind
    {
        public const int ChestTake = 0, Give = ChestTake, ChestPut = 1;
    }
}
