/*
 * Plain data record: chest key, request id, kind, epoch and deadline.
 */
namespace CyriBex.Inventory;

public sealed class ChestCustodyQuestion
{
    public long ChestUser;
    public uint ChestObject;
    public long Id;
    public ReqKind Kind;
    public long Epoch;
    public double Deadline;
}
