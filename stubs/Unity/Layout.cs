// Stands in for UnityEngine's UI layout pieces: a RectTransform that keeps its anchors, sizes and
// pivot and works out its rect and corners from its parent's, canvases and canvas groups that
// hold their settings, and the screen size. Nothing is drawn.
using System;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition, sizeDelta = new Vector2(100f, 100f), pivot = new Vector2(0.5f, 0.5f);

        Rect ParentRect => parent is RectTransform p ? p.rect : default;

        // Size from the anchors' span of the parent plus sizeDelta; origin at the pivot.
        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The pivot sits at the anchor point (anchors lerped by pivot) moved by anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                var p = ParentRect;
                Vector3 at = p.min + Vector2.Scale(p.size, Vector2.Lerp(anchorMin, anchorMax, pivot)) + anchoredPosition;
                return new Vector3(at.x, at.y, base.localPosition.z);
            }
            set
            {
                var p = ParentRect;
                anchoredPosition = (Vector2)value - p.min - Vector2.Scale(p.size, Vector2.Lerp(anchorMin, anchorMax, pivot));
                base.localPosition = new Vector3(0f, 0f, value.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var s = sizeDelta;
            s[i] = size - ParentRect.size[i] * (anchorMax[i] - anchorMin[i]);
            sizeDelta = s;
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;
        public float scaleFactor = 1f, referencePixelsPerUnit = 100f;

        // Called by GameObject.RunFrame once the frame's updates are done, as Unity does before drawing.
        internal static void Render() => willRenderCanvases?.Invoke();
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
        public bool blocksRaycasts = true;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}
