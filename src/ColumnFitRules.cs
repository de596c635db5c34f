/*
 * Computes a left-to-right screen layout for an equipment window, a bag, an optional chest and a
 * crafting column, in canvas units before any zoom. Arrange picks a zoom with ZoomFor and chooses
 * between the usual and the tightened margins. When the zoom is below 1, it re-expresses the
 * canvas in larger scaled units before the private Arrange builds the boxes at full pitch.
 * NeededWidth, NeededHeight and FitsBeside reuse the span and height helpers that the builder
 * uses. Most comparisons allow a 0.01 tolerance so that float rounding does not flip a fit.
 */
using System;

namespace CyriBex.Inventory
{
    public static class ColumnFitRules
    {
        public const float Left = 40f;
        public const float Top = 40f;
        public const float HudClear = 12f;
        public const float WindowGap = 8f;
        public const float ScreenMargin = 40f;
        public const float FullPitch = 62f;
        public const float FullCell = 56f;
        public const float SmallestCellPixels = 40f;
        public const float SmallestPitchPixels = 44.285713f;
        public const float PitchFloor = 40f;

        public const float EquipmentWidth = 270f;
        public const float EquipmentPadX = 8f;
        public const float EquipmentPadY = 12f;
        public const float EquipmentPage = 379f;
        public const float SlotBlockGap = 10f;
        public const int SlotBlockRows = 3;
        public const float SlotBlock = 180f;
        /// <summary>
        /// Height of the equipment window's content: 2*12 + 379 + 10 + 180 = 593.
        /// </summary>
        public const float EquipmentContent = 2f * EquipmentPadY + EquipmentPage + SlotBlockGap + SlotBlock;

        public const int BagColumns = 8;
        public const float BagPadX = 16f;
        /// <summary>
        /// At full pitch this is 16 + 8*62 + 16 = 528.
        /// </summary>
        public const float BagWidth = BagPadX + BagColumns * FullPitch + BagPadX;
        public const float BagTitle = 68f;
        public const float BagActionsTop = 8f;
        public const int BagActionRows = 1;
        public const float BagButtonHeight = 28f;
        public const float BagButtonGap = 6f;
        /// <summary>
        /// With one row this is 8 + 28 = 36.
        /// </summary>
        public const float BagActions = BagActionsTop + BagActionRows * BagButtonHeight;
        public const float BagBarLabelTop = 112f;
        public const float BagSectionHeight = 18f;
        public const float BagGridTop = 136f;
        public const float BagGap = 20f;
        public const float BagFoot = 14f;

        public const float ChestTitle = 44f;
        public const float ChestPadX = 16f;
        public const float TightSide = 12f;
        public const float TightPad = 8f;
        public const float ChestPadY = 12f;
        public const float ControlsWidth = 286f;
        public const float ControlsGap = 8f;
        public const float WideControls = 480f;

        public static float BagActionRowTop(int row)
        {
            // Each row adds one button height plus the gap, so row 1 starts at 8 + 34 = 42.
            return BagActionsTop + row * (BagButtonHeight + BagButtonGap);
        }

        public static float Budget(float canvasHeight, float hudBand)
        {
            // Gives the vertical room below Top: the canvas height minus the HUD band, the top
            // margin and the clearance. A negative band counts as 0, and the result never goes
            // below 0. For example, 1080 with a band of 100 gives 928.
            return Math.Max(0f, canvasHeight - Math.Max(0f, hudBand) - Top - HudClear);
        }

        public static float SmallestPitch(float pixelsPerUnit)
        {
            // The negated comparison sends zero, negative and NaN pixels-per-unit to full pitch.
            if (!(pixelsPerUnit > 0f)) { return FullPitch; }
            // Pitch in units needed to reach SmallestPitchPixels on screen, rounded up.
            // Subtracting 0.001 stops a value a hair above a whole number from rounding one unit
            // higher.
            float wanted = (float)Math.Ceiling(SmallestPitchPixels / pixelsPerUnit - 0.001f);
            // Clamped to 40..62. At 1 pixel per unit the ceiling gives 45, which stays 45.
            return Math.Max(PitchFloor, Math.Min(FullPitch, wanted));
        }

        public static float SlotFace(float pitch)
        {
            // The cell face scales with pitch in a 56:62 ratio, so SlotFace(62) is 56 and
            // SlotFace(45) is about 40.6.
            return FullCell * pitch / FullPitch;
        }

        private static float BagSpan(Room r, float pitch, float pad = BagPadX)
        {
            // Columns times pitch plus padding on both sides; the tight frame passes a smaller
            // pad.
            return r.BagColumns * pitch + 2f * pad;
        }

        private static float ChestSpan(Room r, float pitch, float pad = BagPadX)
        {
            // The chest is never narrower than the controls plus chest padding (286 + 32 = 318),
            // however few columns it has.
            return Math.Max(ChestGridWidth(r.ChestColumns, pitch) + 2f * pad, ControlsWidth + 2f * ChestPadX);
        }

        public static float BagContent(int rows, float pitch)
        {
            // At least one row is counted, plus a 20-unit gap scaled with pitch. Four rows at 62
            // give 248 + 20 = 268.
            return Math.Max(1, rows) * pitch + BagGap * pitch / FullPitch;
        }

        public static float BagHeight(int rows, float pitch)
        {
            // Adds the 136 above the grid and the 14 foot, so four rows at full pitch come to 418.
            return BagGridTop + BagContent(rows, pitch) + BagFoot;
        }

        public static float ChestGridWidth(int columns, float pitch)
        {
            return Math.Max(1, columns) * pitch;
        }

        public static bool ChestControlsWide(float gridWidth)
        {
            // Wide controls start at a grid width of 480, less a 0.01 tolerance. Eight columns at
            // 62 (496) qualify; seven (434) do not.
            return gridWidth >= WideControls - 0.01f;
        }

        public static float ChestWidth(int columns, float pitch)
        {
            return Math.Max(ChestGridWidth(columns, pitch), ControlsWidth) + 2f * ChestPadX;
        }

        public static float ChestHeight(int rows, float pitch, float controls)
        {
            // Stacks the 56-unit top band, the controls height, the 8 gap, the rows (at least one)
            // and the bottom padding.
            return FullCell + controls + ControlsGap + Math.Max(1, rows) * pitch + ChestPadY;
        }

        public static float ChestGridLeft(Windows fit)
        {
            // Centres the viewport inside the chest's padded interior and never places it left of
            // the padding. A width of 350, pad 16 and viewport 248 put the grid at 16 + 35 = 51.
            return fit.ChestPad + Math.Max(0f, (fit.Chest.Width - 2f * fit.ChestPad - fit.ChestViewportWidth) / 2f);
        }

        public static float NeededWidth(Room r, float pitch, float side = Left, float pad = BagPadX)
        {
            // Puts a gap after the equipment, after the bag and after the chest when there is one.
            // With no chest, 8 columns at 62, side 40, pad 16 and crafting 570, the total is 80 +
            // 270 + 8 + 528 + 8 + 570 = 1464.
            return 2f * side + EquipmentWidth + WindowGap
                 + BagSpan(r, pitch, pad)
                 + (r.Chest ? (WindowGap + ChestSpan(r, pitch, pad)) : 0f)
                 + WindowGap + r.CraftingWidth;
        }

        public static float ChestRightLimit(float canvasWidth, float craftingWidth = 570f)
        {
            // Gives the right edge a chest may reach while leaving a gap before a crafting column
            // of this width set against the right margin.
            return canvasWidth - Left - craftingWidth - WindowGap;
        }

        public static bool ChestBesideCrafting(Windows windows, Box crafting)
        {
            // True when there is no chest, when crafting has no width, or when the chest's right
            // edge plus the gap stays at or left of the crafting X.
            return !windows.HasChest || crafting.Width <= 0f || windows.Chest.Right + WindowGap <= crafting.X + 0.01f;
        }

        public static Box CraftingSeat(Windows windows, float canvasWidth, float craftingWidth)
        {
            // Crafting starts one gap right of the chest when there is one, otherwise right of the
            // bag, and takes the layout budget as its height.
            float edge = (windows.HasChest ? windows.Chest.Right : windows.Bag.Right) + WindowGap;
            return new Box(edge, Top, craftingWidth, windows.Budget);
        }

        private static float ChestHeight(Room r, float pitch)
        {
            return ChestHeight(r.ChestRows, pitch, r.Controls(pitch));
        }

        public static bool FitsBeside(Room r, float pitch, float side = Left, float pad = BagPadX)
        {
            // Width is checked first, then bag height, then chest height. Both heights are checked
            // against the same budget with a 0.01 tolerance.
            if (NeededWidth(r, pitch, side, pad) > r.CanvasWidth + 0.01f) { return false; }
            float budget = Budget(r.CanvasHeight, r.HudBand);
            if (BagHeight(r.BagRows, pitch) > budget + 0.01f) { return false; }
            return !r.Chest || ChestHeight(r, pitch) <= budget + 0.01f;
        }

        public static float NeededHeight(Room r, float pitch)
        {
            // The taller of the bag and, when present, the chest; the equipment window is not
            // counted.
            return Math.Max(BagHeight(r.BagRows, pitch), r.Chest ? ChestHeight(r, pitch) : 0f);
        }

        /// <summary>
        /// Input to the layout: canvas size, HUD band, pixel density, grid sizes and control
        /// heights.
        /// </summary>
        public readonly struct Room
        {
            public readonly float CanvasWidth;
            public readonly float CanvasHeight;
            public readonly float HudBand;
            public readonly float PixelsPerUnit;
            public readonly int BagRows;
            public readonly int BagColumns;
            public readonly int ChestRows;
            public readonly int ChestColumns;
            public readonly float ControlsWide;
            public readonly float ControlsNarrow;
            public readonly float CraftingWidth;
            public readonly bool CraftingShown;

            public Room(float canvasWidth, float canvasHeight, float hudBand,
                        float pixelsPerUnit, int bagRows, int chestRows = 0, int chestColumns = 0,
                        float controlsWide = 0f, float controlsNarrow = 0f,
                        bool craftingShown = false, int bagColumns = ColumnFitRules.BagColumns,
                        float craftingWidth = 570f)
            {
                CanvasWidth = canvasWidth;
                CanvasHeight = canvasHeight;
                HudBand = hudBand;
                PixelsPerUnit = pixelsPerUnit;
                // Bag rows and columns are at least 1 and chest rows at least 0. Chest columns are
                // forced to 0 without chest rows and to at least 1 with them. Crafting width is at
                // least 1.
                BagRows = Math.Max(1, bagRows);
                BagColumns = Math.Max(1, bagColumns);
                ChestRows = Math.Max(0, chestRows);
                ChestColumns = chestRows > 0 ? Math.Max(1, chestColumns) : 0;
                ControlsWide = Math.Max(0f, controlsWide);
                ControlsNarrow = Math.Max(0f, controlsNarrow);
                CraftingShown = craftingShown;
                CraftingWidth = Math.Max(1f, craftingWidth);
            }

            public bool Chest { get { return ChestRows > 0; } }

            public float Controls(float pitch)
            {
                // Chooses the wide or narrow controls height from the full chest grid width at
                // this pitch.
                return ChestControlsWide(ChestGridWidth(ChestColumns, pitch)) ? ControlsWide : ControlsNarrow;
            }
        }

        public readonly struct Box
        {
            public readonly float X;
            public readonly float Y;
            public readonly float Width;
            public readonly float Height;

            public Box(float x, float y, float width, float height)
            {
                X = x; Y = y; Width = width; Height = height;
            }

            public float Right { get { return X + Width; } }
            public float Bottom { get { return Y + Height; } }

            /// <summary>
            /// Counts as an overlap only when the shared width and height both exceed 0.01, so
            /// boxes that only touch edge to edge do not overlap.
            /// </summary>
            public bool Overlaps(Box other)
            {
                return X < other.Right - 0.01f && other.X < Right - 0.01f
                    && Y < other.Bottom - 0.01f && other.Y < Bottom - 0.01f;
            }
        }

        /// <summary>
        /// One full-size plan at the usual margins, else at the tightened margins; below full size
        /// the same plan is laid out in scaled units and drawn under the shared zoom.
        /// </summary>
        public static Windows Arrange(Room r)
        {
            float zoom = ZoomFor(r);
            // Tested against the real canvas with the chosen zoom applied to the usual-margin
            // width.
            bool usual = UsualFrame(r, zoom);

            if (zoom >= 1f)
            {
                return usual ? Arrange(r, Left, BagPadX, 1f) : Arrange(r, TightSide, TightPad, 1f);
            }

            // Dividing the canvas and HUD by zoom, and multiplying pixel density by it, expresses
            // the same screen in larger units. The full-pitch plan laid out in them then fits once
            // drawn under the zoom. A zoom of 0.8 turns a 1280-wide canvas into 1600 units.
            Room scaled = new Room(r.CanvasWidth / zoom, r.CanvasHeight / zoom,
                                   r.HudBand / zoom, r.PixelsPerUnit * zoom,
                                   r.BagRows, r.ChestRows, r.ChestColumns,
                                   r.ControlsWide, r.ControlsNarrow,
                                   r.CraftingShown, r.BagColumns, r.CraftingWidth);
            return usual ? Arrange(scaled, Left, BagPadX, zoom)
                         : Arrange(scaled, TightSide, TightPad, zoom);
        }

        public static float ZoomFor(Room r)
        {
            // If the usual frame fits, wanted is its width and the width zoom is 1. If only the
            // tight frame fits, wanted equals the canvas width, again giving 1. Only when even the
            // tight frame is too wide does wanted become the tight width, making the zoom canvas /
            // tight.
            float wanted = Math.Min(NeededWidth(r, FullPitch, Left, BagPadX),
                                    Math.Max(NeededWidth(r, FullPitch, TightSide, TightPad), r.CanvasWidth));
            float widthZoom = wanted <= r.CanvasWidth + 0.01f ? 1f : r.CanvasWidth / wanted;
            // Compares the room left by the HUD with the full-pitch needed height plus top margin
            // and clearance, capped at 1.
            float heightZoom = Math.Min(1f, Math.Max(0f, r.CanvasHeight - r.HudBand)
                                          / (NeededHeight(r, FullPitch) + Top + HudClear));
            float zoom = Math.Min(widthZoom, heightZoom);
            if (zoom >= 1f) { return 1f; }
            // The zoom never drops below the ratio that keeps pitch at SmallestPitch. At 1 pixel
            // per unit that floor is 45/62, about 0.73.
            return Math.Max(zoom, SmallestPitch(r.PixelsPerUnit) / FullPitch);
        }

        private static bool UsualFrame(Room r, float zoom)
        {
            // Comparing the scaled need with the real canvas is the same test as the full need
            // against the canvas divided by zoom.
            return NeededWidth(r, FullPitch, Left, BagPadX) * zoom <= r.CanvasWidth + 0.01f;
        }

        private static Windows Arrange(Room r, float side, float pad, float zoom)
        {
            float budget = Budget(r.CanvasHeight, r.HudBand);
            // Pitch stays 62 in layout units; any shrinking comes from the zoom the boxes are
            // drawn under.
            float pitch = FullPitch;
            Box equipment = new Box(side, Top, EquipmentWidth, Math.Min(budget, EquipmentContent));

            float span = BagSpan(r, pitch, pad);
            float extra = r.Chest ? ChestSpan(r, pitch, pad) : 0f;
            // Room left for bag and chest after margins, equipment, crafting and the gaps between
            // windows: three gaps with a chest, two without.
            float avail = Math.Max(0f, r.CanvasWidth - 2f * side - EquipmentWidth - r.CraftingWidth
                                       - (r.Chest ? 3f : 2f) * WindowGap);
            // When bag and chest overflow, the chest takes its proportional share but at least
            // 318, and the bag takes the rest, at least 1. With avail 800 and spans 528 + 528, the
            // chest gets max(318, 400) = 400 and the bag 400.
            if (span + extra > avail + 0.01f)
            {
                float minExtra = r.Chest ? (ControlsWidth + 2f * ChestPadX) : 0f;
                extra = r.Chest ? Math.Max(minExtra, avail * extra / (span + extra)) : 0f;
                span = Math.Max(1f, avail - extra);
            }

            float bagContent = BagContent(r.BagRows, pitch);
            float bagHeight = Math.Min(budget, BagHeight(r.BagRows, pitch));
            Box bag = new Box(equipment.Right + WindowGap, Top, span, bagHeight);
            // The viewport is the grid area left after the top and foot, never more than the
            // content, so BagScrolls turns on once the budget clips the bag.
            float bagViewport = Math.Max(0f, Math.Min(bagContent, bagHeight - BagGridTop - BagFoot));

            Box chest = default(Box);
            float gridTop = 0f, viewportWidth = 0f, viewport = 0f, contentWidth = 0f, content = 0f;
            float controlsWidth = 0f;
            bool controlsWide = false;
            if (r.Chest)
            {
                float fullWidth = ChestGridWidth(r.ChestColumns, pitch);
                float fullContent = r.ChestRows * pitch;
                // The viewport never exceeds the full grid, so a chest narrowed by the split
                // scrolls across.
                viewportWidth = Math.Min(fullWidth, Math.Max(0f, extra - 2f * pad));
                controlsWidth = Math.Max(0f, extra - 2f * pad);
                // Wide controls are decided from the visible width here, not from the full grid
                // width.
                controlsWide = ChestControlsWide(viewportWidth);
                gridTop = FullCell + (controlsWide ? r.ControlsWide : r.ControlsNarrow) + ControlsGap;
                // Clipped to the budget like the bag, and the vertical viewport is whatever
                // remains below the controls.
                float height = Math.Min(budget, gridTop + fullContent + ChestPadY);
                chest = new Box(bag.Right + WindowGap, Top, extra, height);
                viewport = Math.Max(0f, Math.Min(fullContent, height - gridTop - ChestPadY));
                contentWidth = fullWidth;
                content = fullContent;
            }

            // The frame's pad is passed as both the bag pad and the chest pad.
            return new Windows(pitch, budget, equipment, bag, bagViewport, bagContent,
                               chest, gridTop, viewportWidth, viewport, contentWidth, content,
                               controlsWidth, controlsWide, side, pad, pad, zoom);
        }

        /// <summary>
        /// Result of one layout pass. The boxes are in layout units, and Zoom is the factor they
        /// are drawn under.
        /// </summary>
        public readonly struct Windows
        {
            public readonly float Pitch;
            public readonly float Budget;
            public readonly float Side;
            public readonly float BagPad;
            public readonly float ChestPad;
            public readonly float Zoom;
            public readonly Box Equipment;
            public readonly Box Bag;
            public readonly Box Chest;
            public readonly float BagViewport;
            public readonly float BagContent;
            public readonly float ChestGridTop;
            public readonly float ChestViewportWidth;
            public readonly float ChestViewport;
            public readonly float ChestContentWidth;
            public readonly float ChestContent;
            public readonly float ControlsWidth;
            public readonly bool ControlsWide;

            internal Windows(float pitch, float budget, Box equipment, Box bag, float bagViewport,
                             float bagContent, Box chest, float gridTop, float viewportWidth, float viewport,
                             float contentWidth, float content, float controlsWidth, bool controlsWide,
                             float side = Left, float bagPad = BagPadX, float chestPad = ChestPadX,
                             float zoom = 1f)
            {
                Pitch = pitch;
                Budget = budget;
                Side = side;
                BagPad = bagPad;
                ChestPad = chestPad;
                Zoom = zoom;
                Equipment = equipment;
                Bag = bag;
                BagViewport = bagViewport;
                BagContent = bagContent;
                Chest = chest;
                ChestGridTop = gridTop;
                ChestViewportWidth = viewportWidth;
                ChestViewport = viewport;
                ChestContentWidth = contentWidth;
                ChestContent = content;
                ControlsWidth = controlsWidth;
                ControlsWide = controlsWide;
            }

            public float Scale { get { return Pitch / FullPitch; } }
            /// <summary>
            /// A default Box has width 0, so this is false when no chest was laid out.
            /// </summary>
            public bool HasChest { get { return Chest.Width > 0f; } }
            /// <summary>
            /// The scroll flags share the 0.01 tolerance so that rounding alone does not report a
            /// scroll.
            /// </summary>
            public bool BagScrolls { get { return BagContent > BagViewport + 0.01f; } }
            public bool ChestScrolls { get { return ChestContent > ChestViewport + 0.01f; } }
            public bool ChestScrollsAcross { get { return ChestContentWidth > ChestViewportWidth + 0.01f; } }

            public float EquipmentPageHeight
            {
                // The space left for the page after padding, the gap and the slot block. At the
                // full 593 this is 379, matching EquipmentPage.
                get { return Math.Max(0f, Equipment.Height - 2f * EquipmentPadY - SlotBlockGap - SlotBlock); }
            }

            /// <summary>
            /// The slot block sits 12 above the bottom edge, so at height 593 its top is 401.
            /// </summary>
            public float SlotBlockTop { get { return Equipment.Height - EquipmentPadY - SlotBlock; } }
        }
    }
}
