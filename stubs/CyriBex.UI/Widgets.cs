// Stands in for the core plug-in's widgets (CyriBex.UI): components that build their children on
// the Unity stand-in, keep what is set on them and fire their events when used. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // A window: a head with the title, a slot and an end area, and a content area below.
    public class KitPanel : UIBehaviour
    {
        public RectTransform Head, HeadSlot, HeadEnd, Content;
        public TextMeshProUGUI Title;
        bool _compact;

        internal void Build(string title, float width)
        {
            var rt = (RectTransform)transform;
            rt.sizeDelta = new Vector2(width, rt.sizeDelta.y);
            gameObject.AddComponent<Image>().color = Theme.Tip;
            // The panel stacks its head and content and fits its height to them.
            gameObject.AddComponent<VerticalLayoutGroup>();
            gameObject.AddComponent<ContentSizeFitter>();
            Head = Kit.Rect(transform, "Head");
            Title = Kit.Label(Head, "Title", title ?? "");
            Title.font = Theme.HeadingFont;
            HeadSlot = Kit.Rect(Head, "Slot");
            HeadEnd = Kit.Rect(Head, "End");
            Content = Kit.Rect(transform, "Content");
            Content.gameObject.AddComponent<VerticalLayoutGroup>();
            if (title == null) Head.gameObject.SetActive(false);
        }

        // A close button at the head's end.
        public void AddClose(Action close) => Kit.Button(HeadEnd, "", close).Glyph = "close";

        public void UseCompactHeader() => _compact = true;

        // Narrows the title to the head's width less what its slot and end take.
        public void FitTitle()
        {
            float room = Head.rect.width - HeadSlot.rect.width - HeadEnd.rect.width;
            Title.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(0f, room));
            Title.fontSize = Theme.TextSize(_compact ? TextRole.Value : TextRole.Body);
        }
    }

    public class KitButton : Selectable, ISubmitHandler
    {
        public bool Compact, Square, GlyphUsesTextColor, On;
        public float FixedHeight, GlyphSize;
        public string HoverName;
        TextMeshProUGUI _label;
        Image _glyph;
        Action _click;

        internal void Build(string label, Action click)
        {
            gameObject.AddComponent<Image>();
            _glyph = Kit.Make<Image>(transform, "Glyph");
            _label = Kit.Label(transform, "Label", label);
            _click = click;
        }

        public string Label { get => _label.text; set => _label.text = value; }
        public string Glyph { get => _glyph.sprite?.name; set => _glyph.sprite = Glyphs.Get(value); }
        public bool Interactable { get => interactable; set => interactable = value; }

        // A glyph that filters, shown before the label.
        public void SetFilterGlyph(string glyph) => Glyph = glyph;

        // A click or submit runs the action when the button can be used.
        public void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable()) _click?.Invoke();
        }
    }

    public class KitSection : UIBehaviour
    {
        TextMeshProUGUI _label, _meta;

        internal void Build(string label, string meta)
        {
            _label = Kit.Label(transform, "Label", label);
            _meta = Kit.Label(transform, "Meta", meta ?? "");
        }

        public RectTransform Rect => (RectTransform)transform;
        public string Label { get => _label.text; set => _label.text = value; }
        public void SetMeta(string meta) => _meta.text = meta ?? "";
    }

    // A scrolling list: rows go under Content, which a vertical layout and a size fitter stack.
    public class KitList : UIBehaviour
    {
        public RectTransform Content;
        public bool Bare, EveryPass;
        int _touches;

        internal void Build(float height)
        {
            // In a layout the list asks for its height.
            gameObject.AddComponent<LayoutElement>().preferredHeight = height;
            var scroll = gameObject.AddComponent<ScrollRect>();
            scroll.viewport = Kit.Rect(transform, "Viewport");
            // The viewport covers the whole list.
            (scroll.viewport.anchorMin, scroll.viewport.anchorMax, scroll.viewport.sizeDelta) = (Vector2.zero, Vector2.one, Vector2.zero);
            scroll.content = Content = Kit.Rect(scroll.viewport, "Content");
            Content.gameObject.AddComponent<VerticalLayoutGroup>();
            Content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            Height = height;
        }

        public float Height
        {
            get => ((RectTransform)transform).sizeDelta.y;
            set { var rt = (RectTransform)transform; rt.sizeDelta = new Vector2(rt.sizeDelta.x, value); }
        }

        // Marks the content changed, so the list measures it again.
        public void Touch() => _touches++;

        public void Clear()
        {
            foreach (Transform row in Content) UnityEngine.Object.Destroy(row.gameObject);
            Touch();
        }
    }

    // An item cell: icon, count, quality and durability, with click, hover and gamepad focus hooks.
    public class KitSlot : Selectable, IPointerDownHandler
    {
        public Action OnClick;
        public Action<bool> OnHover;
        public Func<bool, KitSlot> GamepadVerticalFocus;
        public bool Chosen, Worn, Dimmed;
        internal SlotSize Size;
        internal ItemDrop.ItemData TipItem;
        Image _icon, _empty;
        TextMeshProUGUI _count, _quality, _emptyLabel;
        Image _durability;
        int _countValue, _qualityValue;
        float? _durabilityValue;

        internal void Build(SlotSize size)
        {
            Size = size;
            gameObject.AddComponent<Image>();
            _empty = Kit.Make<Image>(transform, "Empty");
            _emptyLabel = Kit.Label(transform, "EmptyLabel", "");
            _icon = Kit.Make<Image>(transform, "Icon");
            _count = Kit.Label(transform, "Count", "");
            _quality = Kit.Label(transform, "Quality", "");
            _durability = Kit.Make<Image>(transform, "Durability");
            Clear();
        }

        public Sprite Icon { get => _icon.sprite; set { _icon.sprite = value; _icon.enabled = value != null; } }
        public int Count { get => _countValue; set { _countValue = value; _count.text = value > 1 ? value.ToString() : ""; } }
        public int Quality { get => _qualityValue; set { _qualityValue = value; _quality.text = value > 0 ? value.ToString() : ""; } }
        public float? Durability { get => _durabilityValue; set { _durabilityValue = value; _durability.enabled = value < 1f; } }

        // The caption in place of the count (e.g. a summed count of several stacks).
        public string Number { get => _count.text; set => _count.text = value ?? ""; }

        // Whether the slot shows an item.
        public bool Drawn => Icon != null;

        // What the slot shows when empty: a glyph and a caption.
        public void SetEmpty(string glyph, string label = null)
        {
            _empty.sprite = Glyphs.Get(glyph);
            _emptyLabel.text = label ?? "";
        }

        public void Clear()
        {
            Icon = null;
            Count = 0;
            Quality = 0;
            Durability = null;
            Chosen = Worn = Dimmed = false;
            TipItem = null;
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            if (IsActive() && IsInteractable()) OnClick?.Invoke();
        }
    }

    public class KitStat : UIBehaviour
    {
        public bool Columns;
        public float LeftInset, RightInset, BottomInset;
        public Action<bool> OnHover;
        TextMeshProUGUI _label, _value, _difference;

        internal void Build(string label, string value)
        {
            _label = Kit.Label(transform, "Label", label);
            _value = Kit.Label(transform, "Value", value);
            _difference = Kit.Label(transform, "Difference", "");
        }

        public RectTransform Rect => (RectTransform)transform;

        // The value, with its baseline shown beside it in the tone's colour when it differs.
        public void Set(string value, string baseline, StatMath.Tone tone)
        {
            _value.text = value ?? "";
            SetDifference(baseline == null || baseline == value ? "" : baseline, tone);
        }

        public void SetDifference(string text, StatMath.Tone? tone = null)
        {
            _difference.text = text ?? "";
            _difference.color = tone == StatMath.Tone.Up ? Theme.Good : tone == StatMath.Tone.Down ? new Color(0.9f, 0.35f, 0.3f) : Theme.TextDim;
        }
    }

    // A bar filled to a fraction, with a caption.
    public class KitMeter : UIBehaviour
    {
        public float TrackWidth = 100f, MaxWidth = 200f;
        float Fraction;
        Image _fill;
        TextMeshProUGUI _caption;

        internal void Build(string glyph)
        {
            if (glyph != null) Kit.Make<Image>(transform, "Glyph").sprite = Glyphs.Get(glyph);
            _fill = Kit.Make<Image>(Kit.Rect(transform, "Track"), "Fill");
            _caption = Kit.Label(transform, "Caption", "");
        }

        public void Set(float fraction, string caption)
        {
            Fraction = Mathf.Clamp(fraction, 0f, 1f);
            _fill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, TrackWidth * Fraction);
            _caption.text = caption ?? "";
        }
    }

    public class KitToggle : Selectable, ISubmitHandler
    {
        bool Value;
        Action<bool> _changed;
        Image _check;

        internal void Build(string label, bool value, Action<bool> changed)
        {
            _check = Kit.Make<Image>(transform, "Check");
            Kit.Label(transform, "Label", label);
            _changed = changed;
            SetValueWithoutNotify(value);
        }

        public bool Interactable { get => interactable; set => interactable = value; }

        public void SetValueWithoutNotify(bool value) { Value = value; _check.enabled = value; }

        // Flips and tells the listener.
        public void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            SetValueWithoutNotify(!Value);
            _changed?.Invoke(Value);
        }
    }

    // A text field: Value is committed on submit; Typing is true while any field is being edited.
    public class KitTextField : Selectable, ISubmitHandler
    {
        public static bool Typing { get; private set; }
        public int MaxLength;
        TextMeshProUGUI _text, _placeholder;
        Action<string> _committed;
        string _draft;

        internal void Build(string value, Action<string> committed)
        {
            _placeholder = Kit.Label(transform, "Placeholder", "");
            _text = Kit.Label(transform, "Text", value);
            _committed = committed;
        }

        public string Placeholder { get => _placeholder.text; set => _placeholder.text = value; }
        public bool Interactable { get => interactable; set => interactable = value; }
        public string Value { get => _text.text; set => _text.text = value; }

        // Typed text waits as a draft until submit.
        public void Type(string text)
        {
            if (!IsInteractable()) return;
            _draft = MaxLength > 0 && text.Length > MaxLength ? text.Substring(0, MaxLength) : text;
            Typing = true;
        }

        public void OnSubmit(BaseEventData eventData)
        {
            Typing = false;
            if (_draft == null) return;
            Value = _draft;
            _draft = null;
            _committed?.Invoke(Value);
        }
    }

    // A search box: Query changes fire the listener, and Recount shows how many items match.
    public class KitSearch : UIBehaviour
    {
        public Func<string, int> HitCount;
        TextMeshProUGUI _query, _hits;
        Action<string> _changed;

        internal void Build(string placeholder, Action<string> changed)
        {
            Kit.Label(transform, "Placeholder", placeholder);
            _query = Kit.Label(transform, "Query", "");
            _hits = Kit.Label(transform, "Hits", "");
            _changed = changed;
        }

        public string Query
        {
            get => _query.text;
            set { _query.text = value ?? ""; Recount(); _changed?.Invoke(_query.text); }
        }

        public void Recount() => _hits.text = HitCount == null || Query.Length == 0 ? "" : HitCount(Query).ToString();
    }

    // A button that opens a menu of options; choosing one sets Index and fires the listener.
    public class KitDropdown : Selectable
    {
        public float MenuMinWidth;
        internal bool MenuOpen { get; private set; }
        string[] _options;
        int _index;
        Action<int> _chosen;
        TextMeshProUGUI _caption;

        internal void Build(string[] options, int index, Action<int> chosen)
        {
            _options = options ?? new string[0];
            _caption = Kit.Label(transform, "Caption", "");
            _chosen = chosen;
            Index = index;
        }

        public string Caption { get => _caption.text; set => _caption.text = value; }
        public bool Interactable { get => interactable; set { interactable = value; if (!value) MenuOpen = false; } }
        public int Index { get => _index; set => _index = Math.Clamp(value, -1, _options.Length - 1); }

        public void Toggle() => MenuOpen = !MenuOpen && IsInteractable();

        public IReadOnlyList<string> Options => _options;

        // A player's pick of the option at index: the menu closes and the choice is handed on.
        public void Choose(int index)
        {
            MenuOpen = false;
            if (index < 0 || index >= _options.Length) return;
            Index = index;
            _chosen?.Invoke(index);
        }
    }

    public class KitTab
    {
        internal Action Click;
        public bool Open;
    }

    public class KitTabStrip : UIBehaviour
    {
        readonly List<KitTab> Tabs = new List<KitTab>();

        public KitTab Tab(string label, Action click)
        {
            Kit.Button(transform, label, click);
            var tab = new KitTab { Click = click };
            Tabs.Add(tab);
            return tab;
        }
    }

    // A small caption over a slot, shown while it has text; urgent text takes the heading colour.
    public class KitCountdownBadge : UIBehaviour
    {
        internal TextMeshProUGUI Text;

        public void Set(string text, bool urgent)
        {
            Text.text = text ?? "";
            Text.color = urgent ? Theme.Heading : Theme.Text;
            gameObject.SetActive(Text.text.Length > 0);
        }
    }

    public class KitToast : UIBehaviour
    {
        internal TextMeshProUGUI Text;

        public RectTransform Rect => (RectTransform)transform;

        public void Show(string text)
        {
            Text.text = text ?? "";
            gameObject.SetActive(true);
        }
    }

    public class KitProgress : UIBehaviour
    {
        public enum Kind { Base, Tight }

        internal Image Fill;
        float Value;
        bool _accent;

        public bool Accent { get => _accent; set { _accent = value; Fill.color = value ? Theme.Heading : Theme.TextDim; } }

        public void Set(float value)
        {
            Value = Mathf.Clamp(value, 0f, 1f);
            Fill.rectTransform.anchorMax = new Vector2(Value, 1f);
        }
    }

    // A lock glyph on a cell: solid when locked, faint while hovered in lock mode, hidden otherwise.
    public class KitSlotLock : UIBehaviour
    {
        internal Image Glyph;

        public void Show(bool locked, bool hover)
        {
            gameObject.SetActive(locked || hover);
            Glyph.color = Theme.Soft(Theme.Text, locked ? 1f : 0.4f);
        }
    }

    // The crafting panel's strip of tabs other plug-ins host; Open shows the tab with that id.
    public class KitHostStrip : UIBehaviour
    {
        static readonly List<string> Hosted = new List<string>();
        string Opened;

        public static ICollection<string> Offered() => Hosted.ToArray();

        public void Open(string id) => Opened = Hosted.Contains(id) ? id : null;

        // The id of the open tab, or null.
        public string Active => Opened;
    }
}
