// Stands in for the core plug-in's container projection for the world save: what a chest saves
// beyond the game's own items (a trailer kept in its ZDO), read from a live chest or from a saved
// object's byte values, and the hook that names a chest prefab's native width.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class ContainerWorldProjection
    {
        public static readonly int TrailerHash = "cyribex.core.container_trailer".GetStableHashCode();

        // The game's own column count for a chest prefab by name (0 when unknown); null leaves sizes as they are.
        public static Func<string, int> NativeWidth;

        public static byte[] SavedTrailer(ZDO zdo) => zdo?.GetByteArray(TrailerHash);

        public static byte[] SnapshotTrailer(IReadOnlyList<KeyValuePair<int, byte[]>> bytes) =>
            bytes?.FirstOrDefault(p => p.Key == TrailerHash).Value;

        public static void ClearSavedTrailer(ZDO zdo)
        {
            if (zdo != null && zdo.GetByteArray(TrailerHash) != null) zdo.Set(TrailerHash, (byte[])null);
        }
    }
}
