/*
 * UI helpers for the bag panel: a held-stack suffix for the heading, a cell-visibility test with
 * 0.01 tolerance, wheel-to-horizontal-scroll mapping, and a reveal offset that is zero when the
 * item already covers the view.
 */
namespace CyriBex.Inventory;

using System.Globalization;
using CyriBex.Core;
using CyriBex.UI;

public static class BagPanelRules {
    public static string Held(bool available, int stacks) => available && stacks > 0 ? Lang.T("inventory.held", "+{0} held", stacks.ToString(CultureInfo.InvariantCulture)) : "";
    public static string Heading(string title, bool available, int stacks) => Held(available, stacks) is var h && h.Length > 0 ? title + " · " + h : title;
    public static bool CellVisible(float width, float height, float left, float top, float right, float bottom) =>
        width > 0 && height > 0 && left >= -.01f && top >= -.01f && right <= width + .01f && bottom <= height + .01f;
    /// <summary>
    /// Horizontal input wins, negated; otherwise vertical input scrolls sideways only when shift is
    /// held or there is no vertical overflow, and is ignored otherwise.
    /// </summary>
    public static float HorizontalWheel(float x, float y, bool shift, bool verticalOverflow) =>
        x != 0 ? -x : shift || !verticalOverflow ? -y : 0;
    public static float RevealOffset(float viewMin, float viewMax, float itemMin, float itemMax) =>
        itemMin <= viewMin && itemMax >= viewMax ? 0 : ScrollRevealRules.Offset(viewMin, viewMax, itemMin, itemMax);
}
