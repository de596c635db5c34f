namespace CyriBex.Inventory
{
    /// <summary>
    /// What a slot press does, from the held modifier.
    /// </summary>
    public enum SlotModifier
    {
        Select,
        Split,
        Move,
        Drop
    }
}
