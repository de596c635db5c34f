// Stands in for the core plug-in's widget kit (CyriBex.UI.Kit): a factory that builds plain
// widgets on the Unity stand-in, each a GameObject with a RectTransform, Image and TMP text
// children, keeping its values and firing its events. Nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public static class Kit
    {
        // A child object with a RectTransform and component T, filling its parent.
        internal static T Make<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<T>() ?? go.AddComponent<T>();
        }

        internal static RectTransform Rect(Transform parent, string name) => Make<RectTransform>(parent, name);

        public static TextMeshProUGUI Label(Transform parent, string name, string text)
        {
            var label = Make<TextMeshProUGUI>(parent, name);
            Theme.NormalizeText(label);
            label.text = text;
            return label;
        }

        public static string Word(string token, string fallback) => Lang.T(token, fallback);

        public static KitPanel Panel(Transform parent, string title, float width)
        {
            var panel = Make<KitPanel>(parent, "CyriBex.Panel");
            panel.Build(title, width);
            return panel;
        }

        // A modal panel with the question and two buttons; confirm runs on the first.
        public static KitPanel Confirm(string title, string question, string confirmText, string cancelText, Action confirm)
        {
            var panel = Panel(null, title, 360f);
            Label(panel.Content, "Question", question);
            Button(panel.Content, confirmText, () => { UnityEngine.Object.Destroy(panel.gameObject); confirm?.Invoke(); });
            Button(panel.Content, cancelText, () => UnityEngine.Object.Destroy(panel.gameObject));
            return panel;
        }

        public static KitButton Button(Transform parent, string label, Action click, bool primary = true)
        {
            var button = Make<KitButton>(parent, "CyriBex.Button");
            button.Build(label, click);
            return button;
        }

        public static KitSection Section(Transform parent, string label, string meta = null, bool small = false)
        {
            var section = Make<KitSection>(parent, "CyriBex.Section");
            section.Build(label, meta);
            return section;
        }

        public static KitList List(Transform parent, float height)
        {
            var list = Make<KitList>(parent, "CyriBex.List");
            list.Build(height);
            return list;
        }

        public static KitSlot Slot(Transform parent, SlotSize size = SlotSize.Action)
        {
            var slot = Make<KitSlot>(parent, "CyriBex.Slot");
            slot.Build(size);
            return slot;
        }

        // An inventory cell: a slot of the given size.
        public static KitSlot InventorySlot(Transform parent, SlotSize size) => Slot(parent, size);

        // The item a slot's tooltip describes.
        public static void ItemTooltip(KitSlot slot, ItemDrop.ItemData item, int quality = -1)
        {
            if (slot != null) slot.TipItem = item;
        }

        public static KitStat Stat(Transform parent, string label, string value)
        {
            var stat = Make<KitStat>(parent, "CyriBex.Stat");
            stat.Build(label, value);
            return stat;
        }

        public static KitMeter Meter(Transform parent, string glyph = null, bool compact = false)
        {
            var meter = Make<KitMeter>(parent, "CyriBex.Meter");
            meter.Build(glyph);
            return meter;
        }

        public static KitToggle Toggle(Transform parent, string label, bool value, Action<bool> changed)
        {
            var toggle = Make<KitToggle>(parent, "CyriBex.Toggle");
            toggle.Build(label, value, changed);
            return toggle;
        }

        public static KitSearch Search(Transform parent, string placeholder, Action<string> changed)
        {
            var search = Make<KitSearch>(parent, "CyriBex.Search");
            search.Build(placeholder, changed);
            return search;
        }

        public static KitTextField TextField(Transform parent, string value, Action<string> committed)
        {
            var field = Make<KitTextField>(parent, "CyriBex.TextField");
            field.Build(value, committed);
            return field;
        }

        public static KitDropdown Dropdown(Transform parent, string[] options, int index, Action<int> chosen, bool compact = false)
        {
            var dropdown = Make<KitDropdown>(parent, "CyriBex.Dropdown");
            dropdown.Build(options, index, chosen);
            return dropdown;
        }

        public static KitTabStrip TabStrip(Transform parent, bool compact = false) => Make<KitTabStrip>(parent, "CyriBex.Tabs");

        public static KitCountdownBadge CountdownBadge(Transform parent) => Badge(parent, "CyriBex.Countdown");
        public static KitCountdownBadge SlotKeyBadge(Transform parent) => Badge(parent, "CyriBex.KeyBadge");

        static KitCountdownBadge Badge(Transform parent, string name)
        {
            var badge = Make<KitCountdownBadge>(parent, name);
            badge.Text = Label(badge.transform, "Text", "");
            badge.gameObject.SetActive(false);
            return badge;
        }

        public static KitToast Toast(Transform parent, string text, string glyph)
        {
            var toast = Make<KitToast>(parent, "CyriBex.Toast");
            Make<Image>(toast.transform, "Glyph").sprite = Glyphs.Get(glyph);
            toast.Text = Label(toast.transform, "Text", "");
            toast.Show(text);
            return toast;
        }

        // A strip with a glyph and an instruction text.
        public static RectTransform AccentStrip(Transform parent, string glyph, string text)
        {
            var strip = Rect(parent, "CyriBex.AccentStrip");
            strip.gameObject.AddComponent<Image>().color = Theme.Soft(Theme.Heading, 0.12f);
            Make<Image>(strip, "Glyph").sprite = Glyphs.Get(glyph);
            Label(strip, "Text", text);
            return strip;
        }

        public static KitProgress Progress(Transform parent, KitProgress.Kind kind, float radius)
        {
            var bar = Make<KitProgress>(parent, "CyriBex.Progress");
            bar.Fill = Make<Image>(bar.transform, "Fill");
            bar.Set(0f);
            return bar;
        }

        // A lock mark on an inventory cell, shown over its icon.
        public static KitSlotLock SlotLock(Transform cell, Transform icon)
        {
            var mark = Make<KitSlotLock>(cell, "CyriBex.SlotLock");
            if (icon != null && icon.parent == cell) mark.transform.SetSiblingIndex(icon.GetSiblingIndex() + 1);
            mark.Glyph = Make<Image>(mark.transform, "Glyph");
            mark.Glyph.sprite = Glyphs.Get("lock");
            mark.Show(false, false);
            return mark;
        }
    }
}
