/*
 * Builds and drives a three-page column (worn equipment with the character figure, a skills sheet
 * and a stats sheet) inside the inventory screen, switched by a tab strip on the character header.
 * Build creates every page once; LateUpdate then refreshes only the visible page on a throttle
 * while the inventory is open. Each page keeps a cached string or value of what it last drew and
 * rebuilds its views only when that changes, otherwise it writes new values into the existing
 * views. Stat rows report hover through Hover, which keeps one hover card alive and rebuilds it
 * when its content changes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Inventory
{
    // The character column of the inventory screen: a page strip over three pages, the character with its worn slots,
    // the skills sheet and the stats sheet.
    internal sealed class CharacterColumn : MonoBehaviour
    {
        /// <summary>
        /// The figure area inside the character page, set by BuildCharacter; other code can read it
        /// but only this class assigns it.
        /// </summary>
        public RectTransform Model { get; private set; }
        /// <summary>
        /// One entry per worn cell, in build order; the index in this list is the order WornFocus
        /// steps through. It stays empty when the column was built without slots.
        /// </summary>
        private readonly List<WornSlot> _slots = new List<WornSlot>();
        /// <summary>
        /// Page indexes shared by _pages, _tabs and Layout3Rules.ColumnTabs, so those three must
        /// list the pages in this order.
        /// </summary>
        private const int Character = 0, SkillsPage = 1, StatsPage = 2;
        /// <summary>
        /// Static, so the chosen page survives into the next column built by Build and is reopened
        /// there.
        /// </summary>
        private static int _tab;
        private readonly RectTransform[] _pages = new RectTransform[3];
        private readonly KitTab[] _tabs = new KitTab[3];
        private InventoryGui _gui;
        private List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Index into _entries of the stat row under the pointer, or -1 when no card is wanted.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Starts as NaN so the first RefreshCharacter always writes the armour text, since NaN
        /// compares unequal to every reading.
        /// </summary>
        private float _armourRead = float.NaN;
        /// <summary>
        /// Static like _tab, so the chosen skill order carries over to later builds.
        /// </summary>
        private static SkillOrder _order;
        private KitStat _armour;
        private string _armourText;
        private TextMeshProUGUI _name;
        /// <summary>
        /// Last shape string of the stats page; a different shape rebuilds the page, an equal one
        /// only updates values.
        /// </summary>
        private string _shape;
        private KitList _statsList;
        private RectTransform _card;
        /// <summary>
        /// Shape text of the card now shown, used by ShowCard to skip rebuilding an unchanged card.
        /// </summary>
        private string _cardText;
        private KitSection _skillCount;
        private KitButton _sort;
        private KitList _skills;
        private KitList _character;
        /// <summary>
        /// Last shape string of the skills list; null forces the next RefreshSkills to rebuild the
        /// rows.
        /// </summary>
        private string _skillShape;
        /// <summary>
        /// Unscaled time of the next allowed refresh; zero means refresh on the next LateUpdate.
        /// </summary>
        private float _next;
        /// <summary>
        /// Last player name read, so the label is only touched when the name changes.
        /// </summary>
        private string _nameRead;
        private Slots.WornItems _wornReferences;
        /// <summary>
        /// The inputs of the last ReadWorn pass: player, inventory, bag revision, rows, banded flag
        /// and pack availability. If it and _wornReferences both match, the inventory scan is
        /// skipped.
        /// </summary>
        private (object, object, int, int, bool, bool) _wornSource;
        /// <summary>
        /// Reused buffer that HudEffectBoard.Read fills for the effects section on each stats pass.
        /// </summary>
        private readonly List<HudEffectBoard.Line> _effectLines = new List<HudEffectBoard.Line>();
        /// <summary>
        /// Scratch list of equipped items used inside ReadWorn only; it is cleared at the end of
        /// each pass.
        /// </summary>
        private readonly List<ItemDrop.ItemData> _equipped = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Extra carry-weight sources listed in the breakdown, in this order. Earlier sources take
        /// their share first, because ReadStats caps each one at what is left of the total. Labels
        /// are functions so they are translated when read.
        /// </summary>
        private static readonly (StatSource Source, Func<string> Label)[] CarrySources =
        {
            (StatSource.Powers, () => Lang.T("inventory.source_passive_powers", "Passive powers")),
            (StatSource.Skills, () => Lang.T("inventory.source_skill_perks", "Skill perks")),
            (StatSource.Trinkets, () => Lang.T("inventory.source_trinkets", "Trinkets")),
            (StatSource.Gems, () => Lang.T("inventory.source_gems", "Gems")),
            (StatSource.Inscriptions, () => Lang.T("inventory.source_inscriptions", "Inscriptions")),
        };

        // Built once per inventory screen: the page strip over the panel, the character, the skills sheet and the stats page.
        public static GameObject Build(InventoryGui gui, RectTransform parent, bool slots)
        {
            // A full-stretch root under the given parent holds every page; its zero offsets make
            // it fill the parent exactly.
            var root = new GameObject("CyriBex.Equipment", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            var rt = (RectTransform)root.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            var column = root.AddComponent<CharacterColumn>();
            column._gui = gui;
            // Tabs and pages must both exist before Show runs, because Show indexes _pages and
            // _tabs for all three pages.
            column.BuildTabs();
            column.BuildCharacter(slots);
            column.BuildSkills();
            // The stats page starts empty; RefreshStats fills it on its first pass.
            column._pages[StatsPage] = column.Page("Stats");
            // Reopens the page remembered in the static _tab, falling back to the character page
            // when it is out of range.
            column.Show(_tab);
            return root;
        }

        /// <summary>
        /// An empty page stretched over the whole column; Show turns pages on and off by toggling
        /// these objects.
        /// </summary>
        private RectTransform Page(string name)
        {
            var page = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            page.SetParent(transform, false);
            page.anchorMin = Vector2.zero;
            page.anchorMax = Vector2.one;
            page.offsetMin = page.offsetMax = Vector2.zero;
            return page;
        }

        // The strip goes onto the character header. It clears anything left from an earlier build before it builds.
        private void BuildTabs()
        {
            // The header may still hold strips from an earlier column, so every child carrying a
            // KitTabStrip is removed first; children without one give null and RetireStrip ignores
            // them.
            var header = Layout3.CharacterHeader;
            for (var i = header.childCount - 1; i >= 0; i--)
                RetireStrip(header.GetChild(i).GetComponent<KitTabStrip>());
            _tabStrip = Kit.TabStrip(header, true);
            for (var i = 0; i < _tabs.Length; i++)
            {
                // The lambda needs its own copy of the index; capturing i directly would see the
                // loop's final value of 3 when a tab is clicked.
                var tab = i;
                _tabs[i] = _tabStrip.Tab(Layout3Rules.ColumnTabs[i], () => Show(tab));
            }
        }

        private void BuildCharacter(bool slots)
        {
            // The character page uses a bare list as a clip; its layout group and size fitter are
            // switched off below because every child is placed at fixed coordinates.
            var page = _pages[Character] = Page("Character");
            _character = Kit.List(page, 0f);
            _character.Bare = true;
            _character.EveryPass = true;
            var clip = (RectTransform)_character.transform;
            clip.anchorMin = Vector2.zero;
            clip.anchorMax = Vector2.one;
            clip.offsetMin = Vector2.zero;
            // The clip reaches 12 units past the right edge and stops 2 units short of the top.
            clip.offsetMax = new Vector2(12f, -2f);
            _character.Content.GetComponent<VerticalLayoutGroup>().enabled = false;
            _character.Content.GetComponent<ContentSizeFitter>().enabled = false;
            // With the fitter off, the content height is set by hand to 337 so the fixed-position
            // children fit.
            _character.Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 337f);

            // The model space: a soft fill with the window radius, no edge colour. The doll sits in it with the name under it.
            var body = Layout3.Space(_character.Content, "CharacterBody", 0f, -2f, 254f, 339f);
            // Without worn slots the figure area takes the extra height, 242 instead of 180.
            var modelHeight = slots ? 180f : 242f;
            Model = Layout3.Space(body, "Model", 64f, 2f, 126f, modelHeight);
            HudParts.Box(Model, Theme.Soft(Color.black, 0.16f), new Color(0, 0, 0, 0), Theme.RadiusWindow, 1f);

            // The doll stands on a ground hairline; it takes no raycasts.
            var groundHeight = ModelPreviewRules.GroundHeight(modelHeight);
            // The ground line is centred in the 126-wide model area: (126 - 56.7) / 2 = 34.65 from
            // the left, one unit tall, placed groundHeight up from the bottom.
            var groundWidth = 56.7f;
            var plate = HudParts.Box(Layout3.Space(Model, "Ground", (126f - groundWidth) / 2f, modelHeight - groundHeight, groundWidth, 1f), Theme.Line, Color.clear, 0f, 0f);
            plate.raycastTarget = false;

            // The body silhouette: a neutral figure sprite, faintly tinted, standing on the ground line.
            var figure = new GameObject("Figure", typeof(RectTransform));
            var silhouette = figure.GetComponent<RectTransform>();
            silhouette.SetParent(Model, false);
            silhouette.anchorMin = new Vector2(0.5f, 0f);
            silhouette.anchorMax = new Vector2(0.5f, 1f);
            // The figure keeps a 2:5 width-to-height ratio over the height between the ground and
            // a 14-unit top margin. For example, 200 units of free height gives a figure 80 wide.
            var figureWidth = (modelHeight - groundHeight - 14f) * 100f / 250f;
            // Anchored at the horizontal centre and stretched vertically, so the offsets centre
            // the figure and stand it on the ground line.
            silhouette.offsetMin = new Vector2(-figureWidth / 2f, groundHeight);
            silhouette.offsetMax = new Vector2(figureWidth / 2f, -14f);
            var figureImage = figure.AddComponent<Image>();
            figureImage.sprite = FigureSprite.Get();
            figureImage.color = Theme.Soft(Theme.Heading, 0.12f);
            figureImage.raycastTarget = false;

            _name = Kit.Label(Model, "Name", "");
            _name.font = Theme.HeadingFont;
            _name.fontSize = Theme.TextSize(TextRole.Ui);
            _name.characterSpacing = 0f;
            _name.color = Theme.TextDim;
            _name.alignment = TextAlignmentOptions.Bottom;
            var nameRect = _name.rectTransform;
            nameRect.anchorMin = Vector2.zero;
            nameRect.anchorMax = new Vector2(1f, 0f);
            nameRect.pivot = new Vector2(0.5f, 0f);
            // The name is pinned 8 units above the bottom of the model area in a full-width,
            // 20-unit strip.
            nameRect.anchoredPosition = new Vector2(0f, 8f);
            nameRect.sizeDelta = new Vector2(0f, 20f);
            _armour = Kit.Stat(body, Lang.T("inventory.armor", "Armor"), "0");
            // Starts at "0" with no baseline; RefreshCharacter replaces it on its first pass.
            _armour.SetDifference("0", null);
            Layout3.Position(_armour.Rect, 0f, 314f, 116f, 25f);
            Layout3.BuildWeight(body);
            // Without slots the page ends here: figure, name, armour and weight only.
            if (!slots) return;

            var prefab = _gui.m_playerGrid.m_elementPrefab;
            // The worn cells copy the tooltip prefab of the player grid's element, so they show
            // the same tooltip style; without a prefab they get no tooltip.
            var wornTooltip = prefab != null ? prefab.GetComponentInChildren<UITooltip>(true) : null;

            // The worn column, group by group: each group steps its slots from its own start point.
            foreach (var (group, left, bottom, mark, gap) in Layout3Rules.WornGroups)
                for (var index = 0; index < group.Length; index++)
                {
                    // Each slot in a group moves from the group's start by index times mark
                    // horizontally and index times gap vertically. For example, with left 0, mark
                    // 0, bottom 10 and gap 60, the cells land at 10, 70 and 130.
                    var def = group[index];
                    var item = new WornSlot { Def = def, Slot = Kit.InventorySlot(body, SlotSize.Large) };
                    // The slot's Count child shows the key count on the key ring cell; ordinary
                    // cells write their count through the slot instead.
                    item.Amount = item.Slot.transform.Find("Count").GetComponent<TMP_Text>();
                    item.Slot.name = "Slot " + def.Key;
                    // A new cell starts empty, showing the definition's glyph until an item is
                    // drawn.
                    item.Slot.SetEmpty(def.Glyph);
                    Layout3.Position((RectTransform)item.Slot.transform, left + index * mark, bottom + index * gap, 56f, 56f);
                    var icon = (RectTransform)item.Slot.transform.Find("Icon");

                    // The icon: square, lifted a little off the slot's centre.
                    icon.sizeDelta = Vector2.one * 38.5f;
                    icon.anchoredPosition = new Vector2(0f, 4f);
                    // Each cell has a small caption along its bottom, 40 units down and 14 tall.
                    // RefreshCharacter turns it on or off depending on whether the slot holds an
                    // item.
                    var label = Kit.Label(item.Slot.transform, "EquipmentLabel", TypographyRules.SectionLabel(Layout3Rules.SlotText(def.Label)));
                    Theme.StyleText(label, TextRole.Control);
                    label.color = Theme.TextDim;
                    label.alignment = TextAlignmentOptions.Bottom;
                    label.overflowMode = TextOverflowModes.Ellipsis;
                    label.raycastTarget = false;
                    Layout3.Position(label.rectTransform, 0f, 40f, 56f, 14f);
                    item.Label = label;

                    // One input binding per cell: the right button goes to RightClick.
                    SlotInput.Bind(item.Slot, def.Key, () => RightClick(def.Key));

                    // The slot gets its own tooltip from the grid element's tooltip prefab.
                    if (wornTooltip != null && wornTooltip.m_tooltipPrefab != null)
                    {
                        item.Tip = item.Slot.gameObject.AddComponent<UITooltip>();
                        item.Tip.m_tooltipPrefab = wornTooltip.m_tooltipPrefab;
                    }
                    // The cell's position in _slots is captured before Add, so WornFocus starts
                    // stepping from this cell's own index.
                    var order = _slots.Count;
                    item.Slot.GamepadVerticalFocus = forward => WornFocus(order, forward);
                    _slots.Add(item);
                }
        }

        // Gamepad movement: the nearest worn slot toward the pressed direction that is active and interactable.
        // At an edge it reports nothing.
        private KitSlot WornFocus(int order, bool forward)
        {
            // For example, from cell 2 moving forward past an inactive cell 3, the result is cell
            // 4; from the last cell forward, the loop never runs and null is returned.
            var step = forward ? 1 : -1;
            for (var next = order + step; next >= 0 && next < _slots.Count; next += step)
            {
                var candidate = _slots[next].Slot;
                if (candidate.IsActive() && candidate.IsInteractable()) return candidate;
            }
            return null;
        }

        private void BuildSkills()
        {
            // The skills page: a right-aligned head row with the sort button, a skill count
            // caption and a bare list below them.
            var page = _pages[SkillsPage] = Page("Skills");
            var headRow = Layout3.Space(page, "Head", 0f, 2f, 254f, 28f);
            // The same HorizontalLayoutGroup is fetched for each setting: children get sized by
            // the group but not stretched.
            headRow.gameObject.AddComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
            headRow.GetComponent<HorizontalLayoutGroup>().childControlWidth
                = headRow.GetComponent<HorizontalLayoutGroup>().childControlHeight = true;
            headRow.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth
                = headRow.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            // The button label reflects the static _order, so a rebuilt column shows the order
            // still in force.
            _sort = Kit.Button(headRow, StatSheetRules.OrderLabel(_order), CycleOrder, false);
            _sort.Compact = true;
            _sort.SetFilterGlyph("sort");
            _skillCount = Kit.Section(page, StatSheetRules.SkillCount(0), null, false);
            Layout3.Position(_skillCount.Rect, 0f, 7f, 160f, 18f);
            // The list height given here is replaced on every RefreshSkills pass by one fitted to
            // the column height.
            _skills = Kit.List(page, 100f);
            _skills.Bare = true;
        }

        // The cached shape is dropped so the next refresh pass rebuilds the rows in the new order.
        private void CycleOrder()
        {
            // StatSheetRules.Next picks the following order; the label is updated at once and the
            // reset _next makes LateUpdate refresh on the next frame.
            _order = StatSheetRules.Next(_order);
            _sort.Label = StatSheetRules.OrderLabel(_order);
            _skillShape = null;
            _next = 0;
        }

        /// <summary>
        /// Looks a page up by its tab name, ignoring case, and opens it; unknown names return false
        /// and leave the current page shown.
        /// </summary>
        public bool Open(string tab)
        {
            for (var i = 0; i < Layout3Rules.ColumnTabs.Length; i++)
                if (string.Equals(Layout3Rules.ColumnTabs[i], tab, StringComparison.OrdinalIgnoreCase))
                {
                    Show(i);
                    return true;
                }
            return false;
        }

        private void Show(int tab)
        {
            // Any index outside 0..2 falls back to the character page; for example Show(5) opens
            // page 0.
            _tab = tab < 0 || tab >= _pages.Length ? Character : tab;
            for (var i = 0; i < _pages.Length; i++)
            {
                _pages[i].gameObject.SetActive(i == _tab);
                _tabs[i].Open = i == _tab;
            }
            // A hover card belongs to the page it was opened on, so it is dropped on every switch;
            // _next = 0 refreshes the new page on the next frame.
            HideCard();
            _next = 0;
        }

        // Refreshes ten times a second on the character page, twice a second on the others, and only while the menu is open.
        private void LateUpdate()
        {
            var p = Player.m_localPlayer;
            // With no gui, no local player or a hidden inventory, nothing refreshes and any hover
            // card is removed.
            if (_gui == null || p == null || !InventoryGui.IsVisible()) { HideCard(); return; }
            if (Time.unscaledTime < _next) return;
            // For example, a pass at 10.00 s on the character page allows the next one at 10.10 s;
            // on the skills or stats page, at 10.50 s.
            _next = Time.unscaledTime + (_tab == Character ? 0.1f : 0.5f);
            if (_tab == Character) RefreshCharacter(p);
            else if (_tab == SkillsPage) RefreshSkills(p);
            else RefreshStats(p);
        }

        /// <summary>
        /// A disabled column must not leave its hover card on screen.
        /// </summary>
        private void OnDisable() => HideCard();
        private void OnDestroy()
        {
            RetireTabs();
        }

        // The tab strip leaves with the column.
        internal void RetireTabs()
        {
            // Cleared after retiring, so a second call does nothing.
            RetireStrip(_tabStrip);
            _tabStrip = null;
        }

        private KitTabStrip _tabStrip;

        private static void RetireStrip(KitTabStrip strip)
        {
            if (strip == null) return;
            // Destroy takes effect only at the end of the frame, so the strip is deactivated first
            // to vanish at once.
            strip.gameObject.SetActive(false);
            Destroy(strip.gameObject);
        }

        // The character page: name, armour and the worn slots.
        private void RefreshCharacter(Player p)
        {
            var name = p.GetPlayerName();
            // The reference check is a fast path; the string comparison still catches a new
            // instance with the same text, so only a real change rewrites the label.
            if (!ReferenceEquals(name, _nameRead) && name != _nameRead)
            {
                _nameRead = name;
                var text = name ?? "";
                if (_name.text != text) _name.text = text;
            }
            var armour = p.GetBodyArmor();
            // The armour text is rebuilt only when the reading changes or no text exists yet; the
            // label is set only when the formatted text differs too.
            if (armour != _armourRead || _armourText == null)
            {
                _armourRead = armour;
                var text = StatSheetRules.Number(armour);
                if (text != _armourText) _armour.SetDifference(_armourText = text, null);
            }
            // A column built without slots stops after name and armour.
            if (_slots.Count == 0) return;

            // Refreshes each slot's Item, Held and OffhandDimmed before they are drawn below.
            ReadWorn(p);
            var anchor = _gui.m_playerGrid.m_tooltipAnchor;
            foreach (var s in _slots)
            {
                // The key ring cell is drawn from KeyRingPanel, not from ReadWorn: it shows the
                // icon of the first key, the panel's Fresh flag and its count, and it anchors the
                // panel to this cell.
                if (s.Def.Key == "KEY RING")
                {
                    var keys = KeyRingPanel.Keys(p);
                    KeyRingPanel.Anchor = (RectTransform)s.Slot.transform;
                    var sprite = keys.Count > 0 ? ItemIcons.Get(keys[0]) : null;
                    if (s.Slot.Icon != sprite) s.Slot.Icon = sprite;
                    if (s.Slot.Chosen != KeyRingPanel.Fresh) s.Slot.Chosen = KeyRingPanel.Fresh;
                    var keysCount = KeyRingPanel.Count;
                    // Count caches the key count so the text is rewritten only when it changes.
                    if (s.Count != keysCount)
                    {
                        s.Count = keysCount;
                        s.Amount.text = SlotRules.RingCount(keysCount);
                    }
                    if (s.Label != null) s.Label.enabled = Layout3Rules.WornLabelShown(keys.Count > 0, s.Def.Key);
                    if (s.Tip != null) s.Tip.Set("KEY RING", KeyRingPanel.Tip, anchor);
                    ItemSlots.Refresh(s.Slot, null);
                }
                else
                {
                    var dealt = s.Item;
                    // A held item is dimmed when it is not equipped, except in the COINS slot; an
                    // equipped item uses the off-hand dim that EquipmentPanel.Worn reported.
                    var dim = s.Held ? !dealt.m_equipped && s.Def.Key != "COINS" : s.OffhandDimmed;
                    // Whether the cell shows at all depends on the slot key, on whether it holds
                    // an item and on the current slot, backpack and worn extras state.
                    var shown = UtilityRules.SlotShown(s.Def.Key, dealt != null, Slots.Active, Backpack.Available, WornExtras.Count);
                    if (s.Slot.gameObject.activeSelf != shown) s.Slot.gameObject.SetActive(shown);
                    SetTip(s, dealt, anchor);
                    ItemSlots.Refresh(s.Slot, dealt);
                    if (dealt == null)
                    {
                        // Clear runs only once per emptying: Drawn remembers whether an item is on
                        // the cell.
                        if (s.Drawn) s.Slot.Clear();
                        s.Drawn = false;

                        // Emptied slots turn their label back on.
                        if (s.Label != null && !s.Label.enabled) s.Label.enabled = true;
                    }
                    else
                    {
                        var icon = ItemIcons.Get(dealt);
                        // A dimmed or non-stackable item shows no count. For example, a stack of
                        // 20 with a max stack of 50 shows 20, while a single item with a max stack
                        // of 1 shows 0.
                        var count = dim || dealt.m_shared.m_maxStackSize <= 1 ? 0 : dealt.m_stack;
                        var quality = dim ? 0 : CyriBex.UI.SlotMath.ShownQuality(dealt.m_quality, dealt.m_shared.m_maxQuality);
                        // Durability is null for dimmed items and for items that do not use
                        // durability, which keeps the bar off.
                        var durability = dim || !dealt.m_shared.m_useDurability ? (float?)null : dealt.GetDurabilityPercentage();

                        // Nothing changed since the last draw: skip the rebind.
                        if (s.Drawn && s.Dim == dim && s.Icon == icon && s.Count == count
                            && s.Quality == quality && s.Durability == durability) continue;
                        // The cached values mirror what was written to the slot, so the next pass
                        // can compare against them.
                        s.Drawn = true;
                        s.Dim = dim;
                        s.Icon = icon;
                        s.Count = count;
                        s.Quality = quality;
                        s.Durability = durability;
                        s.Slot.Icon = icon;
                        // The worn mark appears only on undimmed items and never on the COINS
                        // slot.
                        s.Slot.Worn = !dim && s.Def.Key != "COINS";
                        s.Slot.Dimmed = dim;
                        s.Slot.Count = count;
                        s.Slot.Quality = quality;
                        s.Slot.Durability = durability;
                        if (s.Label != null) s.Label.enabled = Layout3Rules.WornLabelShown(true, s.Def.Key);
                    }
                }
            }
        }

        // One inventory pass, skipped on an identical input tuple and unchanged worn references.
        private void ReadWorn(Player player)
        {
            var inventory = player.GetInventory();
            // The tuple captures everything that can change which items the slots get; Equals
            // compares it field by field.
            var source = ((object)player, (object)inventory, GridPresentation.BagRevision(inventory), Slots.Rows(inventory), Slots.Banded(inventory), PackAvailability.Enabled);
            var items = Slots.WornItems.Read(player);
            // When neither the inputs nor the worn references changed, the last assignment still
            // holds and the scan is skipped.
            if (_wornSource.Equals(source) && _wornReferences.Matches(items)) return;
            _wornSource = source;
            _wornReferences = items;
            // Collects equipped items into the scratch list so each slot's lookup can search them.
            foreach (var it in inventory.GetAllItems()) if (it.m_equipped) _equipped.Add(it);
            foreach (var s in _slots)
            {
                if (s.Def.Key == "KEY RING") continue;
                // The key ring cell is skipped above because RefreshCharacter draws it from
                // KeyRingPanel.
                var dealt = EquipmentPanel.Worn(player, _equipped, s.Def.Key, out var dim);
                var held = Slots.ItemAt(s.Def.Key);

                // A held item takes precedence over the equipped one.
                s.Item = held ?? dealt;
                // Held tells RefreshCharacter to judge dimming by the item's equipped flag instead
                // of the off-hand dim.
                s.Held = held != null;
                s.OffhandDimmed = dim;
            }
            // Cleared so the next pass starts empty; the list is only a buffer within this method.
            _equipped.Clear();
        }

        private static void SetTip(WornSlot s, ItemDrop.ItemData item, RectTransform anchor)
        {
            // The item tooltip is always set; the storage-specific binding is added only while
            // Slots.StorageActive is true.
            Kit.ItemTooltip(s.Slot, item);
            if (Slots.StorageActive) ItemTips.Bind(s.Slot.GetComponent<UITooltip>(), item);
        }

        public bool Unequip(string slot)
        {
            var p = Player.m_localPlayer;
            // When EquipmentPanel refuses, nothing changes and false is returned. On success the
            // character page redraws at once rather than waiting for the throttle.
            if (!EquipmentPanel.Unequip(p, slot)) return false;
            RefreshCharacter(p);
            return true;
        }

        // Right click on a worn slot: a held, unequipped item is used; otherwise the slot is unequipped.
        private void RightClick(string slot)
        {
            var item = Slots.ItemAt(slot);
            // Only a held item that is not equipped is used. If Slots.Use fails, nothing else
            // happens; the slot is not unequipped in that case.
            if (item != null && !item.m_equipped)
            {
                if (Slots.Use(slot))
                {
                    RefreshCharacter(Player.m_localPlayer);
                    return;
                }
            }
            else Unequip(slot);
        }

        // The skills sheet: the player's skills in the chosen order, a level bar and a progress bar each.
        private void RefreshSkills(Player p)
        {
            // The shape string starts with the order and the language, so changing either rebuilds
            // the rows even when the skills are the same.
            var skills = StatSheetRules.Sort(ReadSkills(p), _order);
            var shape = new StringBuilder(_order.ToString()).Append(Lang.Language);
            // Progress enters the shape as a whole percent, so the rows rebuild only when it moves
            // by about a point; for example 0.456 is written as 46.
            foreach (var line in skills) shape.Append('|').Append(line.Name).Append(':').Append(line.Level).Append(':').Append(Mathf.RoundToInt(line.Progress * 100f));

            // The list is placed 34 units down with a height fitted to the column, on every pass,
            // even when the rows are unchanged.
            var fit = Layout3Rules.SkillsListHeight(((RectTransform)transform).rect.height);
            Layout3.Position((RectTransform)_skills.transform, 0f, 34f, 254f, fit);

            // Rows are rebuilt only when their shape changed.
            var next = shape.ToString();
            if (next == _skillShape) return;
            _skillShape = next;
            _skillCount.Label = StatSheetRules.SkillCount(skills.Count);
            // The whole list is rebuilt; no row is reused.
            _skills.Clear();
            foreach (var line in skills)
            {
                var row = new GameObject("Skill", typeof(RectTransform));
                row.transform.SetParent(_skills.Content, false);
                var size = row.AddComponent<LayoutElement>();
                // Each row is 33 units high: name and level on top, bars along the bottom.
                size.minHeight = size.preferredHeight = 33f;
                var name = Kit.Label(row.transform, "Label", line.Name);
                name.fontSize = Theme.TextSize(TextRole.Label);
                name.alignment = TextAlignmentOptions.MidlineLeft;
                name.overflowMode = TextOverflowModes.Ellipsis;
                Layout3.Position(name.rectTransform, 34f, 0f, 144f, 24f);
                var level = Kit.Label(row.transform, "Level", StatSheetRules.SkillLevel(line.Level));
                level.fontSize = Theme.TextSize(TextRole.Label);
                level.alignment = TextAlignmentOptions.MidlineRight;
                var lr = level.rectTransform;
                // The level label is pinned to the row's top right corner, 10 units in from the
                // edge.
                lr.anchorMin = lr.anchorMax = lr.pivot = new Vector2(1f, 1f);
                lr.anchoredPosition = new Vector2(-10f, 0f);
                lr.sizeDelta = new Vector2(76f, 24f);

                var icon = new GameObject("Icon", typeof(RectTransform));
                icon.transform.SetParent(row.transform, false);
                Layout3.Position((RectTransform)icon.transform, 2f, 3f, 24f, 24f);
                var glyph = StatSheetRules.SkillGlyph(line.Id);
                // A mapped glyph takes priority and is tinted dim; otherwise the skill's own icon
                // is used untinted. With neither, the icon box stays empty.
                var sprite = glyph != null ? Glyphs.GetSkillCue(glyph) : line.Icon as Sprite;
                if (sprite != null)
                {
                    var image = new GameObject("Image", typeof(RectTransform)).AddComponent<Image>();
                    image.transform.SetParent(icon.transform, false);
                    image.sprite = sprite;
                    image.color = glyph != null ? Theme.TextDim : Color.white;
                    image.preserveAspect = true;
                    image.raycastTarget = false;
                    image.rectTransform.sizeDelta = new Vector2(20f, 20f);
                }
                // The level bar runs from 6 to 10 units above the row's bottom. The thinner
                // progress bar, from 1 to 3, appears only below level 100.
                SkillBar(row.transform, 6f, 10f, StatSheetRules.SkillFraction(line.Level), true);
                if (line.Level < 100)
                    SkillBar(row.transform, 1f, 3f, StatSheetRules.Progress(line.Progress), false);
            }
        }

        // A bar across the skill row from the name column to the right edge, between the given bottom and top.
        private static void SkillBar(Transform row, float bottom, float top, float value, bool accent)
        {
            var bar = Kit.Progress(row, KitProgress.Kind.Tight, Theme.Radius);
            bar.Accent = accent;
            // ignoreLayout keeps the bar out of any layout group so the offsets below decide its
            // place.
            bar.GetComponent<LayoutElement>().ignoreLayout = true;
            var rt = (RectTransform)bar.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            // The bar spans from 34 units in on the left (past the icon) to 10 units short of the
            // right edge, between the given bottom and top.
            rt.offsetMin = new Vector2(34f, bottom);
            rt.offsetMax = new Vector2(-10f, top);
            bar.Set(value);
        }

        private static List<SkillLine> ReadSkills(Player p)
        {
            var list = new List<SkillLine>();
            var skills = p.GetSkills();
            // With no skills object the sheet is simply empty.
            if (skills == null) return list;
            foreach (var skill in skills.GetSkillList())
                if (skill != null && skill.m_info != null)
                {
                    var id = skill.m_info.m_skill.ToString();
                    // The name is the localized "$skill_" token of the lowercased skill id; the id
                    // itself is kept for glyph lookup.
                    list.Add(new SkillLine(Local("$skill_" + id.ToLowerInvariant()), (int)skill.m_level, skill.GetLevelPercentage(), skill.m_info.m_icon, id));
                }
            return list;
        }

        private void RefreshStats(Player p)
        {
            var list = ReadStats(p);

            var sections = 0;
            var details = 0;
            // Heads count as sections, and non-head rows with a detail line count separately
            // because they are taller.
            foreach (var e in list)
            {
                if (e.Head) ++sections;
                else if (!string.IsNullOrEmpty(e.Detail)) ++details;
            }
            var fit = ((RectTransform)transform).rect.height;
            // StatSheetRules.Scrolls decides, from the row counts and the column height, whether
            // the sheet needs a scrolling list.
            var scrolls = StatSheetRules.Scrolls(sections, list.Count - sections, fit, details);

            // Hangs on everything the rows are built from, so a live value refresh keeps the scroll position and a rebuild recreates the view.
            var shape = new StringBuilder(scrolls ? "S" + Mathf.RoundToInt(fit) : "P");
            foreach (var e in list)
                shape.Append(e.Head ? '#' : e.Effect ? '$' : e.Parts != null && e.Parts.Count > 0 ? '+' : '|')
                    .Append(e.Label).Append('\x1F').Append(e.Detail).Append(e.Icon != null ? 'i' : '-');
            var next = shape.ToString();
            if (next != _shape)
            {
                _shape = next;
                HideCard();
                // The scroll offset is saved before the old views are destroyed and restored once
                // the new list is built.
                var offset = _statsList != null ? _statsList.Content.anchoredPosition : Vector2.zero;
                _statsList = null;
                var statsPage = _pages[StatsPage];
                // Every child of the stats page is destroyed, including the old scrolling list.
                foreach (Transform old in statsPage) Destroy(old.gameObject);
                Transform parent = statsPage;
                // The row width depends on scrolling, since StatSheetRules.SheetWidth is given the
                // scroll flag.
                float top = 0f, width = StatSheetRules.SheetWidth(scrolls);
                if (scrolls)
                {
                    _statsList = Kit.List(statsPage, fit);
                    _statsList.Bare = true;

                    // The scrolling list holds one sheet tall enough for every row.
                    Layout3.Position((RectTransform)_statsList.transform, 0f, 0f, 254f, Mathf.Max(25f, fit));
                    var paper = new GameObject("Sheet", typeof(RectTransform));
                    paper.transform.SetParent(_statsList.Content, false);
                    var paperSize = paper.AddComponent<LayoutElement>();
                    // The sheet's height comes from the same counts that chose scrolling, so the
                    // list can scroll over every row.
                    paperSize.minHeight = paperSize.preferredHeight = StatSheetRules.SheetHeight(sections, list.Count - sections, details);
                    parent = paper.transform;
                }
                for (var i = 0; i < list.Count; i++)
                {
                    var e = list[i];
                    if (e.Head)
                    {
                        // A head takes 12 units of space above and 22 in all below its top. For
                        // example, a head followed by two plain rows places them at 34 and 59 and
                        // ends at 84.
                        top += 12f;
                        Layout3.Position(Kit.Section(parent, e.Label, null, true).Rect, 0f, top, width, 18f);
                        top += 22f;
                    }
                    else
                    {
                        // Effect rows leave the value column blank; their time goes in the
                        // separate Timer label on the right.
                        e.Row = Kit.Stat(parent, e.Label, e.Effect ? "" : e.Value);
                        e.Row.Columns = true;
                        var rowHeight = 25f;
                        if (e.Effect)
                        {
                            // The 50-unit right inset leaves room for the 44-unit timer at the
                            // row's right edge.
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
                            var timer = e.Timer.rectTransform;
                            timer.anchorMin = timer.anchorMax = timer.pivot = new Vector2(1f, 0.5f);
                            timer.anchoredPosition = Vector2.zero;
                            timer.sizeDelta = new Vector2(44f, 25f);
                            // Without a time, the timer is hidden and the inset removed, so the
                            // label uses the full width.
                            if (string.IsNullOrEmpty(e.Value))
                            {
                                e.Timer.gameObject.SetActive(false);
                                e.Row.RightInset = 0f;
                            }

                            // The status icon leads the row at the left.
                            if (e.Icon != null)
                            {
                                var iconGo = new GameObject("Icon", typeof(RectTransform));
                                iconGo.transform.SetParent(e.Row.transform, false);
                                e.IconView = iconGo.AddComponent<Image>();
                                e.IconView.sprite = e.Icon;
                                e.IconView.preserveAspect = true;
                                e.IconView.raycastTarget = false;
                                var iconRect = e.IconView.rectTransform;
                                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 1f);
                                iconRect.pivot = new Vector2(0f, 0.5f);
                                // The icon is centred 12.5 units down, the middle of a 25-unit
                                // row, and the label moves 22 units right to clear it.
                                iconRect.anchoredPosition = new Vector2(0f, -12.5f);
                                iconRect.sizeDelta = new Vector2(18f, 18f);
                                e.Row.LeftInset = 22f;
                            }

                            // A detail line sits at the bottom of the row in small text; the timer moves to the top.
                            if (!string.IsNullOrEmpty(e.Detail))
                            {
                                // A detail line makes the row 41 units high and moves the timer to
                                // the top right corner, above the detail.
                                rowHeight += 16f;
                                e.Row.BottomInset = 16f;
                                var timerRect = e.Timer.rectTransform;
                                timerRect.anchorMin = timerRect.anchorMax = timerRect.pivot = new Vector2(1f, 1f);
                                e.DetailText = Kit.Label(e.Row.transform, "Detail", e.Detail);
                                e.DetailText.fontSize = 12f;
                                e.DetailText.color = Theme.HudDim;
                                e.DetailText.alignment = TextAlignmentOptions.BottomLeft;
                                e.DetailText.textWrappingMode = TextWrappingModes.NoWrap;
                                e.DetailText.overflowMode = TextOverflowModes.Ellipsis;
                                e.DetailText.raycastTarget = false;
                                var detailRect = e.DetailText.rectTransform;
                                detailRect.anchorMin = new Vector2(0f, 0f);
                                detailRect.anchorMax = new Vector2(1f, 0f);
                                detailRect.pivot = new Vector2(0f, 0f);
                                // The detail starts under the label, so it is indented by 22 units
                                // when an icon is present.
                                detailRect.offsetMin = new Vector2(e.Icon != null ? 22f : 0f, 0f);
                                detailRect.offsetMax = new Vector2(0f, 16f);
                            }
                        }
                        Layout3.Position(e.Row.Rect, 0f, top, width, rowHeight);
                        top += rowHeight;
                        // The index is copied for the lambda, and it matches the entry's position
                        // in _entries, which ShowCard uses.
                        var index = i;
                        e.Row.OnHover = on => Hover(index, on);
                    }
                }
                // Restores the saved scroll offset; on a page with no scrolling list there is
                // nothing to restore.
                if (_statsList != null) _statsList.Content.anchoredPosition = offset;
            }
            else
            {
                for (var i = 0; i < list.Count; i++)
                {
                    // Same shape: the new entries take over the built views.
                    list[i].Row = _entries[i].Row;
                    list[i].Timer = _entries[i].Timer;
                    list[i].IconView = _entries[i].IconView;
                    list[i].DetailText = _entries[i].DetailText;
                }
            }
            // _entries always holds the entries whose views are on screen; Hover indexes and
            // ShowCard read from it.
            _entries = list;
            foreach (var e in list)
                if (e.Row != null)
                {
                    // Every pass writes the current value, baseline and tone into the rows, which
                    // keeps numbers live without a rebuild.
                    e.Row.Set(e.Effect ? "" : e.Value, e.Baseline, Tone(e.Tone));
                    if (e.IconView != null && e.IconView.sprite != e.Icon) e.IconView.sprite = e.Icon;
                    if (e.DetailText != null && e.DetailText.text != (e.Detail ?? "")) e.DetailText.text = e.Detail ?? "";
                    if (e.Timer == null) continue;
                    var hasTime = !string.IsNullOrEmpty(e.Value);
                    if (e.Timer.gameObject.activeSelf != hasTime) e.Timer.gameObject.SetActive(hasTime);
                    // The timer and inset follow whether a time is present now, since an effect's
                    // time can appear or vanish between passes.
                    if (e.Effect) e.Row.RightInset = hasTime ? 50f : 0f;
                    e.Timer.text = e.Value;
                    var timerColor = HudEffectBoard.ToneColor(e.TimeTone);
                    if (e.Timer.color != timerColor) e.Timer.color = timerColor;
                }
            // An open card is rebuilt against the new entries; ShowCard leaves it alone when its
            // text is unchanged.
            if (_hover >= 0) ShowCard(_hover);
        }

        private static StatMath.Tone Tone(StatTone tone)
        {
            // Only Down and Up carry over; every other tone shows as none.
            switch (tone)
            {
                case StatTone.Down: return StatMath.Tone.Down;
                case StatTone.Up: return StatMath.Tone.Up;
                default: return StatMath.Tone.None;
            }
        }

        /// <summary>
        /// Without a localization instance the token comes back unchanged.
        /// </summary>
        private static string Local(string token) => Localization.instance != null ? Localization.instance.Localize(token) : token;
        private static string ItemName(ItemDrop.ItemData item) => Local(item.m_shared.m_name);

        /// <summary>
        /// Builds a numeric row: the value is the formatted total, and the parts are passed through
        /// StatSheetRules.Close with that total before they are stored.
        /// </summary>
        private static Entry Stat(string label, float total, List<StatPart> parts, bool based) => new Entry
        {
            Label = label,
            Value = StatSheetRules.Number(total),
            Total = total,
            Based = based,
            Parts = StatSheetRules.Close(parts, total),
        };

        // The stat list: a head per category, a row per number, with its parts for the hover breakdown.
        private List<Entry> ReadStats(Player p)
        {
            // The list always opens with the "Stats" head, and each later section adds its own
            // head entry.
            var list = new List<Entry> { new Entry { Head = true, Label = "Stats" } };
            var foods = p.GetFoods();

            // Health and stamina break down into the base value plus one part per active food;
            // their baseline compares the base with the total.
            var health = new List<StatPart> { new StatPart(StatSheetRules.Base, p.m_baseHP) };
            foreach (var food in foods) health.Add(new StatPart(ItemName(food.m_item), food.m_health));
            var hp = Stat(Lang.T("inventory.health", "Health"), p.GetMaxHealth(), health, true);
            hp.Baseline = StatSheetRules.Baseline(p.m_baseHP, hp.Total);
            list.Add(hp);
            var stamina = new List<StatPart> { new StatPart(StatSheetRules.Base, p.m_baseStamina) };
            foreach (var food in foods) stamina.Add(new StatPart(ItemName(food.m_item), food.m_stamina));
            var stam = Stat(Lang.T("inventory.stamina", "Stamina"), p.GetMaxStamina(), stamina, true);
            stam.Baseline = StatSheetRules.Baseline(p.m_baseStamina, stam.Total);
            list.Add(stam);
            // Eitr has no base part, only foods that give a positive amount, and it is not marked
            // as based.
            var eitr = new List<StatPart>();
            foreach (var food in foods)
                if (food.m_eitr > 0f) eitr.Add(new StatPart(ItemName(food.m_item), food.m_eitr));
            list.Add(Stat(Lang.T("inventory.eitr", "Eitr"), p.GetMaxEitr(), eitr, false));
            var armor = new List<StatPart>();
            // Armour lists the four worn armour pieces that are present, each with its own armour
            // value.
            foreach (var item in new[] { p.m_helmetItem, p.m_chestItem, p.m_legItem, p.m_shoulderItem })
                if (item != null) armor.Add(new StatPart(ItemName(item), item.GetArmor()));
            list.Add(Stat(Lang.T("inventory.armor", "Armor"), p.GetBodyArmor(), armor, false));

            // Block: the shield's base power and the blocking skill's share.
            var block = new List<StatPart>();
            var shield = p.GetCurrentBlocker();
            var blockTotal = 0f;
            if (shield != null)
            {
                // The shield's part is its base power and the skill's part is the rest. For
                // example, a block power of 30 on a base of 20 shows 20 for the shield and 10 for
                // blocking.
                blockTotal = shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
                var shieldBase = shield.GetBaseBlockPower();
                block.Add(new StatPart(ItemName(shield), shieldBase));
                block.Add(new StatPart(Local("$skill_blocking"), blockTotal - shieldBase));
            }
            // With no blocker the row still appears, with a total of 0 and no parts.
            list.Add(Stat(Lang.T("inventory.block", "Block"), blockTotal, block, true));
            // Comfort has no parts; its hover shows the text from HudEffectBoard.ComfortHover
            // instead.
            list.Add(new Entry { Label = Lang.T("inventory.comfort", "Comfort"), Value = StatSheetRules.Number(p.GetComfortLevel()), Tip = HudEffectBoard.ComfortHover(p) });

            var speed = new List<StatPart>();
            foreach (var item in p.GetInventory().GetEquippedItems())
                if (item.m_shared.m_movementModifier != 0f) speed.Add(new StatPart(ItemName(item), item.m_shared.m_movementModifier * 100f));
            var movement = p.GetEquipmentMovementModifier();
            var speedEntry = Stat(Lang.T("inventory.movement_speed", "Movement speed"), movement * 100f, speed, false);
            // The shown value is replaced by StatSheetRules.Percent, and the unit is added to each
            // part in the hover card.
            speedEntry.Value = StatSheetRules.Percent(movement);
            speedEntry.Unit = "%";
            list.Add(speedEntry);
            var carry = new List<StatPart> { new StatPart(StatSheetRules.Base, p.m_maxCarryWeight) };
            foreach (var status in p.GetSEMan().GetStatusEffects())
                if (status is SE_Stats buffed && buffed.m_addMaxCarryWeight != 0f) carry.Add(new StatPart(Local(status.m_name), buffed.m_addMaxCarryWeight));
            var extendedTotal = StatSources.Total(CyriBex.Core.Stat.CarryWeight, p); var extendedListed = 0f;
            foreach (var (source, label) in CarrySources)
            {
                // Each extra source is capped at the part of the extended total not yet listed.
                // For example, with a total of 150, powers at 100 and skills at 80, skills is cut
                // to 50, and later sources reach 0 and are skipped.
                var part = Mathf.Min(StatSources.Of(CyriBex.Core.Stat.CarryWeight, source, p), extendedTotal - extendedListed);
                // Parts under half a unit are dropped, so rounding leftovers do not show as rows.
                if (part < 0.5f) continue;
                carry.Add(new StatPart(label(), part)); extendedListed += part;
            }
            list.Add(Stat(Lang.T("inventory.carry_weight", "Carry weight"), p.GetMaxCarryWeight(), carry, true));

            list.Add(new Entry { Head = true, Label = Lang.T("inventory.resistances", "Resistances") });
            var mods = p.GetDamageModifiers();
            // Resistances are added only when StatSheetRules.Resistance accepts them, so this
            // count tells whether any were added.
            var countFrom = list.Count;
            Resist(list, "$inventory_blunt", mods.m_blunt);
            Resist(list, "$inventory_slash", mods.m_slash);
            Resist(list, "$inventory_pierce", mods.m_pierce);
            Resist(list, "$inventory_fire", mods.m_fire);
            Resist(list, "$inventory_frost", mods.m_frost);
            Resist(list, "$inventory_lightning", mods.m_lightning);
            Resist(list, "$inventory_poison", mods.m_poison);
            Resist(list, "$inventory_spirit", mods.m_spirit);
            // With no resistances, a "None" row keeps the section from looking empty.
            if (list.Count == countFrom) list.Add(new Entry { Label = StatSheetRules.None, Value = "" });

            // Gear effects, when a provider is installed: one row per name/value pair.
            var gear = GearEffects.Read?.Invoke(p);
            if (gear != null)
            {
                list.Add(new Entry { Head = true, Label = Lang.T("inventory.gear_effects", "Gear effects") });
                foreach (var pair in gear) list.Add(new Entry { Label = pair.Key, Value = pair.Value });

                // An empty array gets its own marker for the same reason the resistance list does.
                if (gear.Length == 0) list.Add(new Entry { Label = StatSheetRules.None, Value = "" });
            }

            // Status effects: icon, name, time and detail.
            list.Add(new Entry { Head = true, Label = Lang.T("inventory.effects", "Effects") });
            HudEffectBoard.Read(p, _effectLines);
            foreach (var line in _effectLines)
                list.Add(new Entry { Effect = true, Label = line.Name, Value = line.Time, Detail = line.Detail, Tip = line.Tip, Icon = line.Icon, TimeTone = line.Tone });
            // The effects section always exists, with a "None" row when no effects are active.
            if (_effectLines.Count == 0) list.Add(new Entry { Label = StatSheetRules.None, Value = "" });
            return list;
        }

        private static void Resist(List<Entry> list, string token, HitData.DamageModifier modifier)
        {
            // Gets the display text and tone from the modifier's name; a false return adds no row.
            if (StatSheetRules.Resistance(modifier.ToString(), out var text, out var tone))
                list.Add(new Entry { Label = Local(token), Value = text, Tone = tone });
        }

        private void Hover(int index, bool on)
        {
            // Leaving a row hides the card only if that row owns it, so an exit arriving after the
            // next row's enter keeps the new card.
            if (on)
            {
                _hover = index;
                ShowCard(index);
            }
            else if (_hover == index) HideCard();
        }

        private void HideCard()
        {
            _hover = -1;
            // Destroy is deferred, but the reference is dropped at once, so ShowCard builds a
            // fresh card.
            if (_card != null) Destroy(_card.gameObject);
            _card = null;
            _cardText = null;
        }

        // The hover card for a stat row: its breakdown or its tip, anchored beside the row.
        private void ShowCard(int index)
        {
            // An index outside _entries, or a head entry without a row, shows no card.
            var e = index >= 0 && index < _entries.Count ? _entries[index] : null;
            if (e == null || e.Row == null) return;
            // Whole gives whole numbers for the parts against the total; rows without parts give
            // an empty array and show their value or tip instead.
            var numbers = e.Parts != null ? StatSheetRules.Whole(e.Parts, e.Total) : System.Array.Empty<int>();
            var shape = new StringBuilder();
            // The shape text covers everything the card shows, so a card with the same text is
            // kept as it is.
            if (e.Effect) shape.Append('E').Append(index).Append(':').Append(e.Label).Append('|').Append(e.Tip).Append('|').Append(e.Value);
            else shape.Append(index).Append(':').Append(e.Label).Append('=').Append(e.Value).Append(';').Append(e.Tip);
            for (var i = 0; i < numbers.Length; i++) shape.Append(e.Parts[i].Label).Append('=').Append(numbers[i]).Append(';');
            if (_card != null && shape.Length > 0 && shape.ToString() == _cardText) return;
            if (_card != null) Destroy(_card.gameObject);
            _card = null;
            _cardText = null;
            _cardText = shape.ToString();
            // The card is parented to the gui's player panel and sized by its content through the
            // fitter added below.
            _card = TipParts.Box(_gui.m_player, "CyriBex.StatCard", Theme.Tip, Theme.Border, Theme.RadiusTip, 1f, new RectOffset(12, 12, 10, 10), 0f);
            // The card takes no pointer events, so it cannot take the hover from the row under it.
            _card.gameObject.AddComponent<CanvasGroup>().blocksRaycasts = false;
            _card.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            if (e.Effect) FillEffect(_card, e);
            else if (numbers.Length == 0)
            {
                TipParts.Stat(_card, e.Label, e.Value, null, StatMath.Tone.None, null);
                if (!string.IsNullOrEmpty(e.Tip))
                {
                    TipParts.Gap(_card, 4f);
                    TipParts.Label(_card, "Body", e.Tip, Theme.TextSize(TextRole.Ui), Theme.Text, false, false, true, TextAlignmentOptions.TopLeft);
                }
            }
            else
            {
                Kit.Section(_card, e.Label, null, false);
                TipParts.Gap(_card, 4f);
                for (var i = 0; i < e.Parts.Count; i++)
                    TipParts.Stat(_card, e.Parts[i].Label, StatSheetRules.PartText(e.Based && i == 0, numbers[i]) + e.Unit, null, StatMath.Tone.None, null);
            }

            // Placed at the row's top right corner, above the rest of the panel.
            var ends = new Vector3[4];
            // GetWorldCorners returns bottom-left, top-left, top-right and bottom-right, so
            // ends[2] is the row's top right corner.
            e.Row.Rect.GetWorldCorners(ends);
            var local = _gui.m_player.InverseTransformPoint(ends[2]);
            _card.anchorMin = _card.anchorMax = _card.pivot = new Vector2(0f, 1f);
            _card.sizeDelta = new Vector2(230f, 0f);
            // With a top-left anchor and pivot, the corner is measured from the panel's left and
            // top edges, then lifted 19 units.
            _card.anchoredPosition = new Vector2(local.x - _gui.m_player.rect.xMin, local.y - _gui.m_player.rect.yMax + 19f);
            // Moved to last sibling so it draws above the rest of the panel.
            _card.SetAsLastSibling();
        }

        // The status effect hover: title, then body, then the remaining time.
        private static void FillEffect(RectTransform card, Entry e)
        {
            TipParts.Label(card, "Title", e.Label, Theme.TextSize(TextRole.Value), Theme.Text, false, false, true, TextAlignmentOptions.TopLeft);
            if (!string.IsNullOrEmpty(e.Tip))
            {
                TipParts.Gap(card, 4f);
                TipParts.Label(card, "Body", e.Tip, Theme.TextSize(TextRole.Ui), Theme.Text, false, false, true, TextAlignmentOptions.TopLeft);
            }
            // The time caption is built from the effect's time value, and the time line is left
            // out when the caption is empty.
            var time = HudEffectBoard.TimeCaption(e.Value);
            if (time.Length > 0)
            {
                TipParts.Gap(card, 4f);
                TipParts.Label(card, "Time", time, Theme.TextSize(TextRole.Label), Theme.TextDim, false, false, true, TextAlignmentOptions.TopLeft);
            }
        }

        // A text dump of the live view: placement, slots, rows.
        public string Dump()
        {
            // Returns a text report of the column's live state: size, page, each slot, then the
            // stats rows or skills order when those pages are open.
            var p = Player.m_localPlayer;
            if (p == null) return "no player";
            var rect = ((RectTransform)transform).rect;
            var shot = new StringBuilder("equipment panel " + rect.width.ToString("0") + "x" + rect.height.ToString("0") + " active=" + gameObject.activeInHierarchy + " tab=" + Layout3Rules.ColumnTabs[_tab] + " slots=" + _slots.Count + "\n");
            // Slots are reported from a fresh equipped-item lookup, not from the cached ReadWorn
            // state, next to each cell's drawn flags.
            var equipped = p.GetInventory().GetEquippedItems();
            foreach (var s in _slots)
            {
                bool dim;
                var dealt = EquipmentPanel.Worn(p, equipped, s.Def.Key, out dim);
                shot.Append("slot ").Append(s.Def.Key).Append(" item=").Append(dealt == null ? "-" : dealt.m_shared.m_name)
                    .Append(" ring=").Append(dealt != null && !dim).Append(" dim=").Append(dim).Append(" icon=").Append(s.Slot.Icon != null).Append(" drawn=").Append(s.Drawn).Append('\n');
            }
            // Stats rows come from _entries, so they reflect the last refresh pass, not a new
            // read.
            if (_tab == StatsPage)
                foreach (var e in _entries)
                    if (e.Head) shot.Append("section ").Append(e.Label).Append('\n');
                    else
                    {
                        shot.Append("stat ").Append(e.Label).Append('=').Append(e.Value);
                        if (!string.IsNullOrEmpty(e.Baseline)) shot.Append(" (").Append(e.Baseline).Append(')');
                        if (e.Parts != null && e.Parts.Count > 0)
                        {
                            var numbers = StatSheetRules.Whole(e.Parts, e.Total);
                            shot.Append(" parts");
                            for (var j = 0; j < e.Parts.Count; j++) shot.Append(' ').Append(e.Parts[j].Label).Append(':').Append(StatSheetRules.PartText(e.Based && j == 0, numbers[j])).Append(e.Unit);
                        }
                        shot.Append('\n');
                    }
            if (_tab == SkillsPage)
            {
                shot.Append("skills order=").Append(_order);
                // The skills are read and sorted afresh for the report.
                foreach (var line in StatSheetRules.Sort(ReadSkills(p), _order)) shot.Append(' ').Append(line.Name).Append(':').Append(line.Level);
                shot.Append('\n');
            }
            shot.Append("card ").Append(_card != null).Append('\n');
            shot.Append("armor ").Append(StatSheetRules.Number(p.GetBodyArmor()));
            return shot.ToString();
        }

        /// <summary>
        /// Per-cell state: Item, Held and OffhandDimmed come from ReadWorn. Dim, Icon, Count,
        /// Quality, Durability and Drawn hold what was last drawn, so RefreshCharacter can skip
        /// unchanged cells. On the key ring cell, Count holds the key count.
        /// </summary>
        private sealed class WornSlot
        {
            public Layout3Rules.Worn Def;
            public KitSlot Slot;
            public TMP_Text Label;
            public TMP_Text Amount;
            public UITooltip Tip;
            public ItemDrop.ItemData Item;
            public bool Held;
            public bool OffhandDimmed;
            public bool Dim;
            public Sprite Icon;
            public int Count;
            public int Quality;
            public float? Durability;
            public bool Drawn;
        }

        /// <summary>
        /// One line of the stats sheet: a head, a numeric row with optional parts for the
        /// breakdown, or an effect row. The view fields are set when the page is built and handed
        /// on to the next pass's entries while the shape stays the same.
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
            public KitStat Row;
            public bool Effect;
            public TextMeshProUGUI Timer;
            public string Detail;
            public string Tip;
            public Sprite Icon;
            public HudEffectTone TimeTone;
            public Image IconView;
            public TextMeshProUGUI DetailText;
            /// <summary>
            /// Empty by default, so only rows that set a unit append one to their parts.
            /// </summary>
            public string Unit = "";
        }
    }
}
