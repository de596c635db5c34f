namespace CyriBex.Inventory;

// Decisions for pulling nearby ground items into the player's own pockets:
// the setting, the radius, the inventory's refusal, the encumbrance cap and
// the glide's movement each answer one small, separate question.
public static class PickupRules
{
    // Metres per second toward the carrier.
    public const float Speed = 15f;

    // Close enough that the item is taken rather than hovering off the hand.
    public const float Arrival = 0.3f;

    public const float MinSpeed = 5f;
    public const float MaxSpeed = 40f;

    public static bool ShouldRun(bool enabled, bool nativePickupEnabled)
    {
        return enabled && nativePickupEnabled;
    }

    // Space or weight: an item that does not fit the pockets is still taken
    // while the weight carried plus the weight incoming stays within the limit.
    public static bool CanTake(bool canAdd, bool pocketFits, float carried, float incoming, float limit)
    {
        // For example, carrying 280 with 15 incoming against a limit of 300 is still taken without
        // pocket space.
        return canAdd && (pocketFits || carried + incoming <= limit);
    }

    public static bool Within(float distanceSquared, float radius)
    {
        return distanceSquared <= radius * radius;
    }

    public static bool Arrived(float distance)
    {
        return distance < Arrival;
    }

    public static float Step(float distance, float dt)
    {
        return Step(distance, dt, Speed);
    }

    public static float Step(float distance, float dt, float speed)
    {
        float move = speed * dt;
        // Never moves past the carrier. At speed 15 and dt 0.1 the move is 1.5, and with 1 m left
        // it stops at 1.
        return move >= distance ? distance : move;
    }

    // Clamped to a usable range; an unset setting gives the default speed.
    public static float Glide(float setting)
    {
        // For example, 60 gives 40 and 2 gives 5.
        return float.IsNaN(setting) ? Speed : System.Math.Max(5f, System.Math.Min(40f, setting));
    }

    public static bool HandleShortcut(bool nativePress)
    {
        // A press the game already handles is left to it.
        return !nativePress;
    }

    // A fish still in the water is left alone.
    public static bool SwimmingFish(bool fish, bool outOfWater)
    {
        return fish && !outOfWater;
    }

    internal static bool SwimmingFish(ItemDrop drop)
    {
        return drop != null
            && drop.TryGetComponent<Fish>(out var fish)
            && SwimmingFish(true, fish.IsOutOfWater());
    }

    public static bool Plays(bool setting, bool automatic)
    {
        // A manual pickup always plays. An automatic one plays only when the setting is on.
        return setting || !automatic;
    }

    public static bool AllowPickup(int taken, int limit)
    {
        // A limit of 0 or less allows nothing.
        return taken < limit;
    }
}
