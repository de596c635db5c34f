// Stands in for the core plug-in's stat sources: what each of its modules (passive powers, skill
// perks, trinkets, gems, inscriptions) adds to a player's stat. None of those modules runs here,
// so every source adds nothing and the total beyond the game's own value is 0.
using System.Linq;

namespace CyriBex.Core
{
    public enum Stat { CarryWeight }

    public enum StatSource { Powers, Skills, Trinkets, Gems, Inscriptions }

    public static class StatSources
    {
        static readonly StatSource[] _all = { StatSource.Powers, StatSource.Skills, StatSource.Trinkets, StatSource.Gems, StatSource.Inscriptions };

        public static float Of(Stat stat, StatSource source, Player player) => 0f;

        public static float Total(Stat stat, Player player) => _all.Sum(source => Of(stat, source, player));
    }
}
