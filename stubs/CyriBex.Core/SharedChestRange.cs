// Stands in for the core plug-in's shared chest range: one range (metres, 5 to 64) that the
// modules reaching into nearby chests read, bound to a module's setting and announced on change.
using System;

namespace CyriBex.Core
{
    public static class SharedChestRange
    {
        public const float Min = 5f, Max = 64f;

        static Setting<float> _bound;

        public static event Action Changed;

        public static float Clamp(float value) => float.IsNaN(value) ? Min : Math.Clamp(value, Min, Max);

        public static void Bind(Setting<float> setting)
        {
            Unbind();
            _bound = setting;
            if (_bound != null) _bound.Changed += Fire;
            Fire();
        }

        public static void Unbind()
        {
            if (_bound == null) return;
            _bound.Changed -= Fire;
            _bound = null;
            Fire();
        }

        static void Fire() => Changed?.Invoke();
    }
}
