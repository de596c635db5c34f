// Stands in for the core plug-in's chest-open arbitration: who may open or transfer into a chest
// now (it is free, it is owned here or its owner can be asked, the module allows transfers), and
// the refusals met on the way, kept until the chest's data changes.
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public enum HandOverRefusal
    {
        None,
        InUse,
        NoAccess,
        Declined,
    }

    public static class ContainerAccessRules
    {
        // A chest may be claimed by an allowed player when it stands still and nobody else has it open.
        public static bool MayClaim(bool hasOwner, bool inUse, bool moving, bool allowed) => allowed && !moving && (!hasOwner || !inUse);

        // The revision moved by exactly the one write of the open flag since the chest last read it.
        public static bool OnlyOpenFlagChanged(uint recorded, uint before, uint after) => recorded == before && after == before + 1;
    }

    public static class ContainerAccess
    {
        static readonly Dictionary<Container, (HandOverRefusal Refusal, uint Revision)> _refused = new Dictionary<Container, (HandOverRefusal, uint)>();

        // The module's say on whether a chest's ownership may move to another peer; null allows all.
        public static Func<Container, bool> TransferAllowed;

        static ZDO Zdo(Container c) => c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;

        public static bool InUse(Container c) => c != null && c.IsInUse();

        // Open by a player on another machine: in use while owned there.
        public static bool OpenElsewhere(Container c) => InUse(c) && Zdo(c) is { } zdo && !zdo.IsOwner();

        // A chest on nothing that carries it; such chests need their owner's grant before transfers.
        public static bool Stationary(Container c) => c != null && c.transform?.parent == null;

        // The grant is here once this machine owns the chest.
        public static bool GrantReady(Container c) => Zdo(c) is { } zdo && zdo.IsOwner();

        public static bool CanAskKnownOwner(Container c) => Zdo(c) is { } zdo && zdo.HasOwner() && !zdo.IsOwner();

        public static bool Inspect(Container c, bool allowed) => allowed && Zdo(c) != null;

        // Makes the chest ready for a transfer here, taking ownership when claim is set and it may be
        // claimed; a refusal is kept with the chest's data revision.
        public static bool Prepare(Container c, bool claim)
        {
            var zdo = Zdo(c);
            if (zdo == null) return false;
            var refusal = !zdo.IsOwner() && TransferAllowed != null && !TransferAllowed(c) ? HandOverRefusal.Declined
                : OpenElsewhere(c) ? HandOverRefusal.InUse
                : !Player.m_localPlayer || !c.CheckAccess(Player.m_localPlayer.GetPlayerID()) ? HandOverRefusal.NoAccess
                : HandOverRefusal.None;
            if (refusal != HandOverRefusal.None) { _refused[c] = (refusal, zdo.DataRevision); return false; }
            _refused.Remove(c);
            if (zdo.IsOwner()) return true;
            if (!claim || !ContainerAccessRules.MayClaim(zdo.HasOwner(), InUse(c), !Stationary(c), true)) return false;
            zdo.SetOwner(ZDOMan.GetSessionID());
            return true;
        }

        // The refusal last met at this chest while its data has not changed since.
        public static HandOverRefusal RefusalFor(Container c, int frame)
        {
            if (c == null || !_refused.TryGetValue(c, out var kept)) return HandOverRefusal.None;
            if (Zdo(c) is { } zdo && zdo.DataRevision == kept.Revision) return kept.Refusal;
            _refused.Remove(c);
            return HandOverRefusal.None;
        }

        public static bool RefusedUnchanged(Container c) => RefusalFor(c, 0) != HandOverRefusal.None;

        public static string RefusalText(string name, HandOverRefusal refusal) => name + ": " + (refusal switch
        {
            HandOverRefusal.InUse => Lang.T("core.refusal.in_use", "in use by another player"),
            HandOverRefusal.NoAccess => Lang.T("core.refusal.no_access", "no access"),
            HandOverRefusal.Declined => Lang.T("core.refusal.declined", "the owner declined"),
            _ => "",
        });
    }
}
