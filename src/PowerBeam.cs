/*
 * Runs one Power Stone beam as a temporary child object of the gauntlet. Start builds it and picks
 * either the game's native laser effect or a plain two-point line. Each LateUpdate re-aims from
 * the local camera and sends changed aim to other players. It then bends the beam from the muzzle
 * toward whatever the aim ray hits, and on the authority instance deals damage in ticks to the
 * nearest enemy along it. Aim from other players arrives through AcceptCasterAim, checked, or
 * SetObserverAim, unchecked. The beam ends through the gauntlet's EndPowerBeam when time runs out
 * or the caster can no longer hold it, and Finish lets a visible native laser linger up to 0.7 s.
 */
using Photon.Pun;
using HarmonyLib;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace InfinityStones
{
    /// <summary>
    /// Late execution order makes this LateUpdate read the socket position after default-order
    /// scripts have moved it that frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    internal sealed class PowerBeam : MonoBehaviour
    {
        private const float TickInterval = 0.15f;
        private const float AimSyncInterval = 0.05f;
        private static readonly Vector3 ViewportCenter = new Vector3(0.5f, 0.5f, 0f);
        /// <summary>
        /// Private game fields reached through Harmony; the delegates call SemiLaser's own Start,
        /// FixedUpdate and Update by hand because PrepareVisuals disables that component, so Unity
        /// never runs them.
        /// </summary>
        internal static readonly AccessTools.FieldRef<EnemyHealth, bool> EnemyDead =
            AccessTools.FieldRefAccess<EnemyHealth, bool>("dead");
        private static readonly AccessTools.FieldRef<EnemyRigidbody, Enemy> RigidbodyEnemy =
            AccessTools.FieldRefAccess<EnemyRigidbody, Enemy>("enemy");
        private static readonly Action<SemiLaser> InitializeLaser = NativeLaserMethod("Start");
        private static readonly Action<SemiLaser> AdvanceLaser = NativeLaserMethod("FixedUpdate");
        private static readonly Action<SemiLaser> RenderLaser = NativeLaserMethod("Update");
        private static readonly AccessTools.FieldRef<SemiLaser, List<Light>> AnimatedLights =
            AccessTools.FieldRefAccess<SemiLaser, List<Light>>("pointLights");
        private static Action<SemiLaser> NativeLaserMethod(string name)
        {
            return AccessTools.MethodDelegate<Action<SemiLaser>>(
                AccessTools.Method(typeof(SemiLaser), name));
        }
        /// <summary>
        /// Reused for every cast; when all 32 slots fill, TryClosestHit repeats the query with the
        /// allocating variant so no hit is dropped.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        private Gauntlet gauntlet;
        private Transform socket;
        private PlayerAvatar caster;
        private Ray aim;
        private Ray sentAim;
        private float nextAimSync;
        private float range;
        private float width;
        private float duration;
        private float started;
        private float finishAt;
        private int damage;
        private int ticks;
        private int appliedTicks;
        private bool authority;
        private SemiLaser laser;
        private Dictionary<Renderer, Material> originalMaterials;
        private LineRenderer basicLine;
        private Material basicMaterial;
        private bool quiet;
        /// <summary>
        /// Returns the ray through the screen centre; without a camera it casts 1 m above the
        /// player's position along their facing, and a missing player gives a default Ray.
        /// </summary>
        internal static Ray LocalAim(PlayerAvatar player)
        {
            Camera camera = SemiFunc.MainCamera();
            if (camera) return camera.ViewportPointToRay(ViewportCenter);
            if (!player) return default;
            return new Ray(player.transform.position + Vector3.up, player.transform.forward);
        }
        /// <summary>
        /// Accepts only a roughly unit direction (squared length 0.9 to 1.1) and an origin within 4
        /// m of the player, since 16 is 4 squared.
        /// </summary>
        internal static bool ValidAim(Ray aim, PlayerAvatar player)
        {
            float magnitude = aim.direction.sqrMagnitude;
            return magnitude > 0.9f && magnitude < 1.1f &&
                (aim.origin - player.transform.position).sqrMagnitude < 16f;
        }
        internal static PowerBeam Start(Gauntlet source, Transform muzzle, PlayerAvatar player,
            Ray aim, float range, float width, float duration, int damage, bool authority)
        {
            // Kept inactive until fields and visuals are set, so the component's Unity callbacks
            // never run with unset values.
            GameObject gameObject = new GameObject("Power Stone beam");
            gameObject.SetActive(false);
            gameObject.transform.SetParent(source.transform, false);
            PowerBeam beam = gameObject.AddComponent<PowerBeam>();
            beam.gauntlet = source; beam.socket = muzzle; beam.caster = player;
            beam.aim = beam.sentAim = aim; beam.range = range; beam.width = width;
            beam.duration = duration; beam.damage = damage; beam.authority = authority;
            // Example: 1.8 s gives ceil(1.8 / 0.15) = 12 ticks; 0.1 s gives 1, and Max keeps at
            // least one tick for any duration.
            beam.ticks = Mathf.Max(1, Mathf.CeilToInt(duration / TickInterval));
            beam.started = Time.time;
            beam.PrepareVisuals();
            gameObject.SetActive(true);
            // Runs after activation so the laser's own start logic sees its children active.
            if (beam.laser) beam.InitializeVisual();
            Sound sound = Content.PowerBeamSound;
            if (sound != null) sound.Play(muzzle.position, 1f, 1f, 1f, 1f);
            else if (AssetManager.instance && AssetManager.instance.soundDeviceTurnOn != null) AssetManager.instance.soundDeviceTurnOn.Play(muzzle.position, 1f, 1f, 1f, 1f);
            return beam;
        }
        /// <summary>
        /// Only the authority instance updates aim, and only from the casting player with a valid
        /// aim while the gauntlet still allows the beam.
        /// </summary>
        internal void AcceptCasterAim(PlayerAvatar player, Ray updatedAim)
        {
            if (authority && player && player == caster && ValidAim(updatedAim, player) &&
                gauntlet.CanMaintainBeam(player))
                aim = updatedAim;
        }
        /// <summary>
        /// No checks here; on the casting client LateUpdate overwrites aim from the camera every
        /// frame anyway.
        /// </summary>
        internal void SetObserverAim(Ray updatedAim) { aim = updatedAim; }
        internal void Finish()
        {
            // finishAt acts as a once-only guard, so repeated Finish calls do not extend the fade.
            if (finishAt > 0f) return;
            if (!InfinityStonesPlugin.GameplayActive() || !laser || !laser.enableLaser.activeSelf)
                Destroy(gameObject);
            else finishAt = Time.time + 0.7f;
        }
        private void FixedUpdate() { if (laser) AdvanceLaser(laser); }
        private void LateUpdate()
        {
            // Fading tail: only rendering continues, with no aim sync and no damage, until the
            // laser hides, gameplay stops or 0.7 s pass.
            if (finishAt > 0f)
            {
                if (!InfinityStonesPlugin.GameplayActive() || !laser || !laser.enableLaser.activeSelf || Time.time >= finishAt) Destroy(gameObject);
                else RenderLaser(laser);
                return;
            }
            if (!InfinityStonesPlugin.GameplayActive() || (authority && !gauntlet.CanMaintainBeam(caster))) { gauntlet.EndPowerBeam(this, authority); return; }
            // The local caster's camera aim replaces any aim received over the network.
            bool local = caster && caster == SemiFunc.PlayerAvatarLocal();
            if (local) aim = LocalAim(caster);
            // Sends at most every 0.05 s, and only when the origin moved more than about 3 cm or
            // the direction turned more than about 0.18 degrees. nextAimSync advances only on a
            // send, so the first change after a still period goes out at once.
            if ((authority || local) && SemiFunc.IsMultiplayer() && Time.time >= nextAimSync)
            {
                Vector3 moved = aim.origin - sentAim.origin;
                if (moved.sqrMagnitude > 0.001f || Vector3.Dot(aim.direction, sentAim.direction) < 0.999995f)
                {
                    sentAim = aim; nextAimSync = Time.time + AimSyncInterval;
                    gauntlet.SyncPowerAim(this, aim);
                }
            }
            float age = Time.time - started; Vector3 muzzle = socket.position;
            Ray beam = AimFromSocket(aim, muzzle, out float length);
            // A zero-radius ray shortens the drawn line to the first obstacle, never below 0.015
            // m; the extra 0.003 m lets a surface exactly at the end still count.
            bool visualHit = TryClosestHit(beam, length + 0.003f, 0f, out RaycastHit hit, out EnemyHealth _);
            if (visualHit) length = Mathf.Max(0.015f, Mathf.Min(length, hit.distance));
            // Damage comes before the duration check so the expiring frame still delivers the last
            // ticks: at 1.8 s with 12 ticks, due would be 13 and is capped to 12.
            if (authority) ApplyDamage(beam, length, age);
            if (age >= duration) { gauntlet.EndPowerBeam(this, false); return; }
            Vector3 end = beam.GetPoint(length);
            if (laser)
            {
                laser.LaserActive(muzzle, end, visualHit, quiet ? 0f : 3f, quiet ? 0f : 6f, quiet ? 0f : 2f);
                RenderLaser(laser);
            }
            else if (basicLine)
            {
                basicLine.SetPosition(0, muzzle); basicLine.SetPosition(1, end);
                basicLine.enabled = true;
            }
        }
        /// <summary>
        /// The camera ray and muzzle differ, so this finds where the camera ray leaves a sphere of
        /// radius range around the muzzle, then points the beam from the muzzle at the hit or that
        /// point. Example: muzzle 0.5 m along the ray with no sideways offset and range 9 gives a
        /// cursorRange of 9.5, a target 9 m away.
        /// </summary>
        private Ray AimFromSocket(Ray cursor, Vector3 muzzle, out float length)
        {
            Vector3 toMuzzle = muzzle - cursor.origin;
            float along = Vector3.Dot(toMuzzle, cursor.direction);
            float offsetSquared = Mathf.Max(0f, toMuzzle.sqrMagnitude - along * along);
            float cursorRange = Mathf.Max(0.015f, along + Mathf.Sqrt(Mathf.Max(0f, range * range - offsetSquared)));
            Vector3 targetPoint = (TryClosestHit(cursor, cursorRange, 0f, out RaycastHit target, out EnemyHealth _) ? target.point : cursor.GetPoint(cursorRange)) - muzzle;
            length = Mathf.Clamp(targetPoint.magnitude, 0.015f, range);
            // A target that coincides with the muzzle falls back to the camera direction.
            return new Ray(muzzle, targetPoint.sqrMagnitude > 0.000001f ? targetPoint.normalized : cursor.direction);
        }
        private void ApplyDamage(Ray beam, float length, float age)
        {
            // Damage is cumulative per tick, so rounding never changes the total: 140 over 12
            // ticks gives 11, then 12, and exactly 140 after the last. Frames longer than a tick
            // merge ticks, and appliedTicks advances even when nothing is hit.
            int due = Mathf.Min(ticks, 1 + Mathf.FloorToInt(age / TickInterval));
            int amount = (int)((long)damage * due / ticks - (long)damage * appliedTicks / ticks);
            appliedTicks = due;
            if (amount > 0 && TryClosestHit(beam, length + 0.003f, width * 0.5f, out RaycastHit _, out EnemyHealth enemy)
                && enemy && !EnemyDead(enemy)) enemy.Hurt(amount, beam.direction);
        }
        /// <summary>
        /// Casts against the game's should-hit layers plus PlayerOnlyCollision, including triggers,
        /// and keeps the nearest accepted hit. A wall in front of an enemy therefore returns the
        /// wall with a null enemy, so nothing is hurt.
        /// </summary>
        private bool TryClosestHit(Ray ray, float range, float radius, out RaycastHit nearest,
            out EnemyHealth enemy)
        {
            nearest = default; enemy = null;
            int mask = (int)SemiFunc.LayerMaskGetShouldHits() |
                LayerMask.GetMask("PlayerOnlyCollision");
            int count = radius > 0f ? Physics.SphereCastNonAlloc(ray, radius, hits, range, mask,
                QueryTriggerInteraction.Collide) : Physics.RaycastNonAlloc(ray, hits, range, mask,
                QueryTriggerInteraction.Collide);
            RaycastHit[] raycastHits = hits;
            if (count == hits.Length)
            {
                raycastHits = radius > 0f ? Physics.SphereCastAll(ray, radius, range, mask,
                    QueryTriggerInteraction.Collide) : Physics.RaycastAll(ray, range, mask,
                    QueryTriggerInteraction.Collide);
                count = raycastHits.Length;
            }
            float nearestDistance = range;
            bool localCaster = caster && caster == SemiFunc.PlayerAvatarLocal();
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = raycastHits[i];
                Collider collider = hit.collider;
                // Starting the nearest distance at range with a >= test keeps only strictly closer
                // hits.
                if (!collider || hit.distance >= nearestDistance || collider.transform.IsChildOf(gauntlet.transform))
                    continue;
                if (caster && collider.transform.IsChildOf(caster.transform))
                    continue;
                // The local player's controller hierarchy is separate from the avatar and is
                // excluded too.
                if (localCaster && PlayerController.instance &&
                    collider.transform.IsChildOf(PlayerController.instance.transform))
                    continue;
                EnemyHealth hurt = null;
                // Resolves health through an Enemy parent, else through the private enemy field of
                // an EnemyRigidbody parent.
                Enemy owner = collider.GetComponentInParent<Enemy>();
                if (owner != null) hurt = owner.GetComponent<EnemyHealth>();
                else
                {
                    EnemyRigidbody body = collider.GetComponentInParent<EnemyRigidbody>();
                    if (body != null && RigidbodyEnemy(body))
                        hurt = RigidbodyEnemy(body).GetComponent<EnemyHealth>();
                }
                // Ignore unrelated trigger zones. An explicit enemy trigger remains hittable.
                if (collider.isTrigger && !(hurt && collider.gameObject.layer == LayerMask.NameToLayer("Enemy")))
                    continue;
                nearestDistance = hit.distance; nearest = hit; enemy = hurt;
            }
            return nearest.collider;
        }
        private void PrepareVisuals()
        {
            // The native effect gets its hurt colliders and colliders disabled, so only
            // ApplyDamage deals damage; each renderer's shared material is recorded for OnDestroy.
            if (ModSettings.Current.AnimationsEnabled.Value && Content.PowerBeamEffect)
            {
                laser = Instantiate(Content.PowerBeamEffect, transform, false);
                laser.enabled = false;
                foreach (HurtCollider hurtCollider in
                    laser.GetComponentsInChildren<HurtCollider>(true)) hurtCollider.enabled = false;
                foreach (Collider collider in laser.GetComponentsInChildren<Collider>(true))
                    collider.enabled = false;
                originalMaterials = new Dictionary<Renderer, Material>();
                foreach (Renderer renderer in laser.GetComponentsInChildren<Renderer>(true))
                    originalMaterials.Add(renderer, renderer.sharedMaterial);
                laser.gameObject.SetActive(true);
                return;
            }

            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
            basicMaterial = new Material(shader) { color = new Color(1f, 0.73f, 1f) };
            basicLine = gameObject.AddComponent<LineRenderer>();
            // The drawn line is 34 percent of the hitbox width, about 0.11 m for the default 0.32
            // m.
            basicLine.positionCount = 2; basicLine.widthMultiplier = width * 0.34f;
            basicLine.sharedMaterial = basicMaterial;
            basicLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            basicLine.receiveShadows = false; basicLine.enabled = false;
        }
        private void InitializeVisual()
        {
            InitializeLaser(laser);
            // Photosensitivity sets quiet, which also zeroes the three intensity arguments passed
            // to LaserActive.
            quiet = SemiFunc.Photosensitivity();
            if (!ModSettings.Current.AnimationLights.Value || quiet)
            {
                // Clearing the laser's animated light list as well as disabling each Light keeps
                // the laser's update from driving them.
                AnimatedLights(laser).Clear();
                foreach (Light light in laser.GetComponentsInChildren<Light>(true)) light.enabled = false;
            }
        }
        private void OnDestroy()
        {
            // Destroys the fallback material and any renderer material that differs from the one
            // recorded at setup.
            if (basicMaterial) Destroy(basicMaterial);
            if (originalMaterials != null)
                foreach (KeyValuePair<Renderer, Material> pair in originalMaterials)
                    if (pair.Key && pair.Key.sharedMaterial && pair.Key.sharedMaterial != pair.Value)
                        Destroy(pair.Key.sharedMaterial);
        }
    }
}
