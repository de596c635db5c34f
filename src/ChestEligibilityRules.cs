namespace CyriBex.Inventory
{
  /// Pure server choice for chest custody on player-owned storage (live-release-087).
  public static class ChestEligibilityRules
  {
    public static bool Prefab(bool supported, bool hasPiece, bool hasDefaultLoot)
    {
      return supported && hasPiece && !hasDefaultLoot;
    }

    public static bool Instance(bool eligiblePrefab, long creator, bool previouslyShared)
    {
      // A chest shared before stays eligible; a new chest also needs an eligible prefab and a
      // nonzero creator.
      return previouslyShared || eligiblePrefab && creator != 0;
    }
  }
}
