namespace InfinityStones;

internal sealed class AbilityCooldowns
{
    /// <summary>
    /// One slot per stone plus one for Burst.
    /// </summary>
    private readonly double[] abilityReadyAt = new double[GauntletAbilities.Burst + 1];
    private double sharedReadyAt;

    internal double ReadyAt(int index, CooldownMode mode) =>
        mode == CooldownMode.PerAbility ? abilityReadyAt[index] : sharedReadyAt;

    internal void Start(int index, double readyAt)
    {
        abilityReadyAt[index] = readyAt;
        // Shared mode waits for the latest cooldown started by any ability.
        sharedReadyAt = System.Math.Max(sharedReadyAt, readyAt);
    }
}
