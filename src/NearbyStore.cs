/*
 * Runs the store, restock and tidy presses that move items between the local player and the chests
 * around them. Nearby gathers chests from ChestRegistry, filters them through Eligible and Usable,
 * and sorts them nearest first. Store, Restock and Tidy then move items directly for mode 1
 * chests, or through ChestAccess requests for mode 2 chests. Each press first calls AwaitNearby,
 * which can start the WaitForOwners coroutine and return true. That coroutine later calls the
 * press again, with the chests that never became ready held in _skipped for that one call. Init
 * must run first, because every entry point returns early while _ready is false; the cleanup it
 * registers with Ledger resets the shared state.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Inventory;

// Stores carried items into, and restocks carried stacks from, the chests in
// reach. Chests that first have to be asked for are waited on before the press
// goes ahead; those that do not become ready are skipped with a notice.
internal static class NearbyStore
{
    /// <summary>
    /// Gates every entry point and the availability properties; Init sets it and the Ledger cleanup
    /// clears it.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// Scratch list that ChestRegistry.Near fills; Nearby and AwaitNearby share it and clear it
    /// right after use, so one caller's results never reach the next.
    /// </summary>
    private static readonly List<Container> Reach = new();

    /// <summary>
    /// Unscaled time of the last availability recount; -1 makes the next RefreshAvailable recount.
    /// </summary>
    private static float _availableAt = -1f;
    /// <summary>
    /// Non-null only while WaitForOwners calls resume, so the resumed press treats the skipped
    /// chests as unusable and AwaitNearby does not start another wait.
    /// </summary>
    private static HashSet<Container> _skipped;
    /// <summary>
    /// Last line Describe logged, so an identical line is not logged again.
    /// </summary>
    private static string _lastDescribed;

    // How long restock requests that were sent count as outstanding.
    private const float Patience = 10f;
    /// <summary>
    /// Unscaled time after which every ticket in Asked is dropped as stale.
    /// </summary>
    private static float _askedUntil;
    /// <summary>
    /// Tickets from ChestAccess.TakeTo for restock requests that still count as open.
    /// </summary>
    private static readonly List<long> Asked = new();

    /// <summary>
    /// Registers the Ctrl+Q binding and its settings entry and subscribes to range changes. The
    /// Ledger cleanup undoes the subscription and resets the shared lists and fields, so a later
    /// Init starts clean.
    /// </summary>
    internal static void Init(SettingsPage page)
    {
        _ready = true;
        Keys.Register("inventory.store", "Ctrl+Q", Store);
        page.Key("store_key", "inventory.store", "Store nearby", false);
        SharedChestRange.Changed += RangeChanged;
        Ledger.Add("inventory store state", delegate
        {
            SharedChestRange.Changed -= RangeChanged;
            _ready = false;
            Reach.Clear();
            Asked.Clear();
            _lastDescribed = null;
            _waiting = null;
        });
    }

    // Chests that can take part: not private, within the network range
    // (per-chest opt-out applies) and open to this player.
    private static bool Eligible(Container c, Player p)
    {
        // Every condition must hold: a valid network view, not part of a ship or wagon, not
        // private, not a grave, and marked as used for crafting.
        if (
            c != null
            && c.m_nview != null
            && c.m_nview.IsValid()
            && c.GetComponentInParent<Ship>() == null
            && c.GetComponentInParent<Vagon>() == null
            && c.m_privacy != Container.PrivacySetting.Private
            && c.GetComponent<TombStone>() == null
            && ChestPreferences.UsedForCrafting(c)
        )
        {
            // Squared distance, which ChestRangeRules.Within compares against the configured
            // range.
            var distance = (p.transform.position - c.transform.position).sqrMagnitude;
            // Past range and player access, a chest that checks guard stones also needs the ward
            // at its position to grant access.
            if (ChestRangeRules.Within(distance, ChestRegistry.Range) && c.CheckAccess(p.GetPlayerID()))
                return !c.m_checkGuardStone || PrivateArea.CheckAccess(c.transform.position, 0f, false, false);
        }
        return false;
    }

    // The mode a chest would use, or 0 when it cannot.
    private static int Usable(Container c, Player p, bool restock = false, bool preview = false)
    {
        // A chest skipped by the wait now resuming counts as unusable even when it is eligible.
        if (!Eligible(c, p) || _skipped != null && _skipped.Contains(c))
            return 0;
        // Restock and store each ask ChestAccess for their own mode; 0 means the chest cannot take
        // part.
        int mode = restock ? ChestAccess.ModeForRestock(c) : ChestAccess.Mode(c);
        if (preview)
        {
            // In preview, a chest with no mode that can still be asked for reports 3, so
            // availability includes chests a press would wait on.
            if (mode == 0 && ChestAccess.CanAsk(c))
                return 3;
            return mode;
        }
        // Outside preview, mode 1 counts only once ChestAccess.Ready confirms it, while mode 2
        // counts as it is; for example, a mode 1 chest that is not ready returns 0 and is filtered
        // out.
        return ((mode == 1 && ChestAccess.Ready(c, restock, true)) || mode == 2) ? mode : 0;
    }

    // The chests used as the network, for restocking or storing, nearest first.
    // Chests around that are left out get their reason logged.
    private static Container[] Nearby(Player p, bool restock = false, bool preview = false)
    {
        var from = p.transform.position;
        // Uses the plain range; Describe queries a wider radius of its own for its diagnostics.
        ChestRegistry.Near(from, ChestRegistry.Range, Reach);
        // Each candidate goes through Usable with the same flags and is sorted by squared
        // distance, so nearer chests are offered items first.
        var chests = Reach
            .Where(c => Usable(c, p, restock, preview) != 0)
            .OrderBy(c => (from - c.transform.position).sqrMagnitude)
            .ToArray();
        Reach.Clear();
        // Runs after filtering, so the logged line names only the chests that were left out.
        Describe(p, restock, chests);
        return chests;
    }

    // Why a chest in reach cannot be used, or null when it can. Diagnostic
    // only: the logic still goes through Eligible and Usable.
    private static string Skipped(Container c, Player p, bool restock)
    {
        // Checks the same conditions as Eligible and returns the first that fails, then the mode
        // check from Usable without its Ready and _skipped parts.
        if (c == null || c.m_nview == null || !c.m_nview.IsValid())
            return "no view";
        if (c.GetComponentInParent<Ship>() != null || c.GetComponentInParent<Vagon>() != null)
            return "on a ship or wagon";
        if (c.m_privacy == Container.PrivacySetting.Private)
            return "private";
        if (c.GetComponent<TombStone>() != null)
            return "a grave";
        if (!ChestPreferences.UsedForCrafting(c))
            return "Used for crafting is off";
        var distance = (p.transform.position - c.transform.position).sqrMagnitude;
        if (!ChestRangeRules.Within(distance, ChestRegistry.Range))
            return "outside the range";
        if (!c.CheckAccess(p.GetPlayerID()))
            return "no access";
        if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false))
            return "warded";
        if ((restock ? ChestAccess.ModeForRestock(c) : ChestAccess.Mode(c)) != 0)
            return null;
        return "no usable mode (in use elsewhere, not the owner, or beyond the request reach)";
    }

    // One line with the range, the number of chests used and why each other
    // chest around was left out, logged only when it differs from the last.
    private static void Describe(Player p, bool restock, Container[] used)
    {
        var range = ChestRegistry.Range;
        // A little beyond the limit, so a chest just outside it is named as
        // outside the range instead of appearing to be ignored.
        var near = new List<Container>();
        ChestRegistry.Near(p.transform.position, range * 1.5f, near);
        var line = new System.Text.StringBuilder();
        line.Append("nearby chests: range=")
            .Append(range)
            .Append(" ")
            .Append(restock ? "restock" : "store")
            .Append(" used=")
            .Append(used.Length);
        foreach (var c in near)
        {
            // Chests that are in use are not listed; a chest whose Skipped result is null, such as
            // one with a mode that is not ready yet, is not named either.
            if (System.Array.IndexOf(used, c) >= 0)
                continue;
            var reason = Skipped(c, p, restock);
            if (reason == null)
                continue;
            // Each left-out chest adds its distance in metres, rounded to one decimal, and its
            // reason, e.g. " | 12.3 m: warded".
            line.Append(" | ")
                .Append(System.Math.Round(Vector3.Distance(p.transform.position, c.transform.position), 1))
                .Append(" m: ")
                .Append(reason);
        }
        var now = line.ToString();
        // The comparison runs before the origin is appended, so walking around while the same
        // chests are used or left out logs nothing new.
        if (now == _lastDescribed)
            return;
        _lastDescribed = now;
        var here = p.transform.position;
        CyriBex.Core.MwLog.Debug(
            now + " origin=" + (int)here.x + "," + (int)here.y + "," + (int)here.z
        );
    }

    // The next availability check recounts instead of using the cached answer.
    private static void RangeChanged()
    {
        _availableAt = -1f;
    }

    // Whether Store should find anything to move. Recounted at most once a second.
    internal static bool Available
    {
        get
        {
            // Both properties share one recount, so reading either one refreshes both cached
            // answers.
            RefreshAvailable();
            return _available;
        }
    }

    internal static bool RestockAvailable
    {
        get
        {
            RefreshAvailable();
            return _restockAvailable;
        }
    }

    private static bool _available;
    private static bool _restockAvailable;

    private static void RefreshAvailable()
    {
        var p = Player.m_localPlayer;
        // Without a local player, or before Init, both answers are false and the cache time is
        // left untouched.
        if (p == null || !_ready)
        {
            _available = _restockAvailable = false;
            return;
        }
        // Reuses the cached answers while the last recount is under a second old; the last
        // condition forces a recount if the clock reads earlier than the stored time.
        if (
            _availableAt >= 0f
            && Time.unscaledTime - _availableAt < 1f
            && Time.unscaledTime >= _availableAt
        )
            return;
        _availableAt = Time.unscaledTime;
        // Runs a single restock preview query. Restock is available when any chest is returned,
        // and store is available when any of those same chests also has a store mode in preview.
        var chests = Nearby(p, true, true);
        _restockAvailable = chests.Length > 0;
        _available = chests.Any(c => Usable(c, p, preview: true) != 0);
    }

    /// <summary>
    /// The player a WaitForOwners coroutine is running for, or null; it stops a second wait from
    /// starting for the same player.
    /// </summary>
    private static Player _waiting;

    // ---------------------------------------------------------------------
    // Owner coordination
    //
    // Chests in reach that can be asked for and would take part in the press
    // are waited on until they are ready, refuse, or time out; the press is
    // then run again with the chests that did not make it skipped.
    private static bool AwaitNearby(
        Player player,
        bool restock,
        System.Action resume,
        System.Func<Container, bool> tidyTarget = null
    )
    {
        // The notice of the burst already running speaks for this one.
        if (_skipped != null)
            return false;
        // Already waiting for this player: a tidy press goes ahead, any other
        // press counts as handled.
        if (_waiting == player)
            return tidyTarget == null;
        // Only chests that are eligible and can be asked for are waited on, and only when the
        // press would actually use them.
        ChestRegistry.Near(player.transform.position, ChestRegistry.Range, Reach);
        // Items the press would move: movable items outside held slots, plus restockable slots for
        // restock. Tidy passes its own predicate instead, so no items are gathered for it.
        var targets = tidyTarget == null
            ? player.GetInventory().GetAllItems().Where(i =>
                    !Slots.Holds(i) && InventoryActions.Movable(i, true)
                    || restock && Slots.Restockable(i)
                ).ToArray()
            : System.Array.Empty<ItemDrop.ItemData>();
        // For restock, a chest matters when some target stack is below its maximum and the chest
        // holds a compatible item. For store, the chest must hold something similar. For tidy, the
        // caller's predicate decides.
        var waiting = Reach.Where(c => ChestAccess.CanAsk(c) && Eligible(c, player) && (
                tidyTarget != null
                    ? tidyTarget(c)
                    : targets.Any(i => restock
                        ? i.m_stack < i.m_shared.m_maxStackSize
                            && c.GetInventory().GetAllItems().Any(s => InventoryActions.Compatible(s, i))
                        : InventoryActions.HasSimilar(c.GetInventory(), i)
                    )
            )).ToList();
        Reach.Clear();
        if (waiting.Count == 0)
            return false;
        // Claimed before the coroutine starts, so a repeated press while waiting returns early.
        _waiting = player;
        // Returning true tells the caller to stop now; resume will run the press again later.
        player.StartCoroutine(WaitForOwners(player, waiting, restock, resume, tidyTarget != null));
        return true;
    }

    private static System.Collections.IEnumerator WaitForOwners(
        Player player,
        List<Container> chests,
        bool restock,
        System.Action resume,
        bool tidy
    )
    {
        int frame = Time.frameCount;
        // Chests get three seconds of real time to become ready before they are reported and
        // skipped.
        float until = Time.unscaledTime + 3f;
        var skipped = new HashSet<Container>();
        // A store or restock press made from the inventory screen is dropped, without resuming, if
        // that screen closes.
        bool fromInventory = !tidy && InventoryGui.IsVisible();
        string notice = null;
        try
        {
            // Leaves without resuming if the cleanup ran, another wait replaced this one, the
            // local player changed, or the player died or started teleporting.
            while (
                _ready
                && _waiting == player
                && player == Player.m_localPlayer
                && !player.IsDead()
                && !player.IsTeleporting()
                && (!fromInventory || InventoryGui.IsVisible())
            )
            {
                // Walks backwards so RemoveAt does not shift the entries still to be visited.
                for (int index = chests.Count - 1; index >= 0; index--)
                {
                    var chest = chests[index];
                    // A chest that is no longer eligible is dropped silently, neither waited on
                    // nor reported.
                    if (!Eligible(chest, player))
                    {
                        chests.RemoveAt(index);
                        continue;
                    }
                    // Every check passes the frame the wait started in.
                    var refusal = ContainerAccess.RefusalFor(chest, frame);
                    if (refusal == HandOverRefusal.None && ChestAccess.Ready(chest, restock, !tidy))
                    {
                        chests.RemoveAt(index);
                        continue;
                    }
                    if (!ChestAccess.CanAsk(chest) && refusal == HandOverRefusal.None)
                    {
                        // Nothing can be asked here any more, so do not wait for it.
                        chests.RemoveAt(index);
                        continue;
                    }
                    // With no refusal, a chest keeps waiting until the deadline; after the
                    // deadline, or at once on a refusal, it is reported and skipped.
                    if (refusal == HandOverRefusal.None && Time.unscaledTime < until)
                    {
                        continue;
                    }
                    var name = ChestPreferences.Name(chest);
                    // Refusals use ContainerAccess's text; a timeout reuses the Skipped diagnostic
                    // and falls back to a generic reason.
                    var reason = refusal != HandOverRefusal.None
                        ? ContainerAccess.RefusalText(name, refusal)
                        : name + ": " + (Skipped(chest, player, restock) ?? "ownership did not arrive");
                    // With the inventory open, only the latest reason is kept and shown once after
                    // the press resumes; otherwise each reason is shown as it happens.
                    if (InventoryGui.IsVisible())
                    {
                        notice = reason;
                    }
                    else
                    {
                        Notify(player, reason);
                    }
                    MwLog.Info("Nearby chest skipped: " + reason);
                    skipped.Add(chest);
                    chests.RemoveAt(index);
                }
                // Once no chest is pending, the press runs again with the skipped chests excluded
                // through _skipped.
                if (chests.Count == 0)
                {
                    _skipped = skipped;
                    resume();
                    if (notice != null)
                    {
                        Notify(player, notice);
                    }
                    yield break;
                }
                // Polls every 50 ms of real time, regardless of time scale.
                yield return new WaitForSecondsRealtime(0.05f);
            }
        }
        finally
        {
            // Clears _skipped and releases _waiting after a resume and when the loop condition
            // fails; _waiting is cleared only if it still belongs to this player.
            _skipped = null;
            if (_waiting == player)
            {
                _waiting = null;
            }
        }
    }

    private static void Notify(Player player, string text)
    {
        // The inventory screen has its own toast slot.
        if (InventoryGui.IsVisible())
        {
            Layout3.Toast(text);
        }
        else
        {
            player.Message(MessageHud.MessageType.Center, text);
        }
    }

    /// <summary>
    /// Fills the player's stacks from compatible items in nearby chests, nearest chest first. Mode
    /// 1 chests fill stacks directly, and mode 2 chests get TakeTo requests whose tickets go into
    /// Asked.
    /// </summary>
    internal static void Restock()
    {
        var p = Player.m_localPlayer;
        if (p == null || !_ready)
            return;
        // Passing Restock as resume makes the coroutine run this method again once the chests are
        // ready.
        if (AwaitNearby(p, true, Restock))
            return;
        using var feedback = new BulkFeedback(true);
        var inventory = p.GetInventory();
        var now = Time.unscaledTime;
        // Requests past their window, or no longer open, are forgotten.
        if (now > _askedUntil)
            Asked.Clear();
        Asked.RemoveAll(ticket => !ChestAccess.Open(ticket));
        // While requests are still open, chests that need one are not asked again.
        bool ready = Asked.Count > 0;
        // Amounts already requested for each player stack during this press, so pending requests
        // use up that stack's room.
        var moved = new Dictionary<ItemDrop.ItemData, int>();
        foreach (var chest in Nearby(p, restock: true))
        {
            // Mode 2 chests are skipped entirely while earlier requests are still open.
            bool grant = Usable(chest, p, restock: true) == 2;
            if (grant && ready)
                continue;
            // Both item lists are copied with ToArray because moves remove items while the loops
            // run.
            foreach (var chestItem in chest.GetInventory().GetAllItems().ToArray())
            {
                // How much of this chest stack is still left to hand over.
                int want = chestItem.m_stack;
                foreach (var slot in inventory
                        .GetAllItems()
                        .Where(i =>
                            !Slots.Holds(i) && InventoryActions.Movable(i, true)
                            || Slots.Restockable(i)
                        )
                        .ToArray())
                {
                    // Usable is checked again for each slot because a move can change the chest's
                    // state; 0 abandons this chest item.
                    if (want <= 0 || Usable(chest, p, restock: true) == 0)
                        break;
                    moved.TryGetValue(slot, out int wanted);
                    // The slot counts as holding its current stack plus whatever was already
                    // requested for it, so it is never asked to take more than that room allows.
                    int amount = InventoryActionRules.MergeAmount(
                        want,
                        slot.m_stack + wanted,
                        slot.m_shared.m_maxStackSize,
                        InventoryActions.Compatible(chestItem, slot)
                    );
                    if (amount <= 0)
                        continue;
                    if (!grant)
                    {
                        int gained = InventoryActions.FillStack(inventory, chestItem, slot, amount);
                        feedback.Add(chest, gained);
                        if (gained > 0)
                        {
                            if (chestItem.m_stack == 0)
                            {
                                chest.GetInventory().RemoveItem(chestItem);
                            }
                            else
                            {
                                chest.GetInventory().Changed(false, false);
                            }
                            inventory.Changed(false, false);
                        }
                        // After a direct fill, want becomes what remains in the chest stack, or 0
                        // if the stack was removed.
                        want = chest.GetInventory().ContainsItem(chestItem) ? chestItem.m_stack : 0;
                        continue;
                    }
                    // Asked for straight into the stack it adds to.
                    long ticket = ChestAccess.TakeTo(chest, chestItem, amount, slot.m_gridPos.x, slot.m_gridPos.y);
                    // A zero ticket means no request was sent, and the rest of this chest item is
                    // abandoned.
                    if (ticket == 0L)
                        break;
                    Asked.Add(ticket);
                    // Each new request pushes back the time at which Asked is treated as stale.
                    _askedUntil = Time.unscaledTime + Patience;
                    moved[slot] = wanted + amount;
                    want -= amount;
                }
            }
            ChestPreferences.SaveIfOwner(chest);
        }
    }

    // Moves the player's items into the nearby chests that already hold similar items.
    internal static void Store()
    {
        var p = Player.m_localPlayer;
        if (p == null || !_ready)
            return;
        // The lambda runs Store again after the wait.
        if (AwaitNearby(p, restock: false, () => Store()))
            return;
        using var feedback = new BulkFeedback(false);
        var chests = Nearby(p);
        var inventory = p.GetInventory();
        // One projection per network chest, copied the first time it is offered
        // an item, so later offers see the space earlier ones took.
        var projected = new Dictionary<Container, global::Inventory>();
        // Copied so transfers can remove items from the inventory during the loop.
        ItemDrop.ItemData[] items = inventory.GetAllItems().ToArray();
        for (int itemIndex = 0; itemIndex < items.Length; itemIndex++)
        {
            var item = items[itemIndex];
            if (Slots.Holds(item) || !InventoryActions.Movable(item, true))
                continue;
            // Chests are tried nearest first, but only those that already hold something similar.
            foreach (int index in Enumerable.Range(0, chests.Length).Where(index =>
                InventoryActions.HasSimilar(chests[index].GetInventory(), item)))
            {
                var chest = chests[index];
                // The mode is checked again for each item because earlier transfers or requests
                // can change it.
                var mode = Usable(chest, p, restock: false);
                if (mode == 0)
                    continue;
                if (mode == 2)
                {
                    if (!projected.TryGetValue(chest, out var projection))
                        projected[chest] = projection = Copy(chest.GetInventory());
                    // Space is measured against the projection, not the live chest, so requests
                    // sent earlier in this press still count as taking room.
                    int space = InventoryStackRules.FreeStackSpace(projection, item);
                    int accepted = ChestAccessRules.Fits(
                        item.m_stack,
                        space,
                        projection.GetEmptySlots(),
                        item.m_shared.m_maxStackSize
                    );
                    if (accepted <= 0)
                        continue;
                    var offered = item.Clone();
                    // The clone takes the amount Put returns and is added to the projection, so
                    // later items see that space as used.
                    offered.m_stack = ChestAccess.Put(chest, item, accepted);
                    if (offered.m_stack > 0)
                        projection.AddItem(offered);
                }
                else
                {
                    int before = item.m_stack;
                    // Direct move; the amount moved is the stack before minus what is left, or the
                    // whole stack if the item left the inventory.
                    ChestPanel.Transfer(chest.GetInventory(), inventory, item, false, false, false, null, null, null);
                    feedback.Add(chest, before - (inventory.ContainsItem(item) ? item.m_stack : 0));
                    ChestPreferences.SaveIfOwner(chest);
                }
                // Once the item has been fully moved, no further chests are tried for it.
                if (!inventory.ContainsItem(item))
                    break;
            }
        }
    }

    // Moves items out of the open chest into the nearby chest that
    // ChestTidyRules picks for their kind. Only owned chests in reach that are
    // used for crafting take part.
    // Returns the number of items moved.
    internal static long Tidy(Container open)
    {
        var p = Player.m_localPlayer;
        if (p == null || !_ready || open == null)
            return 0L;
        if (p.IsDead() || p.IsTeleporting())
            return 0L;
        // The open chest must be within 10 m; the 100 is the squared distance.
        if ((open.transform.position - p.transform.position).sqrMagnitude > 100f)
            return 0L;
        if (!open.CheckAccess(p.GetPlayerID()))
            return 0L;
        if (open.m_checkGuardStone && !PrivateArea.CheckAccess(open.transform.position, 0f, false, false))
            return 0L;
        // The open chest itself must be in mode 1 for restock and ready.
        if (ChestAccess.ModeForRestock(open) != 1 || !ChestAccess.Ready(open, true, false))
            return 0L;
        var inventory = open.GetInventory();
        // Taken before any move, so every target decision compares against the open chest's
        // original contents.
        var own = Contents(inventory);
        // Waits on chests that can be asked for and that hold more of some movable kind than the
        // open chest does; the open chest itself is never waited on.
        if (AwaitNearby(p, restock: false, () => Tidy(open), chest =>
        {
            if (chest == open)
                return false;
            var contents = Contents(chest.GetInventory());
            return own.Any(stack => InventoryActions.Movable(stack.Item1, false)
                && Count(contents, stack.Item1) > Count(own, stack.Item1));
        }))
            return 0L;
        // Only mode 1 chests other than the open one can be targets.
        var chests = Nearby(p).Where(c => c != open && Usable(c, p) == 1).ToArray();
        if (chests.Length == 0)
            return 0L;
        // Taken once; moves made later in this loop do not update these counts.
        var containing = chests.Select(c => Contents(c.GetInventory())).ToArray();
        long moved = 0L;
        foreach (var item in inventory.GetAllItems().ToArray())
        {
            if (!InventoryActions.Movable(item, false))
                continue;
            // Target receives the open chest's count and each target's count for this kind, in the
            // same order as chests; a negative result means no target.
            int target = ChestTidyRules.Target(Count(own, item), containing.Select(c => Count(c, item)));
            // The chosen chest's mode is checked again because earlier moves can change it.
            if (target < 0 || Usable(chests[target], p) != 1)
                continue;
            int before = item.m_stack;
            ChestPanel.Transfer(chests[target].GetInventory(), inventory, item, false, false, false, null, null, null);
            moved += before - (inventory.ContainsItem(item) ? item.m_stack : 0);
            ChestPreferences.SaveIfOwner(chests[target]);
        }
        return moved;
    }

    /// <summary>
    /// The counts are copied at call time, so later changes to m_stack do not alter the snapshot.
    /// </summary>
    private static (ItemDrop.ItemData Item, int Count)[] Contents(global::Inventory inventory)
    {
        return inventory
            .GetAllItems()
            .Select(item => (item, item.m_stack))
            .ToArray();
    }

    /// <summary>
    /// Sums the snapshot counts of the stacks that InventoryStackRules.SameKind matches with item.
    /// </summary>
    private static int Count(
        (ItemDrop.ItemData Item, int Count)[] contents,
        ItemDrop.ItemData item
    )
    {
        return contents
            .Where(stack => InventoryStackRules.SameKind(item, stack.Item1))
            .Sum(stack => stack.Count);
    }

    /// <summary>
    /// A throwaway inventory of the same size holding cloned items, used only to project space;
    /// changes to it never reach the chest.
    /// </summary>
    private static global::Inventory Copy(global::Inventory from)
    {
        var copy = new global::Inventory("store", null, from.GetWidth(), from.GetHeight());
        foreach (var item in from.GetAllItems())
            copy.m_inventory.Add(item.Clone());
        return copy;
    }
}
