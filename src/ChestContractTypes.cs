namespace CyriBex.Inventory
{
    /// <summary>
    /// Names the container behind an IChestSource. No member is read yet.
    /// </summary>
    public interface IContainerIdentity
    {
    }

    /// <summary>
    /// One cell of a chest store, as IChestStore.Get takes it.
    /// </summary>
    public struct CellId
    {
    }

    /// <summary>
    /// The item that IChestStore.Get hands back for a cell.
    /// </summary>
    public sealed class InventoryItem
    {
    }
}
