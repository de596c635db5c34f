/*
 * Encodes a per-world transfer header into a fixed-size network package and decodes it with exact
 * size, world and validity checks. Observe compares the header with the JSON copy stored under a
 * world-keyed character entry, passes the restart decision to the callback, then overwrites that
 * copy with the current header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace CyriBex.Inventory
{
  internal sealed class ChestSaveHead
  {
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public Guid FileId;
    public long Session, Generation;
    public uint Loaded, Committed;

    internal bool Valid => Session != 0 && Generation >= 0 && Loaded <= Committed;

    internal ZPackage Write(long world)
    {
      ZPackage package = new();
      package.Write(world);
      package.Write(Session);
      package.Write(Generation);
      package.Write(Loaded);
      package.Write(Committed);
      package.Write(FileId.ToByteArray());
      return package;
    }

    internal static ChestSaveHead Read(ZPackage message, long world)
    {
      // Exactly 52 bytes: world, session and generation as longs, two uints, then a 4-byte length
      // prefix and 16 GUID bytes; a different world is rejected too.
      if (message is null || message.Size() != sizeof(long) * 3 + sizeof(int) + sizeof(uint) * 2 + 16 || message.ReadLong() != world)
        return null;
      var head = new ChestSaveHead { Session = message.ReadLong(), Generation = message.ReadLong(), Loaded = message.ReadUInt(), Committed = message.ReadUInt() };
      if (message.ReadInt() != 16) return null;
      head.FileId = new Guid(message.ReadByteArray(16));
      return head.Valid ? head : null;
    }

    internal void Observe(IDictionary<string, string> character, long world, Action<bool> saveTransfers)
    {
      var key = "mw.inventory.chest-save." + world.ToString(CultureInfo.InvariantCulture);
      var restart = false;
      if (character.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
      {
        ChestSaveHead previous = null;
        try { previous = JsonConvert.DeserializeObject<ChestSaveHead>(value); }
        catch (JsonException) { }
        // Malformed or invalid stored JSON means no restart; otherwise restart when both file ids
        // are set and differ, generations differ, or the session changed while Loaded is below the
        // old Committed (e.g. 1 versus 3).
        if (previous is not null && previous.Valid)
          restart = (previous.FileId != Guid.Empty && FileId != Guid.Empty && previous.FileId != FileId)
            || previous.Generation != Generation
            || (previous.Session != Session && Loaded < previous.Committed);
      }
      var serialized = JsonConvert.SerializeObject(this);
      saveTransfers(restart);
      character[key] = serialized;
    }
  }
}
