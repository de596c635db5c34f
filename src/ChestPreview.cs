/*
 * Shows a floating list of a hovered, player-built container's contents beside the crosshair and
 * hides the game's hover name while the list is up. A Harmony postfix on Hud.UpdateCrosshair
 * tracks the hovered object, checks access and subscribes to the inventory's change event. It
 * rebuilds the text only when the dirty flag is set, and a postfix on Container.Load also sets
 * that flag. The rebuild lays out merged entries in columns of ten using TextMeshPro pos tags,
 * scales and clamps the panel to its parent, then adds an icon image per line. Clear unsubscribes
 * and calls Hide, which destroys the label and restores the hover name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CyriBex.Core;
using CyriBex.UI;

namespace CyriBex.Inventory
{
    internal static class ChestPreview
    {
        static Setting<bool> _enabled;
        static TextMeshProUGUI _text;
        /// <summary>
        /// This is the game's hover-name text and its enabled state from before the preview hid it.
        /// Hide restores that state.
        /// </summary>
        static TMP_Text _vanilla;
        static bool _vanillaEnabled;
        static Container _hover;
        /// <summary>
        /// These are cached per hovered object, so the component lookups run only when the hover
        /// target changes.
        /// </summary>
        static GameObject _hoverObject;
        static Container _candidate;
        static bool _built;
        /// <summary>
        /// This is the inventory whose m_onChanged currently calls Dirty. Clear must unsubscribe it
        /// before the reference is dropped.
        /// </summary>
        static global::Inventory _inventory;
        static bool _dirty;
        static int _columns, _types, _icons;
        static float _iconSize;

        internal static void Init(SettingsPage page)
        {
            _enabled = page.Toggle("chest_preview", "Container preview", true);
            var harmony = new Harmony("fjordcraft.cyribex.inventory.preview");
            harmony.PatchAll(typeof(ChestPreview));
            LedgerTrack.Patch(harmony, "inventory container preview");
            // The Ledger reset clears everything and drops the setting. With _enabled null, Update
            // then clears on every frame.
            Ledger.Add("inventory preview state", () =>
            {
                Clear();
                _hoverObject = null;
                _candidate = null;
                _enabled = null;
            });
        }

        static void Dirty() { _dirty = true; }
        static void Clear()
        {
            Hide();
            // Dirty is a static method group, so -= removes the same handler that += added.
            if (_inventory != null) _inventory.m_onChanged -= Dirty;
            _inventory = null;
            _hover = null;
        }

        [HarmonyPatch(typeof(Container), "Load")]
        [HarmonyPostfix]
        static void Loaded(Container __instance, bool __result)
        {
            // A successful load of the hovered container marks the preview for a rebuild.
            if (__result && __instance == _hover) Dirty();
        }
        static void Hide()
        {
            if (_text != null)
            {
                _text.gameObject.SetActive(false);
                // The object is deactivated first because Unity's Destroy takes effect only at the
                // end of the frame, and this hides it at once.
                UnityEngine.Object.Destroy(_text.gameObject);
            }
            _text = null;
            if (_vanilla != null) _vanilla.enabled = _vanillaEnabled;
            _vanilla = null;
        }

        static bool MenuOpen()
        {
            var settings = Settings.instance;
            var story = TextViewer.instance;
            var net = ZNet.instance;
            // The preview is suppressed while any menu, inventory, map, store, console, text
            // input, chat focus, build selection, radial, popup or network dialog is showing.
            return WindowInput.AnyWindowOpen || SettingsWindow.IsOpen || Menu.IsVisible() ||
                (settings != null && settings.gameObject.activeInHierarchy) || InventoryGui.IsVisible() ||
                Minimap.IsOpen() || StoreGui.IsVisible() || Console.IsVisible() || TextInput.IsVisible() ||
                (story != null && story.IsVisible()) || Hud.IsPieceSelectionVisible() || Hud.InRadial() ||
                UnifiedPopup.IsVisible() || Feedback.IsVisible() || PlayerCustomizaton.IsBarberGuiVisible() ||
                (Chat.instance != null && Chat.instance.HasFocus()) ||
                (net != null && (net.InPasswordDialog() || net.InConnectingScreen()));
        }

        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        [HarmonyPostfix]
        static void Update(Hud __instance, Player player)
        {
            // Any frame for another player, or with a menu open, removes the preview.
            if (player == null || player != Player.m_localPlayer || MenuOpen()) { Clear(); return; }
            GameObject obj = player.GetHoverObject();
            if (_hoverObject != obj)
            {
                _hoverObject = obj;
                _candidate = obj == null ? null : obj.GetComponentInParent<Container>();
                var piece = _candidate != null ? _candidate.GetComponentInParent<Piece>() : null;
                // Only containers whose Piece was placed by a player get a preview.
                _built = piece != null && piece.IsPlacedByPlayer();
            }
            var chest = _candidate;
            // Failing any check (setting off, no hover name showing, invalid view, not built, no
            // access, or guard stone denial) clears the preview.
            if (_enabled == null || !_enabled.Value || chest == null || __instance.m_hoverName == null
                || !__instance.m_hoverName.gameObject.activeInHierarchy || chest.m_nview == null
                || !chest.m_nview.IsValid() || !_built || !chest.CheckAccess(player.GetPlayerID())
                || chest.m_checkGuardStone && !PrivateArea.CheckAccess(chest.transform.position, 0f, false, false))
            { Clear(); return; }
            // On a new container the old subscription is dropped, the new inventory is subscribed
            // and a rebuild is forced.
            if (_hover != chest)
            {
                Clear();
                _hover = chest;
                _inventory = chest.GetInventory();
                _inventory.m_onChanged += Dirty;
                Dirty();
            }
            // _text and _vanilla are set and cleared together, so while a preview exists the
            // game's hover name is disabled on every frame.
            if (_text != null) _vanilla.enabled = false;
            // Only a change flagged through Dirty causes the costly rebuild.
            if (!_dirty) return;
            _dirty = false;
            try
            {
                var inv = chest.GetInventory();
                // Items that are null or have no shared data are skipped.
                var owned = inv.GetAllItems().Where(i => i?.m_shared != null).ToList();
                // Entries are made from localized names and stack counts, so the icon lookup below
                // must key by the same localized name.
                var entries = PreviewRules.Merge(owned.Select(i => new PreviewRules.Entry(Localization.instance.Localize(i.m_shared.m_name), i.m_stack)));
                // The first item found with each localized name supplies that name's icon.
                var sprites = new Dictionary<string, Sprite>(StringComparer.CurrentCulture);
                foreach (var item in owned)
                {
                    string name = Localization.instance.Localize(item.m_shared.m_name);
                    if (!sprites.ContainsKey(name)) sprites[name] = ItemIcons.Get(item);
                }
                Hide();
                _text = Kit.Label(Core.Root.Transform, "CyriBex.ContainerContents", "");
                _vanilla = __instance.m_hoverName;
                _vanillaEnabled = _vanilla.enabled;
                MatchHover(_text, _vanilla);
                _text.alignment = TextAlignmentOptions.TopLeft;
                _text.textWrappingMode = TextWrappingModes.NoWrap;
                _text.enableAutoSizing = false;
                // Icons are 1.15 times the font size, rounded. A font size of 20 gives 23.
                _iconSize = Mathf.Round(_text.fontSize * 1.15f);
                _types = entries.Length;
                // Entries run down columns of ten: column c holds indexes c*10 to c*10+9.
                _columns = PreviewRules.Columns(entries.Length);
                var columnX = new float[_columns]; float width = 0f;
                for (int c = 0; c < _columns; c++)
                {
                    columnX[c] = width; float lineWidth = 0f;
                    foreach (var item in entries.Skip(c * 10).Take(10)) lineWidth = Mathf.Max(lineWidth, _text.GetPreferredValues(Line(item)).x);
                    width += lineWidth + 20f;
                }
                var grave = chest.GetComponent<TombStone>();
                // The heading is the escaped title followed by used slots over width times height,
                // for example 12/32 for an 8 by 4 inventory.
                string title = grave != null ? grave.m_text + " " + grave.GetOwnerName() : ChestPreferences.Name(chest), heading = PreviewRules.Escape(Localization.instance.Localize(title).Trim()) + " " + inv.NrOfItems() + "/" + inv.GetWidth() * inv.GetHeight();
                string use = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
                // The last column's trailing 20 gap is removed. The panel is never narrower than
                // the heading and the use hint.
                width = Mathf.Max(width - 20f, _text.GetPreferredValues(heading + "\n" + use).x);
                var sb = new System.Text.StringBuilder(heading).Append('\n').Append(use);
                // Lines are written row by row, while entries sit column by column, so the index
                // is col*10+row.
                for (int row = 0; row < Math.Min(entries.Length, 10); row++)
                {
                    sb.Append('\n');
                    for (int col = 0; col < _columns; col++)
                    {
                        int index = col * 10 + row;
                        if (index >= entries.Length) break;
                        // Positions are formatted with the invariant culture so the tag never gets
                        // a comma as its decimal mark.
                        sb.Append("<pos=").Append(columnX[col].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)).Append('>')
                            .Append(Line(entries[index]));
                    }
                }
                _text.text = sb.ToString();
                float height = _text.GetPreferredValues(_text.text).y;
                var rt = _text.rectTransform;
                var cursor = ((RectTransform)rt.parent).rect;
                // The scale only ever shrinks the panel, so it fits its parent with a 16 margin on
                // each side. For a parent 800 wide and a panel 1000 wide, the scale is 768/1000 =
                // 0.768.
                float scale = Mathf.Min(1f, (cursor.width - 32f) / Mathf.Max(1f, width), (cursor.height - 32f) / Mathf.Max(1f, height));
                // The anchor is at the parent's centre and the pivot at the top-left, so
                // anchoredPosition is the top-left corner's offset from the centre.
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f); rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(width + 2f, height + 2f);
                rt.localScale = Vector3.one * scale;
                // The panel starts 24 right of and 20 below the centre, then is clamped so its
                // scaled size stays 16 inside the parent's edges.
                rt.anchoredPosition = new Vector2(Mathf.Clamp(24f, cursor.xMin + 16f, cursor.xMax - width * scale - 16f),
                    Mathf.Clamp(-20f, cursor.yMin + height * scale + 16f, cursor.yMax - 16f));
                _vanilla.enabled = false;
                _icons = 0;
                // The mesh is forced to update so lineInfo describes the new text before the icons
                // are placed.
                _text.ForceMeshUpdate();
                var lines = _text.textInfo.lineInfo;
                // The first two lines are the heading and the use hint. The lineCount check skips
                // rows that TextMeshPro did not lay out.
                for (int row = 0; row < Math.Min(entries.Length, 10) && row + 2 < _text.textInfo.lineCount; row++)
                {
                    // The icon is centred vertically between the line's ascender and descender.
                    float centre = (lines[row + 2].ascender + lines[row + 2].descender) * .5f;
                    for (int col = 0; col < _columns; col++)
                    {
                        int index = col * 10 + row; if (index >= entries.Length) break;
                        // Names with no icon, or a null icon, keep only the reserved space.
                        if (!sprites.TryGetValue(entries[index].Name, out var icon) || icon == null) continue;
                        var image = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>(); image.transform.SetParent(rt, false);
                        image.sprite = icon; image.preserveAspect = true; image.raycastTarget = false;
                        var ir = image.rectTransform; var anchor = ir; anchor.anchorMin = anchor.anchorMax = new Vector2(0f, 1f);
                        // Each icon sits at its column's x plus the text margin, filling the space
                        // that Line reserves before the count.
                        ir.pivot = new Vector2(0f, .5f); ir.sizeDelta = new Vector2(_iconSize, _iconSize); ir.anchoredPosition = new Vector2(_text.margin.x + columnX[col], centre); _icons++;
                    }
                }
            }
            catch (Exception) { Hide(); }
        }

        static void MatchHover(TextMeshProUGUI text, TMP_Text game)
        {
            text.font = game.font; text.fontSharedMaterial = game.fontSharedMaterial; text.spriteAsset = game.spriteAsset; text.fontSize = game.fontSize;
            // The font size is set again after Theme.NormalizeText so the preview keeps the hover
            // name's size.
            Theme.NormalizeText(text); text.fontSize = game.fontSize;
            text.characterSpacing = 0f; text.wordSpacing = game.wordSpacing; text.lineSpacing = game.lineSpacing; text.extraPadding = game.extraPadding;
            text.enableVertexGradient = game.enableVertexGradient; text.colorGradient = game.colorGradient; text.color = game.color;
            HudText.Style(text);
        }
        /// <summary>
        /// A space of icon size plus 6 is reserved for the icon, then comes the count in
        /// Theme.Good's colour and the escaped name.
        /// </summary>
        static string Line(PreviewRules.Entry item)
            => "<space=" + (_iconSize + 6f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "><color=#" + ColorUtility.ToHtmlStringRGB(Theme.Good) + ">" + item.Count + "</color> " + PreviewRules.Escape(item.Name);
    }
}
