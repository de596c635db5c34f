// Stands in for the core plug-in's world-save counter: each world save (a receipts commit) takes
// the next number, and the current one is read by modules that tag their saves.
namespace CyriBex.Core
{
    public static class SaveSystem
    {
        static uint _number;

        public static uint GetSaveNumber() => _number;

        internal static uint Next() => ++_number;
    }
}
