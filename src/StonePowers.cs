/*
 * The casts of every ability but the Power Stone's beam. Each finds its targets around the cast's
 * centre, acts on them through the game's own members, and returns whether it found something to
 * act on; Gauntlet.TryCast spends no cooldown when it did not.
 */
using HarmonyLib;
using UnityEngine;

namespace InfinityStones;

internal static class StonePowers
{
    private static readonly AccessTools.FieldRef<ValuableObject, float> OriginalValue =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    private static readonly AccessTools.FieldRef<PlayerHealth, int> Health =
        AccessTools.FieldRefAccess<PlayerHealth, int>("health");
    private static readonly AccessTools.FieldRef<PlayerHealth, int> MaxHealth =
        AccessTools.FieldRefAccess<PlayerHealth, int>("maxHealth");

    internal static bool Cast(int index, Vector3 center, float range, PlayerAvatar player, PhysGrabObject gauntlet)
    {
        var settings = ModSettings.Current;
        switch (index)
        {
            // The Space Stone's reach is map-wide; its range only sizes the effect.
            case 1: return SpaceTravel.TryTeleport(player, gauntlet);
            case 2: return Reality(center, range, settings.ProtectionDuration.Value, settings.RestoreValuePercent.Value);
            case 3:
                return Act(Players(center, range).Where(p => Health(p.playerHealth) < MaxHealth(p.playerHealth)),
                    p => p.playerHealth.HealOther(settings.Healing.Value, true));
            case 4:
                var freeze = settings.FreezeDuration.Value;
                return Act(Enemies(center, range), enemy => { enemy.Freeze(freeze); enemy.Stun(freeze); });
            case 5: return Act(Players(center, range), p => p.Conceal(settings.ConcealDuration.Value));
            case GauntletAbilities.Burst:
                var damage = settings.Damage(SemiFunc.RunGetLevelsCompleted(), true);
                return Act(Enemies(center, range), enemy =>
                    enemy.GetComponent<EnemyHealth>().Hurt(damage, (enemy.transform.position - center).normalized));
            default: return false;
        }
    }

    /// <summary>
    /// Protects each valuable in range from impacts (not at all when the duration is 0) and gives a
    /// damaged one back a share of its original value, capped at the original. Example: 30 percent
    /// of an original 1,000 gives a valuable at 500 back 300, and one at 900 back 100.
    /// </summary>
    private static bool Reality(Vector3 center, float range, float protection, float restorePercent)
    {
        var found = false;
        foreach (var valuable in Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
        {
            if (!valuable.TryGetComponent(out PhysGrabObject body) || body.dead || !InRange(body.centerPoint, center, range)
                || InfinityStonesPlugin.CommittedToExtraction(valuable)) continue;
            var original = OriginalValue(valuable);
            var damaged = InfinityStonesPlugin.ValuableAmount(valuable) < original;
            if (protection <= 0f && !damaged) continue;
            if (protection > 0f && valuable.TryGetComponent(out PhysGrabObjectImpactDetector impacts))
                impacts.ProtectFromImpacts(protection);
            if (damaged) valuable.RestoreValue(original * restorePercent / 100f);
            found = true;
        }
        return found;
    }

    private static IEnumerable<PlayerAvatar> Players(Vector3 center, float range) =>
        GameDirector.instance.PlayerList.Where(p => SoulRoom.Alive(p) && InRange(p.transform.position, center, range));

    private static IEnumerable<Enemy> Enemies(Vector3 center, float range) =>
        Object.FindObjectsByType<Enemy>(FindObjectsSortMode.None).Where(enemy =>
            enemy.TryGetComponent(out EnemyHealth health) && !PowerBeam.EnemyDead(health) && InRange(enemy.transform.position, center, range));

    private static bool InRange(Vector3 position, Vector3 center, float range) =>
        (position - center).sqrMagnitude <= range * range;

    // Acts on every target and tells whether there was one.
    private static bool Act<T>(IEnumerable<T> targets, System.Action<T> action)
    {
        var found = false;
        foreach (var target in targets.ToArray()) { action(target); found = true; }
        return found;
    }
}
