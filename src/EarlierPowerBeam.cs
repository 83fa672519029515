/*
 * Runs a timed Power Stone beam as a child of the gauntlet. Start sets up the shot, its visuals
 * and a sound. Each Update first checks that the beam may go on, then sphere-casts from the muzzle
 * to find the nearest blocking hit. On the authority side it also deals damage in pulses, and it
 * redraws the lines up to the hit point. The beam ends through gauntlet.EndPowerBeam when gameplay
 * stops, when the authoritative caster can no longer keep it up, or when its duration runs out.
 * OnDestroy releases the materials it created.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using REPOLib.Extensions;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace InfinityStones
{
    internal sealed class PowerBeam : MonoBehaviour
    {
        /// <summary>
        /// Reads the private "enemy" field of EnemyRigidbody through a Harmony field reference;
        /// Trace uses it when a collider has no Enemy parent.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyRigidbody, Enemy> RigidbodyEnemy = AccessTools.FieldRefAccess<EnemyRigidbody, Enemy>("enemy");
        private static readonly AccessTools.FieldRef<EnemyHealth, bool> EnemyDead = AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
        private const float TickInterval = 0.15f;
        /// <summary>
        /// Reused sphere-cast buffer; if all 32 slots fill, Trace repeats the cast with
        /// SphereCastAll so no hit is dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private Gauntlet gauntlet;
        private Transform socket;
        private PlayerAvatar caster;
        private Vector3 localDirection;
        private float range;
        private float width;
        private float duration;
        private float started;
        private int damage;
        private int ticks;
        private int appliedTicks;
        private bool authority;
        private Material coreMaterial;
        private Material glowMaterial;
        private LineRenderer core;
        private LineRenderer glow;
        private Light impact;

        /// <summary>
        /// Update turns the stored direction through the gauntlet's transform, so it is read in
        /// gauntlet-local space.
        /// </summary>
        internal static PowerBeam Start(Gauntlet source, Transform muzzle, PlayerAvatar player, Vector3 direction,
            float range, float width, float duration, int damage, bool authority)
        {
            GameObject holder = new GameObject("Power Stone beam");
            holder.transform.SetParent(source.transform, false);
            PowerBeam beam = holder.AddComponent<PowerBeam>();
            beam.gauntlet = source;
            beam.socket = muzzle;
            beam.caster = player;
            beam.localDirection = direction.normalized;
            beam.range = range;
            beam.width = width;
            beam.duration = duration;
            beam.damage = damage;
            beam.authority = authority;
            // Number of damage pulses across the beam's life: a duration of 1.0 gives ceil(6.67) =
            // 7, and a zero duration still gives 1.
            beam.ticks = Mathf.Max(1, Mathf.CeilToInt(duration / TickInterval));
            beam.started = Time.time;
            beam.CreateVisuals();
            // Plays the beam's own sound if it exists, otherwise the device turn-on sound,
            // otherwise nothing.
            Sound sound = Content.PowerBeamSound;
            if (sound != null)
            {
                sound.Play(muzzle.position, 1f, 1f, 1f, 1f);
            }
            else if (AssetManager.instance && AssetManager.instance.soundDeviceTurnOn != null)
            {
                AssetManager.instance.soundDeviceTurnOn.Play(muzzle.position, 1f, 1f, 1f, 1f);
            }
            return beam;
        }

        private void Update()
        {
            // Only the authority side checks whether the caster can still hold the beam; any side
            // stops when gameplay is inactive.
            if (!InfinityStonesPlugin.GameplayActive() ||
                (authority && !gauntlet.CanMaintainBeam(caster)))
            {
                gauntlet.EndPowerBeam(this, authority);
                return;
            }
            float elapsed = Time.time - started;
            Vector3 worldDirection = gauntlet.transform.TransformDirection(localDirection);
            Vector3 origin = socket.position;
            EnemyHealth enemy = Trace(origin, worldDirection, out Vector3 end);
            if (authority)
            {
                // The first pulse is due at once (1 + 0), and the count is capped at ticks. If a
                // frame is late, several missed ticks are settled together.
                int due = Mathf.Min(ticks, 1 + Mathf.FloorToInt(elapsed / TickInterval));
                // Deals the change in floor(damage * due / ticks), so the pulses add up to exactly
                // damage. With damage 10 and 7 ticks the pulses are 1,1,2,1,2,1,2. The long casts
                // keep the product from overflowing int.
                int pulse = (int)((long)damage * due / ticks - (long)damage * appliedTicks / ticks);
                // Advanced even when nothing is hit, so a pulse that misses is not carried over to
                // later frames.
                appliedTicks = due;
                if (pulse > 0 && enemy && !EnemyDead(enemy))
                {
                    enemy.Hurt(pulse, worldDirection);
                }
            }
            // Checked after the damage step, so the frame that reaches the duration still pays out
            // the last due pulses.
            if (elapsed >= duration)
            {
                gauntlet.EndPowerBeam(this, false);
                return;
            }
            // Narrows the beam only in its last ~0.11 s. With 0.05 s left, the clamp gives 0.45
            // and the strength is 0.55 + 0.45 × 0.45 ≈ 0.75.
            float strength = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01((duration - elapsed) * 9f));
            DrawLine(core, origin, end, width * strength * 0.34f);
            if (glow)
            {
                DrawLine(glow, origin, end, width * strength);
            }
            if (impact)
            {
                impact.transform.position = end;
                // Shows the contact light only when the trace stopped short of full range, meaning
                // something was hit.
                impact.enabled = (end - origin).sqrMagnitude < range * range * 0.99f;
            }
        }

        /// <summary>
        /// Returns the EnemyHealth of the nearest accepted hit, or null if that hit is not an
        /// enemy. end is set to that hit point, or to full range if nothing is accepted.
        /// </summary>
        private EnemyHealth Trace(Vector3 origin, Vector3 direction, out Vector3 end)
        {
            float length = range;
            end = origin + direction * length;
            EnemyHealth target = null;
            int mask = (int)SemiFunc.LayerMaskGetShouldHits() | LayerMask.GetMask("PlayerOnlyCollision");
            int found = Physics.SphereCastNonAlloc(origin, width * 0.5f, direction, hits, range, mask, QueryTriggerInteraction.Collide);
            RaycastHit[] candidates = hits;
            if (found == hits.Length)
            {
                candidates = Physics.SphereCastAll(origin, width * 0.5f, direction, range, mask, QueryTriggerInteraction.Collide);
                found = candidates.Length;
            }
            // Hits are not taken in distance order. Each accepted hit closer than the current
            // length replaces the previous one, so the nearest wins.
            for (int i = 0; i < found; i++)
            {
                RaycastHit hit = candidates[i];
                Collider collider = hit.collider;
                // Ignores colliders of the gauntlet and of the caster, and anything farther than a
                // hit already accepted.
                if (!collider || hit.distance >= length || collider.transform.IsChildOf(gauntlet.transform) ||
                    (caster && collider.transform.IsChildOf(caster.transform)))
                {
                    continue;
                }
                EnemyHealth enemy = null;
                Enemy body = collider.GetComponentInParent<Enemy>();
                if (body != null)
                {
                    enemy = body.GetComponent<EnemyHealth>();
                }
                else
                {
                    EnemyRigidbody rigidbody = collider.GetComponentInParent<EnemyRigidbody>();
                    if (rigidbody != null && RigidbodyEnemy(rigidbody))
                    {
                        enemy = RigidbodyEnemy(rigidbody).GetComponent<EnemyHealth>();
                    }
                }
                // Triggers block only when they belong to an enemy and sit on the "Enemy" layer.
                // Solid non-enemy colliders do block, and they set the target to null.
                if (collider.isTrigger && (!enemy || collider.gameObject.layer != LayerMask.NameToLayer("Enemy")))
                {
                    continue;
                }
                length = hit.distance;
                end = origin + direction * length;
                target = enemy;
            }
            return target;
        }

        private void CreateVisuals()
        {
            // Falls back through common built-in shaders in case one is missing.
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            Color violet = StoneDefinition.All[0].Color;
            // Queue 3001 draws the core after the glow at 3000, so the core shows on top.
            coreMaterial = new Material(shader) { color = new Color(1f, 0.73f, 1f), renderQueue = 3001 };
            core = CreateLine("Beam core", coreMaterial);
            // The glow line is created only when animations are enabled. The light also needs the
            // lights setting on and photosensitivity mode off.
            if (ModSettings.Current.AnimationsEnabled.Value)
            {
                glowMaterial = new Material(shader) { color = new Color(violet.r, violet.g, violet.b, 0.65f), renderQueue = 3000 };
                glow = CreateLine("Violet beam edge", glowMaterial);
                if (ModSettings.Current.AnimationLights.Value && !SemiFunc.Photosensitivity())
                {
                    GameObject lightObject = new GameObject("Beam contact light");
                    lightObject.transform.SetParent(transform, false);
                    impact = lightObject.AddComponent<Light>();
                    impact.color = violet;
                    impact.intensity = 1.05f;
                    impact.range = 2.25f;
                    impact.enabled = false;
                }
            }
        }

        private LineRenderer CreateLine(string name, Material material)
        {
            // The line stays disabled until the first DrawLine gives it real end points.
            LineRenderer line = new GameObject(name).AddComponent<LineRenderer>();
            line.transform.SetParent(transform, false);
            line.positionCount = 2;
            line.sharedMaterial = material;
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;
            return line;
        }

        private static void DrawLine(LineRenderer line, Vector3 origin, Vector3 end, float width)
        {
            line.SetPosition(0, origin);
            line.SetPosition(1, end);
            line.startWidth = width;
            line.endWidth = width;
            line.enabled = true;
        }

        /// <summary>
        /// Both materials were created with new Material, so they are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (coreMaterial)
            {
                Destroy(coreMaterial);
            }
            if (glowMaterial)
            {
                Destroy(glowMaterial);
            }
        }
    }
}
