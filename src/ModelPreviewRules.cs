/*
 * Holds the preview's constants and the scene-free calculations it relies on: view and texture
 * sizing, camera distance, draw throttling, drag rotation, color quantization, and comparing and
 * formatting equipment fingerprints.
 */
using System;

namespace CyriBex.Inventory
{
    public static class ModelPreviewRules
    {
        /// <summary>
        /// Labels for the fingerprint slots; the array's length is HashCount, and its order must
        /// match the writes in ModelPreview.Read.
        /// </summary>
        public static readonly string[] HashNames =
        {
            "model", "skinR", "skinG", "skinB", "hairR", "hairG", "hairB",
            "left", "leftVar", "leftQ", "right", "rightQ", "chest", "legs",
            "helmet", "shoulder", "shoulderVar", "shoulderQ", "beard", "hair",
            "utility", "leftBack", "leftBackVar", "leftBackQ", "rightBack", "rightBackQ",
            "trinket"
        };

        /// <summary>
        /// Layer for the clone; ModelPreview's int.MinValue mask is exactly this bit.
        /// </summary>
        public const int Layer = 31;
        public const int SettleSteps = 20;
        public const float SettleStep = 0.5f;
        public const float PlaceX = 10000f, PlaceY = 10000f, PlaceZ = 10000f;
        public const float PollSeconds = 0.25f;
        public const float DegreesPerPixel = 0.4f;
        public const float InitialYaw = 18f;
        public const int MinTexture = 64;
        public const int MaxTexture = 2048;
        public const float ViewMinX = 0.04f, ViewMaxX = 0.96f, ViewBottom = 30f, ViewTop = 14f;
        public const float Supersample = 1f;
        public const float DrawSeconds = 1f / 30f;
        public const float Undrawn = float.NegativeInfinity;
        public const float FieldOfView = 27f;
        public const float FrameHeight = 2.2f, FrameWidth = 1.4f;
        public const float LookHeight = 0.98f;
        const float BootSole = -0.1f;

        /// <summary>
        /// True when a rig or snapshot exists without a view to show it, e.g. rig true and view
        /// false.
        /// </summary>
        public static bool Orphaned(bool rig, bool portrait, bool view)
        {
            return (rig || portrait) && !view;
        }

        public static bool Maintain(bool clone, bool shown)
        {
            return clone && shown;
        }

        /// <summary>
        /// Panel height left after the 30 and 14 unit insets, never negative; e.g. 600 gives 556
        /// and 30 gives 0.
        /// </summary>
        public static float ViewHeight(float modelHeight)
        {
            return Math.Max(0f, modelHeight - ViewBottom - ViewTop);
        }

        /// <summary>
        /// Due once DrawSeconds (1/30 s) have passed or when the clock went backwards; a last time
        /// of negative infinity is always due.
        /// </summary>
        public static bool DrawDue(float now, float last)
        {
            return now < last || now - last >= DrawSeconds;
        }

        public static float GroundHeight(float modelHeight)
        {
            return ViewBottom + ViewHeight(modelHeight) * 0.0090909f;
        }

        /// <summary>
        /// Distance at which a FrameHeight by FrameWidth box fits the field of view both ways. At
        /// 27 degrees tan(13.5) is about 0.240, so height needs 1.1 / 0.240 = 4.58; at aspect 0.662
        /// width needs 0.7 / 0.159 = 4.40, so 4.58 is used, while at aspect 0.5 width needs 5.83
        /// and wins.
        /// </summary>
        public static float CameraDistance(float fovDegrees, float aspect)
        {
            double half = Math.Tan(fovDegrees * Math.PI / 360d);
            if (half <= 0d) { return 4f; }
            if (aspect <= 0f) { aspect = 1f; }
            double byHeight = (FrameHeight / 2d) / half;
            double byWidth = (FrameWidth / 2d) / (half * aspect);
            return (float)Math.Max(byHeight, byWidth);
        }

        public static int NormalizeAppearanceHash(int hash)
        {
            return hash == 371857150 ? 0 : hash;
        }

        public static int HashCount { get { return HashNames.Length; } }

        /// <summary>
        /// Maps a 0..1 channel to 0..255; NaN and values at or below 0 give 0, values at or above 1
        /// give 255, and 0.5 gives 128.
        /// </summary>
        public static int Channel(float value)
        {
            if (float.IsNaN(value) || value <= 0f) { return 0; }
            if (value >= 1f) { return 255; }
            return (int)Math.Round(value * 255f);
        }

        public static void TextureSize(float width, float height, out int w, out int h)
        {
            w = Fit(width);
            h = Fit(height);
        }

        /// <summary>
        /// Dragging right (positive pixels) lowers the yaw by 0.4 degrees per pixel.
        /// </summary>
        public static float Turn(float yaw, float pixels)
        {
            return yaw - pixels * DegreesPerPixel;
        }

        /// <summary>
        /// A null or wrongly sized array counts as different, which leads to a re-apply.
        /// </summary>
        public static bool Same(int[] a, int[] b)
        {
            if (a == null || b == null || a.Length != HashCount || b.Length != HashCount) { return false; }
            for (int i = 0; i < HashCount; i++)
            {
                if (a[i] != b[i]) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Slots beyond HashNames are labelled by their index.
        /// </summary>
        public static string Status(bool rig, int width, int height, int[] hashes)
        {
            if (!rig) { return "model rig=no"; }
            string prefix = "model rig=yes rt=" + width + "x" + height + " hashes=";
            if (hashes == null || hashes.Length == 0) { return prefix + "-"; }
            string[] parts = new string[hashes.Length];
            for (int i = 0; i < hashes.Length; i++)
            {
                string name = i < HashNames.Length ? HashNames[i] : i.ToString();
                parts[i] = name + ":" + hashes[i];
            }
            return prefix + string.Join(",", parts);
        }

        /// <summary>
        /// Rounds, then clamps to 64..2048; e.g. 63.4 gives 64 and 3000 gives 2048.
        /// </summary>
        static int Fit(float value)
        {
            int i = (int)Math.Round(value);
            if (i < MinTexture) { return MinTexture; }
            if (i > MaxTexture) { return MaxTexture; }
            return i;
        }
    }
}
