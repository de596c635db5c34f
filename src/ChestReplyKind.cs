/*
 * Names the reply kinds ChestShare tests on a ChestReply. A reply that hands an item over answers
 * a take, so its kind is ReqKind.Take (kind 0).
 */
namespace CyriBex.Inventory
{
    public static class ChestReplyKind
    {
        public const ReqKind Item = ReqKind.Take;
    }
}
