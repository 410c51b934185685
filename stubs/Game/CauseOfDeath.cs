// Stand-in for the game's CauseOfDeath enum (game stand-in): the causes the plugin names, in the game's order.
public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking,
    Burning,
    Stabbing,
    Fan,
    Inertia,
    Snipping,
    Scratching
}
