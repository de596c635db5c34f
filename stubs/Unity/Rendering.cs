// Stands in for UnityEngine.Rendering: the shadow mode a renderer is set to.
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
