/*
 * Holds the fixed geometry and small decision rules for an inventory screen layout:
 * reference-resolution constants, stateless functions that turn row, column and slot counts into
 * pixel positions, text helpers that route labels through Lang, and static tables of worn-slot
 * definitions. Most methods compute only from their arguments and these constants, so they can be
 * called in any order. Seen<T> is the only type here with per-instance state: it records the last
 * value and reports whether a new one differs, and Forget resets it.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Inventory
{
    public sealed class Seen<T>
    {
        /// <summary>
        /// Separate from _last so that a first value equal to default(T) still counts as a change;
        /// for Seen&lt;int&gt;, the first Changed(0) returns true even though _last already holds
        /// 0.
        /// </summary>
        private bool _any;
        private T _last;

        /// <summary>True when the value differs from the one shown last time. The first call is always true.</summary>
        public bool Changed(T value)
        {
            if (_any && EqualityComparer<T>.Default.Equals(_last, value))
            {
                return false;
            }
            // Only reached when the value differs or nothing is recorded yet, so an unchanged
            // value never rewrites the stored copy.
            _any = true;
            _last = value;
            return true;
        }

        /// <summary>Forget, so the next Changed is true.</summary>
        public void Forget()
        {
            _any = false;
            _last = default(T);
        }
    }

    public static class Layout3Rules
    {
        public const float PlacementNet = 0.5f;

        /// <summary>
        /// Reference resolution that ScaleX and ScaleY divide the real canvas size by.
        /// </summary>
        public const float RefWidth = 1920f;
        public const float RefHeight = 1080f;
        public const float Left = 40f;
        public const float Top = 40f;
        public const string HudKey = "inventory.layout3";
        public const int CraftingGroupIndex = 3;
        public const string EquipmentWindowName = "CyriBex.EquipmentWindow";
        public const float HeaderWidth = 528f;
        public const float HeaderHeight = 68f;
        public const float HeaderGap = 0f;
        public const float InventoryTop = 40f;
        public const float InventoryWidth = 528f;
        public const float ChestWidth = 528f;
        public const float ChestHeight = 280f;
        public const int GridColumns = 8;
        public const int ChestRows = 4;
        public const float GridLeft = 16f;
        public const float GridTop = 136f;
        public const float SlotGap = 6f;
        public const float BagGap = 20f;
        public const float BagLabelTop = 63f;
        public const float GridWidth = 496f;
        public const float SectionWidth = 496f;
        public const float SectionHeight = 18f;
        public const float ActionGap = 6f;
        public const float BarLabelTop = 44f;
        public const float TrashSide = 28f;
        public const float SlotSide = 56f;
        public const float SlotIcon = 40f;
        public const float SlotRowLabelWidth = 68f;
        public const float ModelLeft = 56f;
        public const float ModelTop = 136f;
        public const float ModelWidth = 140f;
        public const float ModelHeight = 320f;
        public const float EffectsLeft = 56f;
        public const float EffectsGap = 10f;
        public const float EffectsTop = 466f;
        public const float EffectsWidth = 226f;
        public const float EffectsRow = 42f;
        public const float EffectsPad = 8f;
        public const float EffectsIcon = 34f;
        public const float CraftLeft = 580f;
        public const float CraftTop = 40f;
        public const float CraftWidth = 520f;
        public const float ColumnLeft = 8f;
        public const float ColumnTop = 12f;
        public const float ColumnWidth = 254f;
        public const float ListBar = 12f;
        public const float ArmourWidth = 116f;
        public const float WeightLeft = 124f;
        public const float WeightWidth = 130f;
        public const float WeightTrack = 64f;
        public const float TabRow = 34f;
        public const float PageTop = 42f;
        public const float WornSlot = 56f;
        public const float WornIcon = 38.5f;
        public const float WornLabelSize = 11f;
        public const float WornGap = 6f;
        public const int WornRows = 5;
        public const float FigureGap = 8f;
        public const float FigureLeft = 64f;
        public const float FigureBoxWidth = 126f;
        public const float FigureBoxHeight = 304f;
        public const float ModelBoxHeight = 180f;
        public const float ArmourTop = 354f;
        public const float StatRow = 25f;
        public const float CharacterBottom = 379f;
        public const float SkillsHead = 28f;
        public const float SkillsListTop = 74f;
        public const float SkillRow = 33f;
        public const float SectionGap = 12f;
        public const float SectionLabel = 18f;
        public const float SectionRows = 4f;
        public const float SectionHead = 34f;
        public const float CardLift = 19f;
        public const float CardWidth = 230f;
        public const float SortBoxWidth = 74f;
        public const float SortMenuWidth = 160f;
        public const float ToastHeight = 32f;
        public const float ToastTop = -36f;
        public const float FigureWidth = 100f;
        public const float FigureHeight = 250f;
        public const float FigureHeadX = 50f;
        public const float FigureHeadY = 28f;
        public const float FigureHeadRadius = 18f;

        /// <summary>
        /// True only inside a half-second window after placement: with placedAt 10, now 10.3 gives
        /// true and now 10.5 gives false; a clock earlier than placedAt also gives false.
        /// </summary>
        public static bool PutBackOnly(bool placed, bool windowsOnly, float now, float placedAt)
        {
            return placed && windowsOnly && now >= placedAt && now - placedAt < 0.5f;
        }

        public static bool WornLabelShown(bool occupied, string key = null)
        {
            return !occupied;
        }

        public static bool CraftingGroup(int activeGroup)
        {
            return activeGroup == CraftingGroupIndex;
        }

        /// <summary>
        /// Equals SlotSide plus SlotGap (56 + 6), and GridColumns × SlotPitch (8 × 62) equals
        /// GridWidth, so PlayerPitch keeps the full pitch at eight columns.
        /// </summary>
        public const float SlotPitch = 62f;

        public static float PlayerPitch(int columns)
        {
            // The column count is clamped to at least 1, so 0 gives 496 and then 62; 10 columns
            // give 49.6.
            return Math.Min(SlotPitch, GridWidth / Math.Max(1, columns));
        }

        public static float PlayerHeight(int rows)
        {
            // Vertical size is computed by ColumnFitRules.BagHeight at the fixed SlotPitch,
            // whatever the column count.
            return ColumnFitRules.BagHeight(rows, SlotPitch);
        }

        public static bool TipChanges(bool sameItem, long shown, long state)
        {
            return !sameItem || shown != state;
        }

        /// <summary>
        /// Packs the tooltip-relevant item state into one long so TipChanges can compare with a
        /// single equality. The durability term is doubled, so it stays even and leaves bit 0 free
        /// for the equipped flag. Example: stack 3, quality 5, durability 0.8, equipped gives
        /// 3&lt;&lt;32 ^ 5&lt;&lt;24 ^ 16 ^ 1.
        /// </summary>
        public static long TipState(int stack, int quality, float durability, bool equipped)
        {
            // Multiplication binds tighter than ^, so only the rounded durability is doubled;
            // quality is masked to its low eight bits.
            return ((long)stack << 32) ^ ((long)(quality & 0xff) << 24) ^ (long)Math.Round(Math.Max(0f, durability) * 10f) * 2 ^ (equipped ? 1 : 0);
        }

        public static bool CarriedFocus(bool occupied)
        {
            return occupied;
        }

        /// <summary>Screen Y of a row's top from the panel's top edge.</summary>
        public static float SlotRowTop(int row)
        {
            return row * SlotPitch;
        }

        public static float SlotRowLeft(int index)
        {
            // Right-aligns three slots against the column edge: index 0 gives 254 − 186 + 6 = 74
            // and index 2 gives 198, the same as CountLeft with a count of 3.
            return ColumnWidth - (3 - index) * SlotPitch + 6f;
        }

        public static float CountLeft(int index, int count)
        {
            // Uses the same right-aligned formula as SlotRowLeft but with the count-dependent
            // pitch, so four slots at 46.5 px start at 254 − 186 + 6 = 74.
            return ColumnWidth - (count - index) * CountPitch(count) + 6f;
        }

        /// <summary>One reference pitch until the section runs out of width: SlotPitch at N=3 (no change), and at N=4 the pitch shrinks to what 186 px can hold.</summary>
        public static float CountPitch(int count)
        {
            // A count of 0 divides to positive infinity, so Math.Min falls back to SlotPitch.
            return Math.Min(SlotPitch, 186f / count);
        }

        public static float CountScale(int count)
        {
            // Scales a slot so that it and one gap fill the pitch: count 4 gives (46.5 − 6) / 56 ≈
            // 0.72, and count 3 gives exactly 1.
            return (CountPitch(count) - SlotGap) / SlotSide;
        }

        public static float SlotRowLabelTop(int row)
        {
            return SlotRowTop(row) + CardLift;
        }

        public static float SlotRowActionTop(int row)
        {
            return SlotRowTop(row) + 14f;
        }

        public static int SlotRow(SlotKind kind)
        {
            // Row indices follow the SlotRowNames order; any kind other than Ammo or Mead lands in
            // row 0.
            if (kind == SlotKind.Ammo) return 2;
            return kind == SlotKind.Mead ? 1 : 0;
        }

        public static string Dump(bool active, bool panel, bool character, bool chest)
        {
            // Booleans print as True or False, for example "layout3=True panel=False
            // character=False chest=True".
            return "layout3=" + active + " panel=" + panel + " character=" + character + " chest=" + chest;
        }

        public static float RowY(int row, float pitch)
        {
            // BagGap is added once for any row past the first rather than per row: row 2 at pitch
            // 62 gives 124 + 20 = 144.
            return row * pitch + (row > 0 ? BagGap : 0);
        }

        public static bool ChestActionsEnabled(bool chestOpen)
        {
            return chestOpen;
        }

        public static float EffectsHeight(int rows)
        {
            // Sixteen pixels of padding are kept even with no rows; three rows give 16 + 3 × 42 =
            // 142.
            return rows <= 0 ? 16f : 16f + rows * EffectsRow;
        }

        public static bool TooltipOnRight(float slotCentreX, float inventoryLeft, float inventoryWidth)
        {
            // A slot in the left half of the inventory puts its tooltip on the right, so the tip
            // opens toward the wider side.
            return slotCentreX < inventoryLeft + inventoryWidth * 0.5f;
        }

        public static float ScaleX(float x, float canvasWidth)
        {
            // A non-positive canvas width leaves x unscaled; a 960-wide canvas halves it.
            return canvasWidth <= 0f ? x : x * (canvasWidth / RefWidth);
        }

        public static float ScaleY(float y, float canvasHeight)
        {
            return canvasHeight <= 0f ? y : y * (canvasHeight / RefHeight);
        }

        public static float SkillsListHeight(float columnHeight)
        {
            // Capped at 348 and never below one skill row: a 500 px column gives 348, a 90 px
            // column gives 33.
            return Math.Max(SkillRow, Math.Min(348f, columnHeight - SkillsListTop));
        }

        public static string BarMeta(int columns)
        {
            // Clamped to 1–8, so 12 columns read as keys 1 to 8.
            return Lang.T("inventory.keys_1_to", "Keys 1 – {0}", Math.Max(1, Math.Min(8, columns)));
        }

        public static float TrinketTop
        {
            get { return WornTop(3); }
        }

        public static float PocketLeft(int index)
        {
            return 68f + index * SlotPitch;
        }

        public static float PocketTop
        {
            get { return WornTop(4); }
        }

        public static float WornTop(int row)
        {
            // Row 3 gives 228 (TrinketTop) and row 4 gives 290 (PocketTop).
            return 42f + row * SlotPitch;
        }

        public static float WornLeft(bool right)
        {
            return right ? 198f : 0f;
        }

        public static InventorySortMode NextSort(InventorySortMode mode)
        {
            // Cycles through the first three enum values and wraps from value 2 back to 0.
            return (InventorySortMode)(((int)mode + 1) % 3);
        }

        public static string SortLabel(InventorySortMode mode)
        {
            return Lang.T("inventory.sort_mode", "Sort: {0}", mode);
        }

        public static string SlotText(string label)
        {
            // A null label passes through as null instead of building a key from it.
            return label == null ? null : Lang.Derived("inventory.slot." + LangRules.Slug(label), label);
        }

        public static string SortName(InventorySortMode mode)
        {
            return mode.ToString();
        }

        /// <summary>
        /// Sizes the sort button once for the widest label across every enum value, so its width
        /// does not jump as the mode cycles; the button math result is rounded up to whole pixels.
        /// </summary>
        public static float SortWidth(Func<string, float> measure)
        {
            float widest = 0f;
            foreach (InventorySortMode mode in Enum.GetValues(typeof(InventorySortMode)))
            {
                widest = Math.Max(widest, measure(SortLabel(mode)));
            }
            return (float)Math.Ceiling(ButtonMath.Width(ButtonSize.Small, false, widest, false));
        }

        public static string WeightLabel(float current, float max)
        {
            return Ceil(current) + "/" + Ceil(max);
        }

        private static int Ceil(float value)
        {
            // The small bias keeps float noise from adding a unit: 12.00003 gives 12, while 12.5
            // still gives 13.
            return (int)Math.Ceiling(value - 0.0001f);
        }

        /// <summary>
        /// Hit-tests a point in the figure's local space: first the head circle, then an even-odd
        /// ray cast against the FigureBody polygon.
        /// </summary>
        public static bool FigureContains(float x, float y)
        {
            float dx = x - FigureHeadX;
            float dy = y - FigureHeadY;
            if (dx * dx + dy * dy <= FigureHeadRadius * FigureHeadRadius)
            {
                return true;
            }
            bool inside = false;
            // FigureBody stores x,y pairs, so 30 floats make 15 vertices.
            int count = FigureBody.Length / 2;
            // j trails i by one vertex and starts at the last, so the closing edge from the last
            // vertex back to the first is tested too.
            for (int i = 0, j = count - 1; i < count; j = i++)
            {
                float xi = FigureBody[i * 2];
                float yi = FigureBody[i * 2 + 1];
                float xj = FigureBody[j * 2];
                float yj = FigureBody[j * 2 + 1];
                // Each edge straddling the horizontal line through y and lying to the right of the
                // point flips inside; the first test also ensures yj differs from yi, so the
                // division never hits zero.
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        public static float HeaderTileWidth
        {
            get { return 44f; }
        }

        public static float HeaderGapX
        {
            get { return 6f; }
        }

        /// <summary>
        /// Order matches SlotRow: Food 0, Mead 1, Ammo 2.
        /// </summary>
        public static readonly string[] SlotRowNames = { "Food", "Mead", "Ammo" };

        public static readonly string[] ColumnTabs = { "Character", "Skills", "Stats" };

        public static readonly Worn[] PocketSlots =
        {
            new Worn("COINS", "Coins", "coin"),
            new Worn("KEY RING", "Key ring", "keyring")
        };

        public static readonly Worn[] LeftSlots =
        {
            new Worn("HEAD", "Head", "head"),
            new Worn("CHEST", "Chest", "chest"),
            new Worn("LEGS", "Legs", "legs"),
            new Worn("CAPE", "Cape", "cape"),
            new Worn("PACK", "Pack", "bag")
        };

        public static readonly Worn[] RightSlots =
        {
            new Worn("MAIN HAND", "Main", "mainhand"),
            new Worn("OFF HAND", "Off", "offhand"),
            new Worn("UTILITY", "Utility", "utility"),
            new Worn("UTILITY 2", "Utility", "utility")
        };

        public static readonly Worn[] TrinketSlots =
        {
            new Worn("TRINKET", "Trinket", "trinket"),
            new Worn("TRINKET 2", "Trinket", "trinket")
        };

        /// <summary>
        /// Must stay below the four slot arrays, because static field initializers run in textual
        /// order and an array declared later would still be null here. The two column groups start
        /// at x 0 and 198 with SlotPitch in the last item; the trinket and pocket groups start at x
        /// 68 on their row tops with SlotPitch in the fourth item instead.
        /// </summary>
        public static readonly (Worn[], float, float, float, float)[] WornGroups =
        {
            (LeftSlots, WornLeft(false), 42f, 0f, SlotPitch),
            (TrinketSlots, PocketLeft(0), TrinketTop, SlotPitch, 0f),
            (RightSlots, WornLeft(true), 42f, 0f, SlotPitch),
            (PocketSlots, PocketLeft(0), PocketTop, SlotPitch, 0f)
        };

        public static readonly InventorySortMode[] SortModes =
        {
            InventorySortMode.Category,
            InventorySortMode.Name,
            InventorySortMode.Weight
        };

        private static readonly float[] FigureBody =
        {
            22f, 58f, 78f, 58f, 86f, 138f, 74f, 142f, 68f, 92f,
            66f, 162f, 70f, 250f, 56f, 250f, 50f, 180f, 44f, 250f,
            32f, 250f, 36f, 162f, 34f, 92f, 28f, 142f, 16f, 138f
        };

        /// <summary>
        /// Key tells apart slots that share a Label and Glyph, such as the two utility and two
        /// trinket entries.
        /// </summary>
        public struct Worn
        {
            public readonly string Key;
            public readonly string Label;
            public readonly string Glyph;

            public Worn(string key, string label, string glyph)
            {
                Key = key;
                Label = label;
                Glyph = glyph;
            }
        }
    }
}
