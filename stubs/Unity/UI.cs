// Stands in for UnityEngine.UI, Unity's widget library: plain classes holding what the plug-in sets.
namespace UnityEngine.UI
{
    public class Text
    {
        public string text;
    }
}
