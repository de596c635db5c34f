using CyriBex.Core;

namespace CyriBex.Inventory;

/// <summary>
/// Keep-on-death policy.
///
/// Mode replaces the old Boolean keep_on_death setting: Nothing keeps the
/// Valheim loss, Worn and action bar keeps equipped items and the action-bar row,
/// Everything keeps the whole inventory. The names are the settings page's
/// literals.
/// </summary>
public static class KeepOnDeathRules
{
    /// <summary>
    /// These literals are what the config stores. Renaming one makes a stored value fall through
    /// Migrate to Nothing.
    /// </summary>
    public const string Nothing = "Nothing";
    /// <summary>
    /// Under this mode Keep holds only for equipped items and row 0. Kept shows this literal itself
    /// as the card's line.
    /// </summary>
    public const string Worn = "Worn and action bar";
    public const string Everything = "Everything";

    /// <summary>The settings page choice list, least kept first.</summary>
    public static readonly string[] Options = { Nothing, Worn, Everything };

    /// <summary>
    /// The value a stored keep_on_death converts to. Older releases stored
    /// it as "true" or "false".
    /// </summary>
    public static string Migrate(string old) =>
        bool.TryParse(old, out var b) && b || old == Everything ? Everything :
        old == Worn ? Worn : Nothing;

    /// <summary>
    /// Whether an item survives death under a mode. Worn covers equipped items
    /// and the action-bar row.
    /// </summary>
    public static bool Keep(string mode, bool equipped, int row) =>
        mode == Everything || mode == Worn && (equipped || row == 0);

    /// <summary>The death card's kept line, null when nothing is kept.</summary>
    public static string Kept(string mode) => mode switch
    {
        Everything => Lang.T("inventory.all_items", "All items"),
        Worn => Worn,
        _ => null,
    };
}
