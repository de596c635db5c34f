/*
 * Decides when a direct add or take on a chest counts as view-only and is refused. Also decides
 * when the refusal message may repeat and which assembly to name as the caller. Line and TakeLine
 * build log text; Words and TakeWords fetch translated player messages with fixed fallbacks.
 */
using System; using System.Collections.Generic; using System.Linq;

namespace CyriBex.Inventory
{
    // The foreign-server add refusal.
    public static class ChestAddGuardRules
    {
        public const int Priority = 950;
        public const double MessageGap = 4.0;

        /// <summary>
        /// Only on clients with the guard on. A chest being handed over is view-only by itself;
        /// otherwise the server must own it and it must be sequenced or carry the native mark.
        /// </summary>
        public static bool ViewOnly(bool on, bool server, bool handing, bool ownerIsServer, bool sequenced, bool nativeMark) { return on && !server && (handing || ownerIsServer && (sequenced || nativeMark)); }
        /// <summary>
        /// Reading a record or inserting through the safe path is never refused.
        /// </summary>
        public static bool Refuses(bool viewOnly, bool readingRecord, bool insertingSafely) { return viewOnly && !Exempt(readingRecord, insertingSafely); }
        public static bool Exempt(bool readingRecord, bool insertingSafely) { return readingRecord || insertingSafely; }

        /// <summary>
        /// Example: with last at 10, now 13 is not due and 14 is. A clock that went backwards is
        /// due at once.
        /// </summary>
        public static bool Due(double now, double last) { return now - last >= MessageGap || now < last; }

        // Who the add came from: the first assembly name that is not a known
        // game, library or own assembly, kept to printable ASCII and cut to
        // 48 characters. Args: ordered assembly file names.
        static readonly string[] KnownStarts = { "cyribex", "assembly_", "assembly-csharp", "0harmony", "harmony", "monomod", "mono.", "mscorlib", "system", "netstandard", "unityengine", "unity.", "bepinex" };
        public static string Caller(IEnumerable<string> assemblies)
        {
            if (assemblies == null) return null;
            foreach (var raw in assemblies)
            {
                // Blank entries, and names starting with a known prefix compared without case, are
                // skipped; the first remaining one wins.
                if (string.IsNullOrWhiteSpace(raw) || Known(raw)) continue;
                // Control and non-ASCII characters are removed before cutting, so a name that
                // filters to nothing returns an empty string.
                string name = new string(Array.FindAll(raw.ToCharArray(), c => c >= 0x20 && c < 0x7F));
                return name.Length > 48 ? name.Substring(0, 48) : name;
            }
            // With no unknown assembly the result is null, and Line then leaves the caller out.
            return null;
        }
        static bool Known(string name) { foreach (var s in KnownStarts) if (name.StartsWith(s, StringComparison.OrdinalIgnoreCase)) return true; return false; }

        public static string Line(string caller)
        {
            return "Shared chests: a direct add" + (string.IsNullOrEmpty(caller) ? "" : " from " + caller)
                 + " to a chest the server owns was refused, and the item stays where it was. A player's game"
                 + " holds only a copy of such a chest, so the add would not have reached the server. Later"
                 + " refusals are not logged.";
        }
        public static string TakeLine(string caller)
        {
            return "Shared chests: a direct take" + (string.IsNullOrEmpty(caller) ? "" : " by " + caller)
                 + " from a chest the server owns was refused, and the item stays in the chest. The server"
                 + " would have kept it as well. Later refusals are not logged.";
        }
        public static string TakeWords()
        {
            // The key is looked up through Lang.T, with the quoted English as fallback.
            return CyriBex.Core.Lang.T("inventory.chest_outside_take", "Shared chest: open it to take items");
        }

        public static string Words()
        {
            return CyriBex.Core.Lang.T("inventory.chest_outside_add", "Shared chest: use Place stacks or Store nearby");
        }
    }
}
