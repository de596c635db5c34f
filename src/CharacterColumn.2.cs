using System.Collections.Generic;
using CyriBex.UI;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    // the left document column: Character / Skills / Stats in one panel
    internal sealed class CharacterColumn : MonoBehaviour
    {
        /// <summary>
        /// These are indices into _pages, _tabs and Layout3Rules.ColumnTabs alike.
        /// </summary>
        private const int Character = 0, SkillsPage = 1, StatsPage = 2;
        /// <summary>
        /// Both are static, so the open tab and the skill order outlive this component. Build
        /// reopens the tab last shown.
        /// </summary>
        private static int _tab;
        private static SkillOrder _order;

        private readonly List<HudEffectBoard.Line> _effectLines = new List<HudEffectBoard.Line>();
        private readonly RectTransform[] _pages = new RectTransform[3];
        private readonly KitTab[] _tabs = new KitTab[3];
        private readonly List<WornSlot> _slots = new List<WornSlot>();
        private InventoryGui _gui;
        private KitStat _armour;
        private string _armourText;
        private TMPro.TextMeshProUGUI _name;
        private string _shape;
        private List<Entry> _entries = new List<Entry>();
        private int _hover = -1;
        private RectTransform _card;
        private string _cardText;
        private KitSection _skillCount;
        private KitButton _sort;
        private KitList _skills;
        private KitList _character;
        private string _skillShape;
        private float _next;
        /// <summary>
        /// NaN compares unequal to every reading, so the first pass always writes the armour value.
        /// </summary>
        private float _armourRead = float.NaN;
        private string _nameRead;

        /// <summary>
        /// The last values written to a worn slot, kept so a refresh can skip a slot whose facts
        /// haven't changed.
        /// </summary>
        private sealed class WornSlot
        {
            public Layout3Rules.Worn Def;
            public KitSlot Slot;
            public TMPro.TMP_Text Label;
            public TMPro.TMP_Text Amount;
            public UITooltip Tip;
            public bool Dim;
            public Sprite Icon;
            public int Count;
            public int Quality;
            public float? Durability;
            public bool Drawn;
        }

        // The inventory's own right half keeps the player figure
        public RectTransform Model { get; private set; }

        /// <summary>
        /// Builds the panel over the whole of its parent. With slots false, no worn slots are made
        /// and the model gets the height they would have used.
        /// </summary>
        public static GameObject Build(InventoryGui gui, RectTransform parent, bool slots)
        {
            GameObject go = new GameObject("CyriBex.Equipment", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform root = (RectTransform)go.transform;
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = root.offsetMax = Vector2.zero;
            CharacterColumn c = go.AddComponent<CharacterColumn>();
            c._gui = gui;
            c.BuildTabs();
            c.BuildCharacter(slots);
            c.BuildSkills();
            c._pages[StatsPage] = c.Page("Stats");
            c.Show(_tab);
            return go;
        }

        private RectTransform Page(string name)
        {
            RectTransform p = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            p.SetParent(transform, false);
            p.anchorMin = Vector2.zero;
            p.anchorMax = Vector2.one;
            p.offsetMin = p.offsetMax = Vector2.zero;
            return p;
        }

        private void BuildTabs()
        {
            KitTabStrip strip = Kit.TabStrip(Layout3.Space(transform, "Tabs", 0f, 0f, 254f, 34f));
            RectTransform st = (RectTransform)strip.transform;
            st.anchorMin = Vector2.zero;
            st.anchorMax = Vector2.one;
            st.offsetMin = st.offsetMax = Vector2.zero;
            for (int i = 0; i < _tabs.Length; i++)
            {
                // Each click handler needs its own copy of the index. A lambda over i would see
                // the loop's final value, 3, which is out of range.
                int n = i;
                _tabs[i] = strip.Tab(Layout3Rules.ColumnTabs[i], () => Show(n));
            }
        }

        private void BuildCharacter(bool slots)
        {
            RectTransform page = _pages[Character] = Page("Character");
            // the shared column scroller, in place of the gear site's own ScrollRectEx: the
            // panel kit's drag bar gets in between and has to be able to veto.
            _character = Kit.List(page, 0f);
            _character.Bare = true;
            _character.EveryPass = true;
            // the kit list insets its content by 10px each side; this page is all absolute,
            // so give it the panel's own span.
            RectTransform viewport = (RectTransform)_character.transform;
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = Vector2.zero;
            // The viewport fills the panel but reaches 12px past its right edge and leaves the top
            // 42px for the tab strip.
            viewport.offsetMax = new Vector2(12f, -42f);
            ((VerticalLayoutGroup)_character.Content.GetComponent<VerticalLayoutGroup>()).enabled = false;
            ((ContentSizeFitter)_character.Content.GetComponent<ContentSizeFitter>()).enabled = false;
            // With the layout group and the fitter off, the content height is fixed here and the
            // page positions its own children.
            _character.Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 337f);
            RectTransform body = Layout3.Space(_character.Content, "CharacterBody", 0f, -42f, 254f, 379f);
            // The model grows from 180 to 242 when there are no slots.
            float modelHeight = slots ? 180f : 242f;
            Model = Layout3.Space(body, "Model", 64f, 42f, 126f, modelHeight);
            HudParts.Box(Model, Theme.Soft(Color.black, 0.16f), new Color(0f, 0f, 0f, 0f), Theme.RadiusWindow, 1f);
            // The model stands on the panel's dim floor line, not touching the frame:
            // ModelBackdrop's ratio puts the feet (y = -0.05) that far above the frame.
            float groundHeight = ModelPreviewRules.GroundHeight(modelHeight);
            // The floor line is centred in the 126px model box, so (126 − 56.7) / 2 = 34.65px in
            // from each side.
            float groundWidth = 56.7f;
            Image ground = HudParts.Box(Layout3.Space(Model, "Ground",
                (126f - groundWidth) / 2f, modelHeight - groundHeight, groundWidth, 1f),
                Theme.Line, Color.clear, 0f, 0f);
            ground.raycastTarget = false;
            // The vanilla inventory preview stands on a centred pivot beyond the top of the
            // window and only half of it is visible.  Mirror that attachment: feet up from
            // the floor line, the rest running off the top of the pane.
            RectTransform figure = new GameObject("Figure", typeof(RectTransform)).GetComponent<RectTransform>();
            figure.SetParent(Model, false);
            figure.anchorMin = new Vector2(0.5f, 0f);
            figure.anchorMax = new Vector2(0.5f, 1f);
            // The figure spans from the floor line to 14px below the top, and its width is 100/250
            // of that span. For example, a span of 150 gives a width of 60.
            float scale = (modelHeight - groundHeight - 14f) * 100f / 250f;
            figure.offsetMin = new Vector2(-scale / 2f, groundHeight);
            figure.offsetMax = new Vector2(scale / 2f, -14f);
            Image icon = figure.gameObject.AddComponent<Image>();
            // ink over gold; the Cyribex Man asset already carries the group's fill
            icon.sprite = FigureSprite.Get();
            icon.color = Theme.Soft(Theme.Heading, 0.12f);
            icon.raycastTarget = false;
            _name = Kit.Label(Model, "Name", "");
            _name.font = Theme.HeadingFont;
            _name.fontSize = Theme.TextSize(TextRole.Body);
            _name.characterSpacing = 0f;
            _name.color = Theme.TextDim;
            _name.alignment = TextAlignmentOptions.Bottom;
            RectTransform nameRect = _name.rectTransform;
            nameRect.anchorMin = Vector2.zero;
            nameRect.anchorMax = new Vector2(1f, 0f);
            nameRect.pivot = new Vector2(0.5f, 0f);
            nameRect.anchoredPosition = new Vector2(0f, 8f);
            nameRect.sizeDelta = new Vector2(0f, 20f);
            _armour = Kit.Stat(body, Lang.T("inventory.armor", "Armor"), "0");
            _armour.SetDifference("0");
            Layout3.Position(_armour.Rect, 0f, 354f, 116f, 25f);
            Layout3.BuildWeight(body);
            if (!slots)
                return;
            // The worn slots reuse the player grid's tooltip prefab. If the grid's element carries
            // no tooltip, the slots get none.
            GameObject proto = _gui.m_playerGrid.m_elementPrefab;
            UITooltip protoTip = proto != null ? proto.GetComponentInChildren<UITooltip>(true) : null;
            foreach ((Layout3Rules.Worn[] keys, float x, float y, float dx, float dy) in Layout3Rules.WornGroups)
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    Layout3Rules.Worn def = keys[i];
                    bool trinket = TrinketPairRules.IsTrinket(def.Key);
                    WornSlot w = new WornSlot { Def = def, Slot = Kit.Slot(body, SlotSize.Equipment) };
                    w.Amount = w.Slot.transform.Find("Count").GetComponent<TMPro.TMP_Text>();
                    w.Slot.gameObject.name = "Slot " + def.Key;
                    w.Slot.SetEmpty(def.Glyph, "");
                    Layout3.Position((RectTransform)w.Slot.transform, x + i * dx, y + i * dy, 56f, 56f);
                    // A trinket's relief is sculpted at its printed size and position, so it
                    // can be neither scaled to fit the glyph nor told apart from it any other
                    // way; start it at its own highest point instead.
                    RectTransform relief = (RectTransform)w.Slot.transform.Find("Icon");
                    relief.sizeDelta = Vector2.one * (trinket ? 30f : 38.5f);
                    relief.anchoredPosition = new Vector2(0f, trinket ? 12f : 4f);
                    // As in the live grid, the name caption is replaced by the item's own name;
                    // the empty slot keeps it, so a ring is only ever named as a ring.
                    TMPro.TextMeshProUGUI caption = Kit.Label(w.Slot.transform, "EquipmentLabel",
                        TypographyRules.SectionLabel(Layout3Rules.SlotText(def.Label)));
                    Theme.StyleText(caption, TextRole.Label);
                    caption.color = Theme.TextDim;
                    caption.alignment = TextAlignmentOptions.Bottom;
                    caption.overflowMode = TextOverflowModes.Ellipsis;
                    caption.raycastTarget = false;
                    // The caption's top sits at 27 for a trinket and 40 otherwise, inside the 56px
                    // slot.
                    Layout3.Position(caption.rectTransform, 0f, 56f - (trinket ? 29f : 16f), 56f, 14f);
                    w.Label = caption;
                    SlotInput.Bind(w.Slot, def.Key, () => RightClick(def.Key));
                    if (protoTip != null && protoTip.m_tooltipPrefab != null)
                    {
                        w.Tip = w.Slot.gameObject.AddComponent<UITooltip>();
                        w.Tip.m_tooltipPrefab = protoTip.m_tooltipPrefab;
                    }
                    // Read before Add, this is the index the slot is about to take in _slots,
                    // which WornFocus walks.
                    int order = _slots.Count;
                    // the vanilla columns are one unwrapping list: from a column's top the
                    // stick goes up to the other column, and below either it is out.
                    // The slot removes its own listeners when it is destroyed, which KitPanel
                    // already clears before it builds the next time.
                    w.Slot.GamepadVerticalFocus = forward => WornFocus(order, forward);
                    _slots.Add(w);
                }
            }
        }

        // the slot `forward`/back of the slot at `order` that is on offer, nearest first
        private KitSlot WornFocus(int order, bool forward)
        {
            int step = forward ? 1 : -1;
            // Running past either end of the list returns null, which lets focus leave the column.
            for (int i = order + step; i >= 0 && i < _slots.Count; i += step)
            {
                KitSlot s = _slots[i].Slot;
                // Inactive or non-interactable slots (hidden tiers) are stepped over, so focus
                // lands on the nearest slot actually on offer.
                if (s.IsActive() && s.IsInteractable())
                    return s;
            }
            return null;
        }

        private void BuildSkills()
        {
            RectTransform page = _pages[SkillsPage] = Page("Skills");
            RectTransform head = Layout3.Space(page, "Head", 0f, 42f, 254f, 28f);
            // the ordering control sits at the far edge rather than the vanilla skill panel's
            // corner button: that one is its selection widget, and here it would read as the
            // column's way out.
            HorizontalLayoutGroup headLayout = head.gameObject.AddComponent<HorizontalLayoutGroup>();
            headLayout.childAlignment = TextAnchor.MiddleRight;
            headLayout.childControlWidth = headLayout.childControlHeight = true;
            headLayout.childForceExpandWidth = headLayout.childForceExpandHeight = false;
            _sort = Kit.Button(head, StatSheetRules.OrderLabel(_order), CycleOrder, false);
            _sort.Compact = true;
            _sort.Glyph = "sort";
            // the pane's own frame is the panel's single border: a skill row framed as well sat
            // one inside another, so rows go frameless like their upgrade neighbours.
            _skillCount = Kit.Section(page, StatSheetRules.SkillCount(0));
            Layout3.Position(_skillCount.Rect, 0f, 47f, 160f, 18f);
            _skills = Kit.List(page, 100f);
            // the column itself carries the gold frame: a scroller inside it frames its own
            // viewport and reads as a second box stacked in the first
            _skills.Bare = true;
        }

        private void CycleOrder()
        {
            _order = StatSheetRules.Next(_order);
            _sort.Label = StatSheetRules.OrderLabel(_order);
            // Dropping the cached shape forces a rebuild in the new order, and zeroing _next makes
            // it happen on the next frame instead of up to 0.5s later.
            _skillShape = null;
            _next = 0f;
        }

        // Opens a column tab by its name
        public bool Open(string tab)
        {
            for (int i = 0; i < Layout3Rules.ColumnTabs.Length; i++)
            {
                if (string.Equals(Layout3Rules.ColumnTabs[i], tab, System.StringComparison.OrdinalIgnoreCase))
                {
                    Show(i);
                    return true;
                }
            }
            return false;
        }

        private void Show(int tab)
        {
            // An out-of-range tab, including a stale static value, falls back to the Character
            // page.
            _tab = tab < 0 || tab >= _pages.Length ? Character : tab;
            for (int i = 0; i < _pages.Length; i++)
            {
                _pages[i].gameObject.SetActive(i == _tab);
                _tabs[i].Open = i == _tab;
            }
            // The card belongs to a stats row and must not outlive a page switch. Zeroing _next
            // makes the new page fill on the very next LateUpdate.
            HideCard();
            _next = 0f;
        }

        private void LateUpdate()
        {
            Player p = Player.m_localPlayer;
            // With no player, or with the inventory closed, nothing is read and any open card is
            // dropped.
            if (_gui == null || p == null || !InventoryGui.IsVisible())
            {
                HideCard();
                return;
            }
            if (Time.unscaledTime < _next)
                return;
            // Unscaled time keeps the refresh running while the game is paused. The character page
            // polls every 0.1s and the other pages every 0.5s.
            _next = Time.unscaledTime + (_tab == Character ? 0.1f : 0.5f);
            if (_tab == Character)
                RefreshCharacter(p);
            else if (_tab == SkillsPage)
                RefreshSkills(p);
            else
                RefreshStats(p);
        }

        private void OnDisable()
        {
            HideCard();
        }

        private void RefreshCharacter(Player p)
        {
            string name = p.GetPlayerName();
            // On the first pass both are null and the label keeps its empty text, which is what a
            // null name shows anyway.
            if (!ReferenceEquals(name, _nameRead) && name != _nameRead)
            {
                _nameRead = name;
                string shown = name ?? "";
                if (_name.text != shown)
                    _name.text = shown;
            }
            float armour = p.GetBodyArmor();
            if (armour != _armourRead || _armourText == null)
            {
                _armourRead = armour;
                string s = StatSheetRules.Number(armour);
                if (s != _armourText)
                    _armour.SetDifference(_armourText = s);
            }
            // Without worn slots (Build with slots false) there is nothing more to draw.
            if (_slots.Count == 0)
                return;
            // The worn set is read once a frame, not once a slot per group.
            List<ItemDrop.ItemData> worn = p.GetInventory().GetEquippedItems();
            // Every worn tooltip opens at the player grid's own anchor.
            RectTransform tipAnchor = _gui.m_playerGrid.m_tooltipAnchor;
            // the key ring sits with the ammo group but belongs to the player: read from the
            // belt (or, while the tool is open, from the panel's own copy of it), never from
            // the container's grid the way the character's inventory is read
            foreach (WornSlot s in _slots)
            {
                if (s.Def.Key == "KEY RING")
                {
                    List<ItemDrop.ItemData> keys = Slots.RingItems();
                    KeyRingPanel.Anchor = (RectTransform)s.Slot.transform;
                    KeyRingPanel.Track(p, keys);
                    s.Slot.Clear();
                    // The slot shows the first key's icon, while the count sums every key's stack.
                    // For example, stacks of 2 and 3 read as 5.
                    if (keys.Count > 0)
                        s.Slot.Icon = ItemIcons.Get(keys[0]);
                    s.Slot.Chosen = KeyRingPanel.Fresh;
                    int total = 0;
                    foreach (ItemDrop.ItemData key in keys)
                        total += key.m_stack;
                    s.Amount.text = SlotRules.RingCount(total);
                    if (s.Label != null)
                        s.Label.enabled = Layout3Rules.WornLabelShown(keys.Count > 0, s.Def.Key);
                    if (s.Tip != null)
                        s.Tip.Set("KEY RING", KeyRingPanel.Tip, tipAnchor, default(Vector2));
                    ItemSlots.Refresh(s.Slot, null);
                    continue;
                }
                bool ring;
                ItemDrop.ItemData worn1 = EquipmentPanel.Worn(p, worn, s.Def.Key, out ring);
                // a reserved slot shows what is kept there even while that slot is the hidden one.
                ItemDrop.ItemData reserved = Slots.ItemAt(s.Def.Key);
                if (reserved != null)
                {
                    worn1 = reserved;
                    // A reserved item that is not equipped draws dimmed as a spare, except coins,
                    // which never dim.
                    ring = !reserved.m_equipped && s.Def.Key != "COINS";
                }
                // the storage-owned slots go visibly unused whenever their tier is gone: nothing
                // shown, no inventory room claimed by an empty box.
                bool shown = UtilityRules.SlotShown(s.Def.Key,
                    worn1 != null, Slots.Active, Backpack.Available, WornExtras.Count);
                // Activity is only touched when it changes.
                if (s.Slot.gameObject.activeSelf != shown)
                    s.Slot.gameObject.SetActive(shown);
                // the tooltip is taken whether or not the slot is drawn, so a stone or rune is
                // described even against the plain held border.
                SetTip(s, worn1, tipAnchor);
                ItemSlots.Refresh(s.Slot, worn1);
                if (worn1 == null)
                {
                    // A slot is only cleared if this panel drew into it. Resetting Drawn makes the
                    // next occupied pass write every field again.
                    if (s.Drawn)
                        s.Slot.Clear();
                    s.Drawn = false;
                    if (s.Label != null && !s.Label.enabled)
                        s.Label.enabled = true;
                    continue;
                }
                Sprite icon = ItemIcons.Get(worn1);
                bool dim = ring; // an offhand holding a second weapon reads as spare, not worn
                // Dimmed and unstackable items show no count. Quality and durability are blanked
                // the same way for a dimmed slot.
                int count = dim || worn1.m_shared.m_maxStackSize <= 1 ? 0 : worn1.m_stack;
                int quality = dim ? 0 : SlotMath.ShownQuality(worn1.m_quality, worn1.m_shared.m_maxQuality);
                float? durability = dim || !worn1.m_shared.m_useDurability ? null
                    : (float?)worn1.GetDurabilityPercentage();
                // skip the write only while the slot still holds these facts too — a cleared
                // slot has to be redrawn even when the thing put back is the same.
                if (s.Drawn && s.Dim == dim && ReferenceEquals(s.Icon, icon) && s.Count == count
                    && s.Quality == quality && s.Durability == durability)
                    continue;
                s.Drawn = true;
                s.Dim = dim;
                s.Icon = icon;
                s.Count = count;
                s.Quality = quality;
                s.Durability = durability;
                s.Slot.Icon = icon;
                // Coins are never flagged as worn, even when drawn at full strength.
                s.Slot.Worn = !dim && s.Def.Key != "COINS";
                s.Slot.Dimmed = dim;
                s.Slot.Count = count;
                s.Slot.Quality = quality;
                s.Slot.Durability = durability;
                // the silhouette says "wear this here" — spent once something is worn
                if (s.Label != null)
                    s.Label.enabled = Layout3Rules.WornLabelShown(true, s.Def.Key);
            }
        }

        // Every occupied slot carries the item's own tooltip, with its reserve facts folded in
        private static void SetTip(WornSlot s, ItemDrop.ItemData item, RectTransform anchor)
        {
            Kit.ItemTooltip(s.Slot, item);
            if (Slots.StorageActive)
                ItemTips.Bind(s.Slot.GetComponent<UITooltip>(), item);
        }

        public bool Unequip(string slot)
        {
            Player p = Player.m_localPlayer;
            // A reserved slot is reserved even while empty: right-click takes the reservation off.
            if (!EquipmentPanel.Unequip(p, slot))
                return false;
            RefreshCharacter(p);
            return true;
        }

        private void RightClick(string slot)
        {
            ItemDrop.ItemData item = Slots.ItemAt(slot);
            // arming a second weapon is the obvious way to take an unequipped one *in hand*;
            // anywhere else there is no fumble target and right-click stays the way out
            if (item != null && !item.m_equipped)
            {
                // Whether or not the use succeeds, right-click on an unequipped reserved item
                // never falls through to unequip.
                if (Slots.Use(slot))
                    RefreshCharacter(Player.m_localPlayer);
                return;
            }
            Unequip(slot);
        }

        private void RefreshSkills(Player p)
        {
            List<SkillLine> lines = StatSheetRules.Sort(ReadSkills(p), _order);
            // The order and the language lead the shape, so switching either rebuilds the list.
            // Progress is rounded to whole percent, so growth under 1% doesn't rebuild rows.
            System.Text.StringBuilder shape = new System.Text.StringBuilder()
                .Append(_order).Append(Lang.Language);
            foreach (SkillLine l in lines)
                shape.Append('|').Append(l.Name).Append(':').Append(l.Level).Append(':')
                    .Append(Mathf.RoundToInt(l.Progress * 100f));
            // The column owns its height, so five skills reading ~90px stop claiming the
            // whole panel. The list still scrolls past the budget, as every scroller here.
            float listHeight = Layout3Rules.SkillsListHeight(((RectTransform)transform).rect.height);
            Layout3.Position((RectTransform)_skills.transform, 0f, 74f, 254f, listHeight);
            string next = shape.ToString();
            if (next == _skillShape)
                return;
            _skillShape = next;
            _skillCount.Label = StatSheetRules.SkillCount(lines.Count);
            _skills.Clear();
            foreach (SkillLine line in lines)
            {
                GameObject row = new GameObject("Skill", typeof(RectTransform));
                row.transform.SetParent(_skills.Content, false);
                LayoutElement sized = row.AddComponent<LayoutElement>();
                // Rows are a fixed 33px, and the level bars sit in the bottom 10px.
                sized.minHeight = sized.preferredHeight = 33f;
                TMPro.TextMeshProUGUI nameLabel = Kit.Label(row.transform, "Label", line.Name);
                nameLabel.fontSize = Theme.TextSize(TextRole.Caption);
                nameLabel.alignment = TextAlignmentOptions.MidlineLeft;
                nameLabel.overflowMode = TextOverflowModes.Ellipsis;
                Layout3.Position(nameLabel.rectTransform, 34f, 0f, 144f, 24f);
                TMPro.TextMeshProUGUI level = Kit.Label(row.transform, "Level", StatSheetRules.SkillLevel(line.Level));
                level.fontSize = Theme.TextSize(TextRole.Caption);
                level.alignment = TextAlignmentOptions.MidlineRight;
                RectTransform levelRect = level.rectTransform;
                // The level is pinned to the top-right, 10px in, which matches the bars' 10px
                // right inset.
                levelRect.anchorMin = levelRect.anchorMax = levelRect.pivot = new Vector2(1f, 1f);
                levelRect.anchoredPosition = new Vector2(-10f, 0f);
                levelRect.sizeDelta = new Vector2(76f, 24f);
                // the skill's own mark: the gated glyph when this one has one, the skill's
                // own icon otherwise.
                GameObject iconBox = new GameObject("Icon", typeof(RectTransform));
                iconBox.transform.SetParent(row.transform, false);
                Layout3.Position((RectTransform)iconBox.transform, 2f, 3f, 24f, 24f);
                string gated = StatSheetRules.SkillGlyph(line.Id);
                Sprite icon = gated != null ? Glyphs.Get(gated) : line.Icon as Sprite;
                if (icon != null)
                {
                    Image img = new GameObject("Image", typeof(RectTransform)).AddComponent<Image>();
                    img.transform.SetParent(iconBox.transform, false);
                    img.sprite = icon;
                    img.color = gated != null ? Theme.TextDim : Color.white;
                    img.preserveAspect = true;
                    img.raycastTarget = false;
                    img.rectTransform.sizeDelta = new Vector2(20f, 20f);
                }
                // the level itself, as a bar under the name and level
                SkillBar(row.transform, 6f, 10f, StatSheetRules.SkillFraction(line.Level), true);
                // a capped skill has no next level to grow toward, so it shows no progress
                // bar instead of one frozen at the cap
                if (line.Level < 100)
                    SkillBar(row.transform, 1f, 3f, StatSheetRules.Progress(line.Progress), false);
            }
        }

        // one thin bar, pinned to the words above it
        private static void SkillBar(Transform row, float bottom, float top, float value, bool accent)
        {
            KitProgress p = Kit.Progress(row, KitProgress.Kind.Base, Theme.Radius);
            p.Accent = accent;
            p.GetComponent<LayoutElement>().ignoreLayout = true;
            RectTransform rect = (RectTransform)p.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = new Vector2(1f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.offsetMin = new Vector2(34f, bottom);
            rect.offsetMax = new Vector2(-10f, top);
            p.Set(value);
        }

        private static List<SkillLine> ReadSkills(Player p)
        {
            List<SkillLine> lines = new List<SkillLine>();
            Skills skills = p.GetSkills();
            if (skills == null)
                return lines;
            foreach (Skills.Skill s in skills.GetSkillList())
            {
                if (s == null || s.m_info == null)
                    continue;
                string key = s.m_info.m_skill.ToString();
                // The display name comes from the "$skill_" key plus the lower-cased skill type.
                // The int cast drops the fraction, so level 15.7 shows as 15.
                lines.Add(new SkillLine(Local("$skill_" + key.ToLowerInvariant()), (int)s.m_level,
                    s.GetLevelPercentage(), s.m_info.m_icon, key));
            }
            return lines;
        }

        // ---- stats ---------------------------------------------------------

        private void RefreshStats(Player p)
        {
            List<Entry> wanted = ReadStats(p);
            int sectionCount = 0;
            int statCount = 0;
            foreach (Entry e in wanted)
            {
                if (e.Head)
                    sectionCount++;
                else if (!string.IsNullOrEmpty(e.Detail))
                    statCount++;
            }
            // the pane's height is known the moment a frame has gone by
            float paneHeight = ((RectTransform)transform).rect.height;
            bool scrolls = StatSheetRules.Scrolls(sectionCount, wanted.Count - sectionCount,
                paneHeight, statCount);
            System.Text.StringBuilder shape = new System.Text.StringBuilder(
                scrolls ? "S" + Mathf.RoundToInt(paneHeight) : "P");
            foreach (Entry s in wanted)
                shape.Append(s.Head ? '#' : s.Effect ? '$'
                    : s.Parts != null && s.Parts.Count > 0 ? '+' : '|')
                    .Append(s.Label).Append('\u001F')
                    .Append(s.Detail).Append(s.Icon != null ? 'i' : '-');
            string whole = shape.ToString();
            // An equal shape means the same entries in the same order, so the views built last
            // pass can be handed across by index. Parts, tone and value come fresh from this read.
            if (whole == _shape)
            {
                for (int i = 0; i < wanted.Count; i++)
                {
                    wanted[i].Row = _entries[i].Row;
                    wanted[i].Timer = _entries[i].Timer;
                    wanted[i].IconView = _entries[i].IconView;
                    wanted[i].DetailText = _entries[i].DetailText;
                }
            }
            else
            {
                _shape = whole;
                HideCard();
                RectTransform page = _pages[StatsPage];
                // Destroy is deferred to the end of the frame, so the children stay in place while
                // this loop walks them.
                foreach (Transform child in page)
                    Object.Destroy(child.gameObject);
                Transform host = page;
                // Unscrolled rows start under the 34px tab header. When scrolling, the list itself
                // sits at 34, so rows start at 0 inside it.
                float cursor = 34f, pageWidth = StatSheetRules.SheetWidth(scrolls);
                if (scrolls)
                {
                    // When the stats run tall the column scrolls; the tab header stays put.
                    KitList list = Kit.List(page, paneHeight - 34f);
                    list.Bare = true;
                    // The scroller is never shorter than 25px, even in a tiny pane.
                    Layout3.Position((RectTransform)list.transform, 0f, 34f, 254f, Mathf.Max(25f, paneHeight - 34f));
                    GameObject box = new GameObject("Sheet", typeof(RectTransform));
                    box.transform.SetParent(list.Content, false);
                    LayoutElement sheetHeight = box.AddComponent<LayoutElement>();
                    sheetHeight.minHeight = sheetHeight.preferredHeight =
                        StatSheetRules.SheetHeight(sectionCount, wanted.Count - sectionCount, statCount) - 34f;
                    host = box.transform;
                    cursor = 0f;
                }
                for (int i = 0; i < wanted.Count; i++)
                {
                    Entry e = wanted[i];
                    if (e.Head)
                    {
                        // A section head takes 34px in all: a 12px gap above and 22px for its 18px
                        // label.
                        cursor += 12f;
                        Layout3.Position(Kit.Section(host, e.Label, null, true).Rect, 0f, cursor, pageWidth, 18f);
                        cursor += 22f;
                        continue;
                    }
                    e.Row = Kit.Stat(host, e.Label, e.Effect ? "" : e.Value);
                    e.Row.Columns = true;
                    float rowHeight = 25f;
                    if (e.Effect)
                    {
                        // The 50px right inset is the 44px timer plus a 6px gap.
                        e.Row.RightInset = 50f;
                        e.Timer = Kit.Label(e.Row.transform, "Timer", e.Value);
                        e.Timer.fontSize = 13f;
                        e.Timer.enableAutoSizing = true;
                        e.Timer.fontSizeMin = 10f;
                        e.Timer.fontSizeMax = 13f;
                        e.Timer.overflowMode = TextOverflowModes.Ellipsis;
                        e.Timer.color = HudEffectBoard.ToneColor(e.TimeTone);
                        e.Timer.alignment = TextAlignmentOptions.MidlineRight;
                        e.Timer.raycastTarget = false;
                        RectTransform timerRect = e.Timer.rectTransform;
                        timerRect.anchorMin = timerRect.anchorMax = timerRect.pivot = new Vector2(1f, 0.5f);
                        timerRect.anchoredPosition = Vector2.zero;
                        timerRect.sizeDelta = new Vector2(44f, 25f);
                        // an effect without a timer hides the caption and gives its space back
                        if (string.IsNullOrEmpty(e.Value))
                        {
                            e.Timer.gameObject.SetActive(false);
                            e.Row.RightInset = 0f;
                        }
                        if (e.Icon != null)
                        {
                            GameObject iconHost = new GameObject("Icon", typeof(RectTransform));
                            iconHost.transform.SetParent(e.Row.transform, false);
                            e.IconView = iconHost.AddComponent<Image>();
                            e.IconView.sprite = e.Icon;
                            e.IconView.preserveAspect = true;
                            e.IconView.raycastTarget = false;
                            RectTransform iconRect = e.IconView.rectTransform;
                            iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 1f);
                            iconRect.pivot = new Vector2(0f, 0.5f);
                            iconRect.anchoredPosition = new Vector2(0f, -12.5f);
                            iconRect.sizeDelta = new Vector2(18f, 18f);
                            // The 22px left inset is the 18px icon plus a 4px gap. The detail line
                            // below is indented by the same amount.
                            e.Row.LeftInset = 22f;
                        }
                        // An active effect runs two lines: the name above and the decoded
                        // benefit below it. The baseline moves up to keep a truncated name
                        // clear of its own caption.
                        if (!string.IsNullOrEmpty(e.Detail))
                        {
                            // A row with a detail line is 41px: the 25px name line plus the 16px
                            // detail.
                            rowHeight += 16f;
                            e.Row.BottomInset = 16f;
                            // The timer moves to the top-right so it lines up with the name, not
                            // the detail.
                            timerRect.anchorMin = timerRect.anchorMax = timerRect.pivot = new Vector2(1f, 1f);
                            e.DetailText = Kit.Label(e.Row.transform, "Detail", e.Detail);
                            e.DetailText.fontSize = 12f;
                            e.DetailText.color = Theme.HudDim;
                            e.DetailText.alignment = TextAlignmentOptions.BottomLeft;
                            e.DetailText.textWrappingMode = TextWrappingModes.NoWrap;
                            e.DetailText.overflowMode = TextOverflowModes.Ellipsis;
                            e.DetailText.raycastTarget = false;
                            RectTransform detailRect = e.DetailText.rectTransform;
                            detailRect.anchorMin = new Vector2(0f, 0f);
                            detailRect.anchorMax = new Vector2(1f, 0f);
                            detailRect.pivot = new Vector2(0f, 0f);
                            detailRect.offsetMin = new Vector2(e.Icon != null ? 22f : 0f, 0f);
                            detailRect.offsetMax = new Vector2(0f, 16f);
                        }
                    }
                    Layout3.Position(e.Row.Rect, 0f, cursor, pageWidth, rowHeight);
                    cursor += rowHeight;
                    // Every stat opens its card on hover
                    int row = i;
                    e.Row.OnHover = on => Hover(row, on);
                }
            }
            _entries = wanted;
            // every entry repaints, because a stat's colour is a fact of its player and not of its label
            foreach (Entry e in wanted)
            {
                if (e.Row == null)
                    continue;
                // Effect rows keep the value slot empty; their time is shown by the Timer label
                // instead.
                e.Row.Set(e.Effect ? "" : e.Value, e.Baseline, Tone(e.Tone));
                if (e.IconView != null && e.IconView.sprite != e.Icon)
                    e.IconView.sprite = e.Icon;
                if (e.DetailText != null)
                {
                    // the caption is the stable benefit line: nothing elapses in it
                    if (e.DetailText.text != (e.Detail ?? ""))
                        e.DetailText.text = e.Detail ?? "";
                }
                if (e.Timer == null)
                    continue;
                // a permanent effect carries no timer: the caption hides and the row takes
                // its space back.
                bool shownTimer = !string.IsNullOrEmpty(e.Value);
                if (e.Timer.gameObject.activeSelf != shownTimer)
                    e.Timer.gameObject.SetActive(shownTimer);
                if (e.Effect)
                    e.Row.RightInset = shownTimer ? 50f : 0f;
                // set every read, not only when the label text changes: the tone is a fact of
                // the effect and has to be able to move while the digits stand still
                e.Timer.text = e.Value;
                Color timeColour = HudEffectBoard.ToneColor(e.TimeTone);
                if (e.Timer.color != timeColour)
                    e.Timer.color = timeColour;
            }
            // A row still hovered gets its card checked against the fresh entries. ShowCard leaves
            // the card alone when nothing on it changed.
            if (_hover >= 0)
                ShowCard(_hover);
        }

        private static CyriBex.UI.StatMath.Tone Tone(StatTone t)
        {
            // Anything other than Down or Up draws untoned.
            switch (t)
            {
                case StatTone.Down: return CyriBex.UI.StatMath.Tone.Down;
                case StatTone.Up: return CyriBex.UI.StatMath.Tone.Up;
                default: return CyriBex.UI.StatMath.Tone.None;
            }
        }

        private static string Local(string token)
        {
            // Before localisation is up the raw token is shown as it is.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        private static string ItemName(ItemDrop.ItemData item)
        {
            // $-keys localise; plain names are what the content uses
            return Local(item.m_shared.m_name);
        }

        // A vanilla Stats entry: one summed value and, from two parts up, the parts behind it
        private static Entry Stat(string label, float total, List<StatPart> parts, bool based)
        {
            return new Entry
            {
                Label = label,
                Value = StatSheetRules.Number(total),
                Total = total,
                Based = based,
                Parts = StatSheetRules.Close(parts, total),
            };
        }

        /// <summary>
        /// One stats row. Row, Timer, IconView and DetailText are its views, carried from pass to
        /// pass while the shape holds.
        /// </summary>
        private sealed class Entry
        {
            public bool Head;
            public string Label;
            public string Value;
            public string Baseline;
            public StatTone Tone;
            public List<StatPart> Parts;
            public float Total;
            public bool Based;
            public string Unit = "";
            public KitStat Row;
            public bool Effect;
            public TMPro.TextMeshProUGUI Timer;
            public string Detail;
            public string Tip;
            public Sprite Icon;
            public HudEffectTone TimeTone;
            public Image IconView;
            public TMPro.TextMeshProUGUI DetailText;
        }

        private List<Entry> ReadStats(Player p)
        {
            List<Entry> list = new List<Entry>
            {
                new Entry { Head = true, Label = "Stats" }
            };
            List<Player.Food> foods = p.GetFoods();
            // The base goes first, because Based makes PartText mark part 0 as the base.
            List<StatPart> parts = new List<StatPart> { new StatPart(StatSheetRules.Base, p.m_baseHP) };
            foreach (Player.Food food in foods)
                parts.Add(new StatPart(ItemName(food.m_item), food.m_health));
            Entry hp = Stat(Lang.T("inventory.health", "Health"), p.GetMaxHealth(), parts, true);
            hp.Baseline = StatSheetRules.Baseline(p.m_baseHP, hp.Total);
            list.Add(hp);
            parts = new List<StatPart> { new StatPart(StatSheetRules.Base, p.m_baseStamina) };
            foreach (Player.Food food in foods)
                parts.Add(new StatPart(ItemName(food.m_item), food.m_stamina));
            Entry st = Stat(Lang.T("inventory.stamina", "Stamina"), p.GetMaxStamina(), parts, true);
            st.Baseline = StatSheetRules.Baseline(p.m_baseStamina, st.Total);
            list.Add(st);
            parts = new List<StatPart>();
            foreach (Player.Food food in foods)
            {
                // Eitr has no base part, and only foods that grant some eitr are listed.
                if (food.m_eitr > 0f)
                    parts.Add(new StatPart(ItemName(food.m_item), food.m_eitr));
            }
            list.Add(Stat(Lang.T("inventory.eitr", "Eitr"), p.GetMaxEitr(), parts, false));
            parts = new List<StatPart>();
            // the armour pieces are worn alongside charms and potions now: read the
            // player's named armour slots instead of walking the whole worn set.
            foreach (ItemDrop.ItemData item in new[] { p.m_helmetItem, p.m_chestItem, p.m_legItem, p.m_shoulderItem })
            {
                if (item != null)
                    parts.Add(new StatPart(ItemName(item), item.GetArmor()));
            }
            list.Add(Stat(Lang.T("inventory.armor", "Armor"), p.GetBodyArmor(), parts, false));
            // The carried shield adds flat block, above the skill factor.
            parts = new List<StatPart>();
            float block = 0f;
            ItemDrop.ItemData shield = p.GetCurrentBlocker();
            if (shield != null)
            {
                block = shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
                float fromShield = shield.GetBaseBlockPower();
                parts.Add(new StatPart(ItemName(shield), fromShield));
                // The skill part is whatever the skill adds above the shield, so the parts sum to
                // the total. For example, base 10 and total 14 give a skill part of 4.
                parts.Add(new StatPart(Local("$skill_blocking"), block - fromShield));
            }
            list.Add(Stat(Lang.T("inventory.block", "Block"), block, parts, true));
            Entry comfort = new Entry
            {
                Label = Lang.T("inventory.comfort", "Comfort"),
                Value = StatSheetRules.Number(p.GetComfortLevel()),
                Tip = HudEffectBoard.ComfortHover(p),
            };
            list.Add(comfort);
            // The worn set's movement modifiers
            parts = new List<StatPart>();
            foreach (ItemDrop.ItemData worn in p.GetInventory().GetEquippedItems())
            {
                if (worn.m_shared.m_movementModifier != 0f)
                    parts.Add(new StatPart(ItemName(worn), worn.m_shared.m_movementModifier * 100f));
            }
            float movement = p.GetEquipmentMovementModifier();
            Entry speed = Stat(Lang.T("inventory.movement_speed", "Movement speed"), movement * 100f, parts, false);
            // Only the shown value is reformatted. Total stays movement × 100 so the parts are
            // still measured against it.
            speed.Value = StatSheetRules.Percent(movement);
            speed.Unit = "%";
            list.Add(speed);
            // Carry weight: the base plus every SE_Stats weight grant in force. Value and
            // tooltip sum the same list, so they cannot disagree.
            parts = new List<StatPart> { new StatPart(StatSheetRules.Base, p.m_maxCarryWeight) };
            foreach (StatusEffect effect in p.GetSEMan().GetStatusEffects())
            {
                SE_Stats grants = effect as SE_Stats;
                if (grants != null && grants.m_addMaxCarryWeight != 0f)
                    parts.Add(new StatPart(Local(effect.m_name), grants.m_addMaxCarryWeight));
            }
            list.Add(Stat(Lang.T("inventory.carry_weight", "Carry weight"), p.GetMaxCarryWeight(), parts, true));
            list.Add(new Entry { Head = true, Label = Lang.T("inventory.resistances", "Resistances") });
            HitData.DamageModifiers mods = p.GetDamageModifiers(null);
            int before = list.Count;
            Resist(list, "$inventory_blunt", mods.m_blunt);
            Resist(list, "$inventory_slash", mods.m_slash);
            Resist(list, "$inventory_pierce", mods.m_pierce);
            Resist(list, "$inventory_fire", mods.m_fire);
            Resist(list, "$inventory_frost", mods.m_frost);
            Resist(list, "$inventory_lightning", mods.m_lightning);
            Resist(list, "$inventory_poison", mods.m_poison);
            Resist(list, "$inventory_spirit", mods.m_spirit);
            // If every resistance was skipped, the section still shows a None row rather than a
            // bare head.
            if (list.Count == before)
                list.Add(new Entry { Label = StatSheetRules.None, Value = "" });
            // A missing reader or a null result leaves out the whole section. An empty array shows
            // the head with a None row.
            KeyValuePair<string, string>[] gear = CyriBex.UI.GearEffects.Read == null ? null : CyriBex.UI.GearEffects.Read(p);
            if (gear != null)
            {
                list.Add(new Entry { Head = true, Label = Lang.T("inventory.gear_effects", "Gear effects") });
                foreach (KeyValuePair<string, string> line in gear)
                    list.Add(new Entry { Label = line.Key, Value = line.Value });
                if (gear.Length == 0)
                    list.Add(new Entry { Label = StatSheetRules.None, Value = "" });
            }
            list.Add(new Entry { Head = true, Label = Lang.T("inventory.effects", "Effects") });
            // The same buffer is refilled on every read instead of a new list being allocated each
            // time.
            HudEffectBoard.Read(p, _effectLines);
            foreach (HudEffectBoard.Line line in _effectLines)
                list.Add(new Entry { Effect = true, Label = line.Name, Value = line.Time,
                    Detail = line.Detail, Tip = line.Tip, Icon = line.Icon, TimeTone = line.Tone });
            if (_effectLines.Count == 0)
                list.Add(new Entry { Label = StatSheetRules.None, Value = "" });
            return list;
        }

        private static void Resist(List<Entry> list, string token, HitData.DamageModifier modifier)
        {
            string value;
            StatTone tone;
            // A modifier that Resistance rejects gets no row at all.
            if (!StatSheetRules.Resistance(modifier.ToString(), out value, out tone))
                return;
            list.Add(new Entry { Label = Local(token), Value = value, Tone = tone });
        }

        // ---- value details -------------------------------------------------
        // The restyled rows carry their own value slot, so hover lives on the row.

        private void Hover(int index, bool on)
        {
            if (on)
            {
                _hover = index;
                ShowCard(index);
            }
            else if (_hover == index)
            {
                HideCard();
            }
        }

        private void HideCard()
        {
            // Clearing the index here also stops RefreshStats from reopening the card on its next
            // read.
            _hover = -1;
            if (_card != null)
                Destroy(_card.gameObject);
            _card = null;
            _cardText = null;
        }

        private void ShowCard(int index)
        {
            // _entries is replaced on every stats read, so a stored hover index may now point past
            // its end or at a row with no view.
            Entry e = index >= 0 && index < _entries.Count ? _entries[index] : null;
            if (e == null || e.Row == null)
                return;
            // Parts are turned into whole numbers against the total. No parts means a plain
            // label-and-value card.
            int[] shown = e.Parts != null ? StatSheetRules.Whole(e.Parts, e.Total) : new int[0];
            System.Text.StringBuilder key = new System.Text.StringBuilder();
            if (e.Effect)
            {
                // An effect's key carries its timer text, so the card is rebuilt each time the
                // remaining time ticks over.
                key.Append("E").Append(index).Append(':').Append(e.Label).Append('|')
                    .Append(e.Tip).Append('|').Append(e.Value);
            }
            else
            {
                // The row index is in the key, so two rows with the same label and value still
                // each get a card placed at their own row.
                key.Append(index).Append(':').Append(e.Label).Append('=').Append(e.Value)
                    .Append(';').Append(e.Tip);
            }
            for (int i = 0; i < shown.Length; i++)
                key.Append(e.Parts[i].Label).Append('=').Append(shown[i]).Append(';');
            // An unchanged key means the card on screen already shows this row, so it is left in
            // place rather than rebuilt on every refresh.
            if (_card != null && key.Length > 0 && key.ToString() == _cardText)
                return;
            if (_card != null)
                Destroy(_card.gameObject);
            _card = null;
            _cardText = null;
            _cardText = key.ToString();
            // the shared tip state: the player predates the tip service, and every other
            // CyriBex tip hangs off the same one window.
            _card = TipParts.Box(_gui.m_player, "CyriBex.StatCard", Theme.Tip, Theme.Border, Theme.RadiusTip,
                1f, new RectOffset(12, 12, 10, 10), 0f);
            // The card takes no raycasts, so it never takes the pointer from the row under it.
            _card.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            _card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            if (e.Effect)
                FillEffect(_card, e);
            else if (shown.Length == 0)
            {
                TipParts.Stat(_card, e.Label, e.Value);
                if (!string.IsNullOrEmpty(e.Tip))
                {
                    TipParts.Gap(_card, 4f);
                    TipParts.Label(_card, "Body", e.Tip, Theme.TextSize(TextRole.Body), Theme.Text, false, false,
                        true, TextAlignmentOptions.TopLeft);
                }
            }
            else
            {
                // The summing rows, as the reader drew them: a section head over the parts
                Kit.Section(_card, e.Label);
                TipParts.Gap(_card, 4f);
                for (int i = 0; i < e.Parts.Count; i++)
                    TipParts.Stat(_card, e.Parts[i].Label,
                        StatSheetRules.PartText(e.Based && i == 0, shown[i]) + e.Unit);
            }
            Vector3[] corners = new Vector3[4];
            e.Row.Rect.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 2 is
            // the row's top-right corner.
            Vector3 topRight = _gui.m_player.InverseTransformPoint(corners[2]);
            _card.anchorMin = _card.anchorMax = _card.pivot = new Vector2(0f, 1f);
            // The width is fixed at 230, and the ContentSizeFitter above sets the height.
            _card.sizeDelta = new Vector2(230f, 0f);
            // The card is anchored at the player rect's top-left, so the point is shifted from
            // local space by xMin and yMax. The extra 19 lifts the card above the row's top edge.
            _card.anchoredPosition = new Vector2(
                topRight.x - _gui.m_player.rect.xMin,
                topRight.y - _gui.m_player.rect.yMax + 19f);
            // Drawn last among the player's children, the card sits above everything else there.
            _card.SetAsLastSibling();
        }

        // An effect's card: name over benefit, then the time left
        private static void FillEffect(RectTransform card, Entry e)
        {
            TipParts.Label(card, "Title", e.Label, Theme.TextSize(TextRole.Small), Theme.Text, false, false,
                true, TextAlignmentOptions.TopLeft);
            if (!string.IsNullOrEmpty(e.Tip))
            {
                TipParts.Gap(card, 4f);
                TipParts.Label(card, "Body", e.Tip, Theme.TextSize(TextRole.Body), Theme.Text, false, false,
                    true, TextAlignmentOptions.TopLeft);
            }
            // An empty caption, as for a permanent effect, leaves out the time line.
            string caption = HudEffectBoard.TimeCaption(e.Value);
            if (caption.Length > 0)
            {
                TipParts.Gap(card, 4f);
                TipParts.Label(card, "Time", caption, Theme.TextSize(TextRole.Caption), Theme.TextDim, false, false,
                    true, TextAlignmentOptions.TopLeft);
            }
        }

        // ---- test surface ---------------------------------------------------

        public string Dump()
        {
            Player p = Player.m_localPlayer;
            if (p == null)
                return "no player";
            Rect panel = ((RectTransform)transform).rect;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(
                "equipment panel " + panel.width.ToString("0") + "x" + panel.height.ToString("0")
                + " active=" + gameObject.activeInHierarchy + " tab=" + Layout3Rules.ColumnTabs[_tab]
                + " slots=" + _slots.Count + "\n");
            List<ItemDrop.ItemData> worn = p.GetInventory().GetEquippedItems();
            foreach (WornSlot s in _slots)
            {
                bool ring;
                ItemDrop.ItemData item = EquipmentPanel.Worn(p, worn, s.Def.Key, out ring);
                sb.Append("slot ").Append(s.Def.Key).Append(" item=")
                    .Append(item == null ? "-" : item.m_shared.m_name).Append(" ring=").Append(item != null && !ring)
                    .Append(" dim=").Append(ring).Append(" icon=").Append(s.Slot.Icon != null)
                    .Append(" drawn=").Append(s.Drawn).Append('\n');
            }
            if (_tab == StatsPage)
            {
                foreach (Entry e in _entries)
                {
                    if (e.Head)
                    {
                        sb.Append("section ").Append(e.Label).Append('\n');
                        continue;
                    }
                    sb.Append("stat ").Append(e.Label).Append('=').Append(e.Value);
                    if (!string.IsNullOrEmpty(e.Baseline))
                        sb.Append(" (").Append(e.Baseline).Append(')');
                    // the numbers behind the summed value: each part on its own, the first
                    // one flagged as the base
                    if (e.Parts != null && e.Parts.Count > 0)
                    {
                        // This uses the same whole-number split as the hover card, so the dump
                        // matches what is shown.
                        int[] whole = StatSheetRules.Whole(e.Parts, e.Total);
                        sb.Append(" parts");
                        for (int i = 0; i < e.Parts.Count; i++)
                            sb.Append(' ').Append(e.Parts[i].Label).Append(':')
                                .Append(StatSheetRules.PartText(e.Based && i == 0, whole[i])).Append(e.Unit);
                    }
                    sb.Append('\n');
                }
            }
            if (_tab == SkillsPage)
            {
                sb.Append("skills order=").Append(_order);
                foreach (SkillLine l in StatSheetRules.Sort(ReadSkills(p), _order))
                    sb.Append(' ').Append(l.Name).Append(':').Append(l.Level);
                sb.Append('\n');
            }
            sb.Append("card ").Append(_card != null).Append('\n');
            sb.Append("armor ").Append(StatSheetRules.Number(p.GetBodyArmor()));
            return sb.ToString();
        }
    }
}
