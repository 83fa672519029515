/*
 * The cast effect: a short-lived sphere at the cast's centre that grows to the ability's radius in
 * its colour, with a point light unless lights are off or the game's photosensitivity setting is
 * on. It removes itself, and what it made, when done.
 */
using UnityEngine;

namespace InfinityStones;

internal sealed class StonePulse : MonoBehaviour
{
    // Length of the pulse before DurationMultiplier.
    private const float BaseSeconds = 0.8f;
    private float radius;
    private float lifetime;
    private float age;
    private Material? ownMaterial;

    internal static void Spawn(Vector3 center, int index, float radius, Material[] materials)
    {
        var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        sphere.name = $"{Gauntlet.AbilityName(index)} pulse";
        // The pulse is only seen; it never blocks a query.
        Object.DestroyImmediate(sphere.GetComponent<Collider>());
        sphere.transform.position = center;
        sphere.transform.localScale = Vector3.zero;
        var pulse = sphere.AddComponent<StonePulse>();
        pulse.radius = radius;
        pulse.lifetime = BaseSeconds * ModSettings.Current.AnimationDurationScale.Value;
        var renderer = sphere.GetComponent<MeshRenderer>();
        // A stone uses its socket's lit material; the Burst gets its own in the Burst colour.
        if (index < GauntletAbilities.StoneCount && materials != null && index < materials.Length)
            renderer.sharedMaterial = materials[index];
        else
        {
            pulse.ownMaterial = new Material(renderer.sharedMaterial) { color = Gauntlet.AbilityColor(index) };
            renderer.sharedMaterial = pulse.ownMaterial;
        }
        if (ModSettings.Current.AnimationLights.Value && !SemiFunc.Photosensitivity())
        {
            var light = new GameObject("Pulse light").AddComponent<Light>();
            light.transform.SetParent(sphere.transform, false);
            light.type = LightType.Point;
            light.color = Gauntlet.AbilityColor(index);
            light.range = radius;
            light.intensity = 2f;
        }
    }

    private void Update()
    {
        age += Time.deltaTime;
        // The sphere's diameter reaches twice the radius at the end of its lifetime.
        transform.localScale = Vector3.one * (2f * radius * Mathf.Clamp01(age / lifetime));
        if (age >= lifetime) Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (ownMaterial) Destroy(ownMaterial);
    }
}
