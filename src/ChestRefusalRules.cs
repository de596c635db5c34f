/*
 * Names why a shared chest refused a move. ChestShare.MayRequest records how far its gate got
 * (ChestGateStage); WhyRefused then asks the rule for that stage, which maps the facts it checked to
 * one ChestRefusal. None means no cause was proven, and the toast keeps the historical sentence.
 * ChestRestoreWait is why a player still waits for the server's world save record.
 */
using CyriBex.Core;

namespace CyriBex.Inventory
{
    public enum ChestRefusal
    {
        None, SharingOff, NoChest, HandingOver, HandedBack, NotSequenced, NotServerOwned,
        RecordUnreadable, RecordUncertain,
        RestoreBroken, NoServer, ServerUnknown, RestoreWaiting,
        ChestFull, TooManyPending, OwnerBusy
    }

    /// <summary>
    /// The last check MayRequest reached: Shared (sharing, sequencing, owner), Record (the chest's
    /// ledger), ServerRecord (the world save record) and Room (capacity and outstanding moves).
    /// </summary>
    public enum ChestGateStage { None, Shared, Record, ServerRecord, Room }

    /// <summary>
    /// Ready: nothing to wait for. Broken: the world failed to load. NoServer: no server connection.
    /// ServerUnknown: the server's modules are not known yet. Asked: the record was asked for.
    /// </summary>
    public enum ChestRestoreWait { Ready, Broken, NoServer, ServerUnknown, Asked }

    public static class ChestRefusalRules
    {
        // Checked in the order MayRequest checks them, so the first failed fact names the cause.
        public static ChestRefusal Shared(bool enabled, bool chest, bool handing, bool handedBack, bool sequenced, bool serverOwned) =>
            !enabled ? ChestRefusal.SharingOff : !chest ? ChestRefusal.NoChest : handing ? ChestRefusal.HandingOver :
            handedBack ? ChestRefusal.HandedBack : !sequenced ? ChestRefusal.NotSequenced :
            !serverOwned ? ChestRefusal.NotServerOwned : ChestRefusal.None;

        public static ChestRefusal Record(bool readable, bool uncertainSaved, bool uncertainHere) =>
            !readable ? ChestRefusal.RecordUnreadable : uncertainSaved || uncertainHere ? ChestRefusal.RecordUncertain : ChestRefusal.None;

        public static ChestRefusal Restore(ChestRestoreWait wait)
        {
            switch (wait)
            {
                case ChestRestoreWait.Broken: return ChestRefusal.RestoreBroken;
                case ChestRestoreWait.NoServer: return ChestRefusal.NoServer;
                case ChestRestoreWait.ServerUnknown: return ChestRefusal.ServerUnknown;
                case ChestRestoreWait.Asked: return ChestRefusal.RestoreWaiting;
                default: return ChestRefusal.None;
            }
        }

        public static ChestRefusal Room(bool chestRoom, bool pendingRoom, bool ownerRoom) =>
            !chestRoom ? ChestRefusal.ChestFull : !pendingRoom ? ChestRefusal.TooManyPending :
            !ownerRoom ? ChestRefusal.OwnerBusy : ChestRefusal.None;

        /// <summary>
        /// The toast for a refusal. None and TooManyPending keep the historical sentence.
        /// </summary>
        public static string Words(ChestRefusal cause)
        {
            switch (cause)
            {
                case ChestRefusal.SharingOff: case ChestRefusal.NoChest: case ChestRefusal.NotSequenced: case ChestRefusal.NotServerOwned:
                    return Lang.T("inventory.chest_action_refused_not_shared", "Chest action refused: chest is not shared");
                case ChestRefusal.HandingOver: case ChestRefusal.HandedBack:
                    return Lang.T("inventory.chest_action_refused_changing_hands", "Chest action refused: chest is changing hands");
                case ChestRefusal.RecordUnreadable: case ChestRefusal.RecordUncertain:
                    return Lang.T("inventory.chest_action_refused_record", "Chest action refused: chest record is not settled");
                case ChestRefusal.RestoreBroken: case ChestRefusal.NoServer: case ChestRefusal.ServerUnknown: case ChestRefusal.RestoreWaiting:
                    return Lang.T("inventory.chest_action_refused_waiting_for_server", "Chest action refused: waiting for the server");
                case ChestRefusal.ChestFull:
                    return Lang.T("inventory.chest_action_refused_chest_busy", "Chest action refused: chest has too many moves");
                case ChestRefusal.OwnerBusy:
                    return Lang.T("inventory.chest_action_refused_owner_unavailable_or_unsupp", "Chest action refused: owner unavailable or unsupported");
                default:
                    return Lang.T("inventory.chest_action_refused_too_many_pending_transfers", "Chest action refused: too many pending transfers");
            }
        }

        public static string Line(ChestRefusal cause, string chest, string detail) =>
            "Shared chests: chest " + chest + " refused a move: " + cause + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")");

        public static string WaitLine(ChestRestoreWait wait, int asked, double waited) =>
            "Shared chests: chest moves wait for the server's world save record (" + wait + ", asked " + asked + " times, " +
            waited.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " s).";
    }
}
