// Stands in for UnityEngine.UI, Unity's widget library: components that hold what the plug-in sets
// on them (colours, sprites, layout settings, scroll positions). Nothing is drawn or laid out.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
        public float pixelsPerUnitMultiplier = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public virtual bool IsInteractable() => interactable;
    }

    // A button: a press (submit) runs what the screen wired to it.
    public class Button : Selectable, ISubmitHandler
    {
        public System.Action onClick;

        public void OnSubmit(BaseEventData eventData) => onClick?.Invoke();
    }
    public class Scrollbar : Selectable { }

    public class ScrollRect : UIBehaviour
    {
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true;

        // Content here never glides, so there is no motion to stop.
        public void StopMovement() { }

        // The wheel moves the content along the enabled axes (wheel up moves it down).
        public virtual void OnScroll(PointerEventData data)
        {
            if (content == null) return;
            var d = data.scrollDelta;
            content.anchoredPosition += new Vector2(horizontal ? d.x : 0f, vertical ? -d.y : 0f);
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout;
        public float minWidth = -1f, minHeight = -1f, preferredWidth = -1f, preferredHeight = -1f;
        public int layoutPriority = 1;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public TextAnchor childAlignment;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth, childControlHeight;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

        public Vector2 cellSize = new Vector2(100f, 100f), spacing;
        public Constraint constraint;
        public int constraintCount = 2;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit;
    }
}
