// Stands in for UnityEngine's key codes, which the plug-in passes to the game's input wrapper.
namespace UnityEngine
{
    public enum KeyCode { LeftAlt = 308, RightAlt = 307, LeftControl = 306, RightControl = 305, LeftShift = 304, RightShift = 303, Mouse0 = 323 }
}
