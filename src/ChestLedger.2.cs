/*
 * Holds one container's stamp, applied replies and spent entries.
 */
using System.Collections.Generic;

namespace CyriBex.Inventory {
  public sealed class ChestLedger {
    public int Stamp;
    public List<ChestReply> Applied = new List<ChestReply>();
    public List<ChestSpent> Spent = new List<ChestSpent>();
  }
}
