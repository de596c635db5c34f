// Stands in for the core plug-in's shared stat-sheet kinds: how a skill list is ordered, and the
// tone a stat value or effect timer is shown in.
namespace CyriBex.Core
{
    public enum SkillOrder { Name, Level }

    public enum StatTone { Plain, Up, Down }

    public enum HudEffectTone { Plain, Ending }
}
