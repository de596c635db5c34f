// Stands in for UnityEngine's rendering and physics pieces the model preview and sprites touch:
// cameras, lights, textures, sprites, renderers, LOD groups, animators, colliders and bodies that keep what is
// set on them. Camera.Render draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask = -1;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f, depth, aspect = 1f;
        public bool allowMSAA = true;
        public RenderTexture targetTexture;

        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float intensity = 1f;
        public LightRenderMode renderMode;
        public LightShadows shadows;
        public int cullingMask = -1;
    }

    public class Material : Object { }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color32[] _pixels;

        /// <summary>
        /// Format and mipChain are ignored here; Unity sets the texture's format and mipmap chain
        /// from them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();

        // Copies from RenderTexture.active, where nothing is ever drawn: the pixels read are clear.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    _pixels[(destY + y) * width + destX + x] = default;
        }
        /// <summary>
        /// Apply does nothing in this stub, where Unity uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        public int antiAliasing = 1;
        public bool useMipMap, autoGenerateMips = true;
        bool _created;

        /// <summary>
        /// Depth and format are ignored here; Unity keeps them as the depth buffer bits and colour
        /// format.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create() => _created = true;
        public bool IsCreated() => _created;
        public void Release() => _created = false;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public float pixelsPerUnit { get; private set; }

        /// <summary>
        /// Rect and pivot are dropped here, while Unity's Sprite stores and exposes both.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, pixelsPerUnit = pixelsPerUnit };
    }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public bool receiveShadows = true;
    }

    // Levels of detail of a model; the forced level is kept (-1: by distance).
    public class LODGroup : Component
    {
        public int forcedLOD = -1;
        public void ForceLOD(int index) => forcedLOD = index;
    }

    public class Animator : Behaviour
    {
        public AnimatorUpdateMode updateMode;
        public AnimatorCullingMode cullingMode;
        readonly Dictionary<string, bool> _bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => _bools[name] = value;
        public bool GetBool(string name) => _bools.TryGetValue(name, out var value) && value;
        /// <summary>
        /// Update advances nothing here, unlike Unity, which steps the animator's state by
        /// deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }
    }

    // A collider here is a point at its object's position.
    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public Vector3 ClosestPoint(Vector3 position) => transform.position;
    }

    public class Rigidbody : Component
    {
        public bool useGravity = true, isKinematic, detectCollisions = true;
    }
}
