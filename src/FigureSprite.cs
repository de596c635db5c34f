using UnityEngine;

/* A transparent, body-shaped sprite used as the pick target over the
 * character preview. Coverage comes from Layout3Rules.FigureContains and is
 * stored only in the alpha channel.
 */
namespace CyriBex.Inventory {
    internal static class FigureSprite {
        const int Scale = 2; // texels per figure unit
        const int Samples = 2; // per-axis coverage sub-samples per texel
        static Sprite _sprite;
        static Texture2D _texture;

        public static Sprite Get() {
            if (_sprite != null) return _sprite;
            // At Scale 2 this covers a figure 100 by 250 units.
            int w = 200;
            int h = 500;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                name = "CyriBex.Figure"
            };
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            _texture = tex;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    int covered = 0;
                    for (int sy = 0; sy < Samples; sy++) {
                        for (int sx = 0; sx < Samples; sx++) {
                            // Covered texels stay pure white; coverage lives
                            // only in the alpha.
                            float bx = (x + (sx + 0.5f) / Samples) / Scale;
                            // Rows are flipped: texel row 0 samples figure y near 249.75. Samples
                            // sit at quarter and three-quarter texel offsets.
                            float by = (h - 1 - y + (sy + 0.5f) / Samples) / Scale;
                            if (Layout3Rules.FigureContains(bx, by)) covered++;
                        }
                    }
                    pixels[y * w + x] = new Color32(
                        255, 255, 255,
                        (byte)(255 * covered / (Samples * Samples)));
                }
            }
            _texture.SetPixels32(pixels);
            // Not readable after upload: the CPU copy is released.
            _texture.Apply(false, true);
            // Pivot at the bottom centre, 100 pixels per unit.
            _sprite = Sprite.Create(_texture,
                new Rect(0f, 0f, w, h), new Vector2(0.5f, 0f), 100f);
            _sprite.name = "CyriBex.Figure";
            return _sprite;
        }

        public static void Release() {
            // After Release, the next Get builds a fresh sprite and texture.
            if (_sprite != null) { Object.Destroy(_sprite); }
            if (_texture != null) { Object.Destroy(_texture); }
            _sprite = null;
            _texture = null;
        }
    }
}
