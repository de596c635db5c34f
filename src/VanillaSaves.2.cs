using System;
using HarmonyLib;
using CyriBex.Core;
using Object = UnityEngine.Object;

namespace CyriBex.Inventory
{
    public static class VanillaSaves
    {
        static bool _splitting;
        // Pieces split off a deliberate player drop are marked as player drops too.
        static bool _playerDropping;

        public static void Init()
        {
            InventoryPersistence.InventoryEnabled=true;
            InventoryPersistence.NativeMaximum=BiggerStacks.VanillaMaximum;
            var harmony=new Harmony("miteren.cyribex.inventory.vanillasaves");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony,"inventory loose stack saves");
            // The cleanup also clears both flags so no split or player-drop state survives
            // teardown.
            Ledger.Add("inventory persistence adapter",()=>{InventoryPersistence.InventoryEnabled=false;InventoryPersistence.NativeMaximum=null;
                _splitting=false;_playerDropping=false;});
        }

        internal static void Normalize(){InventoryPersistence.Normalize();}

        // Loose pieces are split at save time and remain ordinary vanilla pickups on load.
        // Only the owner of the drop splits it.
        static void SplitDrop(ItemDrop drop)
        {
            // The flag stops nested splitting while pieces are being dropped, since each piece can
            // reach the patched hooks again.
            if(_splitting||drop.m_nview==null||!drop.m_nview.IsValid()||!drop.m_nview.IsOwner())return;
            // Clamped to at least 1 so the loop always progresses, even when the vanilla maximum
            // reports 0.
            int chunk=Math.Max(1,Math.Min(65535,BiggerStacks.VanillaMaximum(drop.m_itemData)));
            int extra=DropRules.SplitUnits(drop.m_itemData.m_stack,chunk,4096);
            if(extra<=0)return;
            // The split still goes ahead; whatever SplitLeft reports stays on the original drop.
            if(DropRules.SplitLeft(drop.m_itemData.m_stack,chunk,4096)>0)Oversized(drop,"it is too large to split in one go");
            _splitting=true;
            try
            {
                while(extra>0)
                {
                    int amount=Math.Min(extra,chunk);
                    var piece=ItemDrop.DropItem(drop.m_itemData,amount,drop.transform.position,drop.transform.rotation);
                    piece.m_autoPickup=drop.m_autoPickup;
                    if(_playerDropping)piece.OnPlayerDrop();
                    // If SplitUnits reports 150 with chunk 100, pieces of 100 and 50 drop and the
                    // original loses 150.
                    drop.m_itemData.m_stack-=amount;extra-=amount;
                }
            }
            finally{_splitting=false;}
        }

        // Warns once per item that a loose stack stays oversized.
        static void Oversized(ItemDrop drop,string why)
        {
            var data=drop.m_itemData;
            var named=data.m_dropPrefab!=null?data.m_dropPrefab.name:data.m_shared.m_name;
            MwLog.WarnOnce("oversize-drop:"+named,"Oversized loose stack left as it is: "+why);
        }

        /// <summary>
        /// Any failure leaves the drop as it was, logged under the exception's type name.
        /// </summary>
        static void SplitSafe(ItemDrop drop){try{SplitDrop(drop);}catch(Exception ex){Oversized(drop,ex.GetType().Name);}}

        internal static void NormalizeLooseDrop(ItemDrop drop)
        {if(drop.m_itemData.m_stack<=BiggerStacks.VanillaMaximum(drop.m_itemData))return;try{SplitDrop(drop);
            // Only the owner saves, matching the owner check inside SplitDrop.
            if(drop.m_nview!=null&&drop.m_nview.IsValid()&&drop.m_nview.IsOwner())drop.Save();}
            catch(Exception ex){Oversized(drop,ex.GetType().Name);}} // leave as it was until the owner can split it
        static class Patches
        {
            // Remembers whether the current drop comes from the player, so split pieces can be
            // marked as player drops.
            [HarmonyPatch(typeof(Humanoid),"DropItem")][HarmonyPrefix]
            static void PlayerDropBegin(Humanoid __instance,out bool? __state,bool __runOriginal=true)
            {__state=null;if(!__runOriginal)return;__state=_playerDropping;_playerDropping=__instance.IsPlayer();}
            /// <summary>
            /// A finalizer runs even if DropItem throws, restoring the outer value for nested
            /// drops.
            /// </summary>
            [HarmonyPatch(typeof(Humanoid),"DropItem")][HarmonyFinalizer]
            static void PlayerDropEnd(bool? __state){if(__state!=null)_playerDropping=__state.Value;}

            [HarmonyPatch(typeof(ItemDrop),"Save")][HarmonyPrefix]
            static void DropSaving(ItemDrop __instance){SplitSafe(__instance);}

            [HarmonyPatch(typeof(ItemDrop),"Load")][HarmonyPostfix]
            static void DropLoaded(ItemDrop __instance){NormalizeLooseDrop(__instance);}

            [HarmonyPatch(typeof(ItemDrop),"SetStack")][HarmonyPrefix]
            static bool DropStack(ItemDrop __instance,int stack,bool __runOriginal=true)
            {
                // Another prefix already skipped the original: keep it skipped.
                if(!__runOriginal)return false;
                // The owner splits the new stack and saves the result.
                if(__instance.m_nview==null||!__instance.m_nview.IsValid()||!__instance.m_nview.IsOwner())
                    return true;      // proxies and other clients take the ordinary native path
                // The stack is set directly and the native SetStack skipped, so the owner saves
                // the already split result.
                __instance.m_itemData.m_stack=stack;SplitSafe(__instance);__instance.Save();return false;
            }

            [HarmonyPatch(typeof(ItemDrop),"SaveToZDO")][HarmonyPrefix]
            static void DropZdoSaving(ItemDrop.ItemData itemData)
            {
                // A stack that still needs splitting is saved as it is, with a warning.
                if(DropRules.SplitRequired(itemData.m_stack,BiggerStacks.VanillaMaximum(itemData)))
                {
                    // The name keys WarnOnce, so each item warns only once.
                    var named=itemData.m_dropPrefab!=null?itemData.m_dropPrefab.name:itemData.m_shared.m_name;
                    MwLog.WarnOnce("oversize-zdo:"+named,"Oversized loose item kept in the old save format; it must be split before saving");
                }
            }
        }
    }
}
