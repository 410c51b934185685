namespace TelviVia.Experience.BloodFX;

/// <summary>
/// Where a dead slot's head is, as far as insurance is concerned.
/// </summary>
internal readonly struct BloodFXHeadBodyState
{
    internal readonly int Slot;
    internal readonly bool ParentedToShip;
    internal readonly bool InElevator;
    internal readonly bool InsideShipBounds;
    internal readonly bool Held;
    internal readonly bool HolderInElevator;
    internal readonly bool HeldByEnemy;
    internal readonly bool MovedByEnemy;
    internal readonly bool NoPickup;

    internal BloodFXHeadBodyState(
        int slot,
        bool parentedToShip,
        bool inElevator,
        bool insideShipBounds,
        bool held,
        bool holderInElevator,
        bool heldByEnemy,
        bool movedByEnemy,
        bool noPickup)
    {
        Slot = slot;
        ParentedToShip = parentedToShip;
        InElevator = inElevator;
        InsideShipBounds = insideShipBounds;
        Held = held;
        HolderInElevator = holderInElevator;
        HeldByEnemy = heldByEnemy;
        MovedByEnemy = movedByEnemy;
        NoPickup = noPickup;
    }

    /// <summary>
    /// Never while an enemy holds it; only inside the ship bounds while an enemy moves it
    /// unheld; otherwise when parented to the ship and not held, in the elevator, inside
    /// the ship bounds, or held by a holder in the elevator.
    /// </summary>
    internal bool IsInsured
    {
        get
        {
            // An enemy holding the head overrides every other flag.
            if (HeldByEnemy) { return false; }
            // While an enemy moves it unheld, only the ship bounds count; parenting and elevator
            // do not.
            if (MovedByEnemy && !Held) { return InsideShipBounds; }
            if (ParentedToShip && !Held) { return true; }
            // Example: held by a player in the elevator, with the head outside the bounds, gives
            // insured. Held with the holder outside the elevator and outside the bounds gives not
            // insured.
            return InElevator || InsideShipBounds || (Held && HolderInElevator);
        }
    }
}
