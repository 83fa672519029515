/*
 * Stores the host's cooldowns as absolute ready times. Each cast sets its own ability's time and
 * raises the shared time if the new one is later, and ReadyAt answers with whichever time the mode
 * selects.
 */
namespace InfinityStones;

// Host-authoritative readiness clocks: one per ability, plus a shared one that
// follows the latest cast.
internal sealed class AbilityCooldowns
{
    private readonly double[] abilityReadyAt = new double[GauntletAbilities.Burst + 1];
    private double sharedReadyAt;

    internal double ReadyAt(int index, CooldownMode mode) => mode == CooldownMode.PerAbility
        ? abilityReadyAt[index] : sharedReadyAt;

    internal void Start(int index, double readyAt)
    {
        abilityReadyAt[index] = readyAt;
        sharedReadyAt = System.Math.Max(sharedReadyAt, readyAt);
    }
}
