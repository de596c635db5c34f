/*
 * Pure rules for the utility slots that clamp the slot count to 1..2 and, from slot names, a free
 * native slot and the extras already worn, decide how an item is worn, dropped, kept or shown.
 */
using System;
namespace CyriBex.Inventory
{
    public static class UtilityRules
    {
        public const int Min = 1, Max = 2;
        /// <summary>
        /// Rounds, then clamps, so a setting of 1.6 gives 2 and 0 gives 1.
        /// </summary>
        public static int Count(float setting){return Math.Max(Min,Math.Min(Max,(int)Math.Round(setting)));}

        public static Wear Equip(bool nativeFree,int extras,int count){
            if(nativeFree)return Wear.Native;
            // Extras fill count-1 places, so with count 2 one extra gives Swap and none gives
            // Extra.
            return extras>=Math.Max(0,count-1)?Wear.Swap:Wear.Extra;
        }
        public static bool IsSlot(string slot){return slot=="UTILITY"||slot=="UTILITY 2";}

        // Dragging off UTILITY 2 with that slot disabled is never a drop.
        public static (Wear wear,T held) Drop<T>(string slot,int count,T first,T second)where T:class{
            if(slot=="UTILITY")return(first==null?Wear.Native:Wear.Swap,first);
            if(slot=="UTILITY 2"&&count>=2)return(Wear.Extra,second);
            return(Wear.Refuse,null);
        }

        public static Wear EquipPack(bool slots,bool fits,bool nativeFree,int extras,int count){
            if(!fits)return Wear.Refuse;
            return Wear.Extra;
        }

        /// <summary>
        /// With 3 extras and count 2 this keeps 1; count 1 keeps 0.
        /// </summary>
        public static int Keep(int extras,int count){return Math.Max(0,Math.Min(extras,count-1));}

        public static bool Promote(bool nativeFree,int extras,bool explicitSecond=false)
            {return nativeFree&&extras>0&&!explicitSecond;}

        // An occupied slot is always shown so nothing can be stranded behind it.
        public static bool SlotShown(string key,bool occupied,bool slots,bool packs,int count){
            if(key=="PACK"||key=="BACKPACK")return packs||occupied;
            if(key=="UTILITY 2")return occupied||count>=2;
            return true;
        }
        /// <summary>
        /// Index 0 gives "UTILITY" and 1 gives "UTILITY 2", the names IsSlot accepts.
        /// </summary>
        public static string SlotKey(int index){return index>0?"UTILITY "+(index+1):"UTILITY";}
    }
}
