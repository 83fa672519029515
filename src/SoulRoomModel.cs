/*
 * Builds a closed void chamber from Unity primitives and one generated faceted rock mesh, all
 * parented under a caller's transform. Build and BuildConnected each make a fresh instance, whose
 * constructor creates the materials and rock mesh that its parts then share. BuildChamber lays out
 * floors around a rectangular pit, walls, horizon, obelisks, cliffs, a bridge and lamps. Build
 * also adds two portal rings, one under the root and one at the chamber's near end. Every object
 * passes through Anchor, Block or Part, and the pit constants keep floor slabs and catch shaft
 * aligned.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Unity.AI.Navigation;

namespace InfinityStones;

/// <summary>Mechanically immutable space with long, continuous near-to-far sightlines.</summary>
internal sealed class SoulRoomModel
{
    /// <summary>
    /// In chamber-local space the pit runs from z 3.35 to 6.85 (3.5 long) and spans x ±1.68 (3.36
    /// wide), and its catch shaft reaches y -2.55. FloorAroundPit and BuildPit both read these
    /// values, so the edges of the slabs and the tops of the shaft walls meet exactly.
    /// </summary>
    internal const float PitNear = 3.35f, PitFar = 6.85f, PitHalfWidth = 1.68f, PitBottom = -2.55f;
    internal static readonly Vector3 Landing = new(0f, 0.24f, 1.42f);
    internal static readonly Vector3 ReturnPoint = new(-0.69f, 0f, -0.6f);

    /// <summary>
    /// Each material is assigned through sharedMaterial to many renderers, so changing one
    /// recolours every part that uses it.
    /// </summary>
    private readonly Material voidBlack, stone, edge, orange, ember, ridge;
    private readonly Shader unlit;
    private readonly Mesh rock;
    private SoulRoomModel()
    {
        // Shader.Find returns null for shaders missing from the build, so each lookup falls back.
        // Unlit is used for void, glow and ridges, and lit for stone that the point lamps should
        // shade.
        unlit = Shader.Find("Unlit/Color") ?? Shader.Find("Standard");
        var lit = Shader.Find("Standard") ?? unlit;
        voidBlack = new(unlit) { color = new(.033f, .028f, .044f) };
        stone = new(lit) { color = new(.37f, .287f, .293f) };
        edge = new(lit) { color = new(.48f, .346f, .288f) };
        orange = new(unlit) { color = new(1f, .64f, .34f) };
        ember = new(unlit) { color = new(.49f, .213f, .114f) };
        ridge = new(unlit) { color = new(.075f, .045f, .07f) };
        // The single rock mesh is shared by every AddRock instance, both for rendering and for any
        // collider.
        rock = CreateRock();
    }

    /// <summary>
    /// Vector3.up * 180f is a local position, not a rotation, so the chamber sits 180 units above
    /// root. The return anchor at z -5.7 lies on the walled arrival platform, which spans z -7.0 to
    /// -2.6.
    /// </summary>
    internal static (Transform room, Transform returnPortal, Transform standalonePortal, Transform returnRing) Build(Transform root)
    {
        var model = new SoulRoomModel();
        var room = Anchor(root, "Void chamber", Vector3.up * 180f);
        var returnPortal = Anchor(room, "Return portal", new(0f, 0f, -5.7f));
        var standalonePortal = model.Portal(root);
        var returnRing = model.Portal(returnPortal);
        model.BuildChamber(room, false);
        return (room, returnPortal, standalonePortal, returnRing);
    }

    /// <summary>
    /// This variant sits at root's origin and has an entrance opening instead of a near end wall,
    /// and it adds no portals.
    /// </summary>
    internal static Transform BuildConnected(Transform root)
    {
        var model = new SoulRoomModel();
        var room = Anchor(root, "Walk-in chamber", Vector3.zero);
        model.BuildChamber(room, true);
        return room;
    }

    private void BuildChamber(Transform room, bool connected = false)
    {
        // This is the half-extent along z of the cavern floor. That floor's top is at -.06, just
        // below the platform tops at 0.
        float length = connected ? 7.5f : 7.2f;
        FloorAroundPit(room, "Cavern floor", 5.25f, -length, length, -.27f, .42f, voidBlack);
        Block(room, "The sealed sky", new(0f, 4.5f, 0f), new(10.5f, .3f, 14.4f), voidBlack, true);
        Block(room, "End wall", new(0f, 2.2f, 7.3f), new(10.6f, 4.7f, .25f), voidBlack, true);
        BuildHorizon(room);
        foreach (var side in new[] { -1, 1 })
        {
            Block(room, "Side wall", new(5.3f * side, 2.2f, 0f), new(.26f, 4.7f, 14.5f), voidBlack, true);
            Block(room, "Copper seam", new(1.32f * side, .009f, -.2f), new(.038f, .027f, 4.5f), ember);
            AddRock(room, "Obelisk", new(2.32f * side, 1.91f, 4.7f), new(.93f, 3.86f, 1.19f), edge, 18f * side, true);
            AddRock(room, "Obelisk footing", new(2.32f * side, .19f, 4.7f), new(1.52f, .42f, 1.53f), stone, -16f * side);
            Block(room, "Obelisk etching", new(2.32f * side, 1.18f, 4.13f), new(.065f, .92f, .042f), ember);
            AddLamp(room, new(1.93f * side, 1.87f, 3.82f), 5.1f, 1.35f);
            // Overlapping basalt masses read as a layered cliff massif.
            for (int i = 0; i < 7; i++)
            {
                // Height cycles through 1.6, 1.9, 2.2 and 2.5. Centring at .42 × height sinks each
                // base slightly, so for i 0 the centre is .672 and the bottom is -.128. The z
                // values step from -5.6 to 5.68.
                float height = 1.6f + .3f * (i % 4);
                AddRock(room, "Basalt cliff", new(side * (4.78f - .13f * (i % 3)), height * .42f, -5.6f + i * 1.88f), new(1.38f, height, 2.22f), i % 3 == 0 ? edge : stone, 24f * i);
            }
        }
        if (connected)
        {
            foreach (var side in new[] { -1, 1 })
            {
                // Walls centred at ±3.37 and 3.9 wide each span 1.42 to 5.32, leaving a 2.84 gap.
                // The 3-wide lintel covers that gap from y 2.495 upward.
                Block(room, "Entrance wall", new(side * 3.37f, 2.2f, -7.3f), new(3.9f, 4.7f, .25f), voidBlack, true);
                AddRock(room, "Carved door jamb", new(side * 1.77f, 1.52f, -7.07f), new(.43f, 3.04f, .34f), edge, side * 22f);
            }
            Block(room, "Entrance lintel", new(0f, 3.52f, -7.3f), new(3f, 2.05f, .25f), edge, true);
            // This platform spans z -7.51 to -2.59, so it reaches through the entrance wall at
            // -7.3.
            Block(room, "Arrival platform", new(0f, -.16f, -5.05f), new(6.2f, .32f, 4.92f), stone, true);
        }
        else
        {
            Block(room, "End wall", new(0f, 2.2f, -7.3f), new(10.6f, 4.7f, .25f), voidBlack, true);
            Block(room, "Arrival platform", new(0f, -.16f, -4.8f), new(6.2f, .32f, 4.4f), stone, true);
        }
        // The bridge spans z -2.6 to 2.1, so it meets the arrival platform and overlaps the cliff
        // platform that starts at 1.88. All three have their top at y 0.
        Block(room, "Bridge", new(0f, -.16f, -.25f), new(2.8f, .32f, 4.7f), stone, true);
        FloorAroundPit(room, "Cliff platform", 3.1f, 1.88f, 7.08f, -.16f, .32f, stone);
        // Eight flagstones run from z -2.2 to 1.65 and sit .004 above the bridge top. They have no
        // colliders and alternate small yaws by parity.
        for (int i = 0; i < 8; i++)
            Block(room, "Bridge flagstone", new(0f, .004f, -2.2f + i * .55f), new(2.58f - .045f * (i % 3), .015f, .525f), i % 3 == 0 ? edge : stone).localRotation = Quaternion.Euler(0f, i % 2 == 0 ? 1.4f : -1.1f, 0f);
        BuildPit(room);
        AddLamp(room, new(0f, 2.45f, .15f), 7.5f, 1.4f);
        AddLamp(room, new(0f, 2.5f, -5.4f), 5f, 1.1f);
    }

    /// <summary>Four solid floor slabs around the open void cut.</summary>
    private static void FloorAroundPit(Transform room, string name, float halfWidth, float near, float far, float y, float thickness, Material surface)
    {
        // Add turns slab edges into the centre and size that Block takes. For the cliff platform,
        // the left side slab runs from -3.1 to -1.68, so it is 1.42 wide and centred at x -2.39.
        void Add(float left, float right, float start, float end) => Block(room, name,
            new((left + right) * .5f, y, (start + end) * .5f), new(right - left, thickness, end - start), surface, true);
        Add(-halfWidth, halfWidth, near, PitNear);
        Add(-halfWidth, halfWidth, PitFar, far);
        Add(-halfWidth, -PitHalfWidth, PitNear, PitFar);
        Add(PitHalfWidth, halfWidth, PitNear, PitFar);
    }

    /// <summary>A narrow crack between both collapsed-cliff halves; a hidden void below catches falls.</summary>
    private void BuildPit(Transform room)
    {
        // This is 3.5, the pit's length along z.
        const float catchLength = PitFar - PitNear;
        var catcher = Anchor(room, "Soul void", Vector3.zero);
        // applyToChildren marks every shaft block as the Not Walkable area for navmesh building.
        // The ledge inscriptions are parented to room, so this does not affect them.
        var walkable = catcher.gameObject.AddComponent<NavMeshModifier>();
        walkable.applyToChildren = true;
        walkable.overrideArea = true;
        walkable.area = NavMesh.GetAreaFromName("Not Walkable");
        // Only a catch floor plus its immediate side and end walls, so nothing interrupts the traversal view.
        Block(catcher, "Void catch floor", new(0f, -2.65f, (PitNear + PitFar) * .5f), new(PitHalfWidth * 2f, .2f, catchLength), voidBlack, true);
        foreach (int side in new[] { -1, 1 })
        {
            // Walls sit .06 outside the pit edge and are .12 thick, so their inner faces are flush
            // with it. Being 2.55 tall and centred at -1.275, they span from PitBottom up to floor
            // level. The catch floor's top, at -2.65 + .1, also equals PitBottom.
            Block(catcher, "Shaft side", new(side * (PitHalfWidth + .06f), PitBottom * .5f, (PitNear + PitFar) * .5f), new(.12f, -PitBottom, catchLength), ridge, true);
            Block(catcher, "Shaft end", new(0f, PitBottom * .5f, side < 0 ? PitNear - .06f : PitFar + .06f), new(PitHalfWidth * 2f, -PitBottom, .12f), ridge, true);
        }
        // Seven marks run from x -1.29 to 1.29. C# % gives 0 for i -3, 0 and 3, so those three
        // marks are the longer .22 ones.
        for (int i = -3; i <= 3; i++)
            Block(room, "Ledge inscription", new(i * .43f, .008f, PitNear - .16f), new(.054f, .015f, i % 3 == 0 ? .22f : .12f), ember);
    }

    /// <summary>A copper horizon band along the far and side walls, with an eclipsed sun and distant ridges.</summary>
    private void BuildHorizon(Transform room)
    {
        // If Unlit/Texture is missing, this falls back to unlit. The branch then chooses a texture
        // or a flat colour according to which property the resulting shader exposes.
        var banded = new Material(Shader.Find("Unlit/Texture") ?? unlit);
        if (banded.HasProperty("_MainTex"))
        {
            // A vertical gradient from dark ridge through fire to dusk, stretched over the wall.
            var texture = new Texture2D(2, 64) { wrapMode = TextureWrapMode.Clamp };
            var dusk = new Color(.19f, .105f, .18f); var fire = new Color(.91f, .435f, .25f); var ridgeFar = new Color(.25f, .105f, .133f);
            for (int y = 0; y < texture.height; y++)
            {
                float a = y / (float)(texture.height - 1);
                // The bottom third (a < .34) blends ridgeFar into fire, and the rest blends fire
                // into dusk. For example, y 21 gives a ≈ .333, almost pure fire.
                var c = a < .34f ? Color.Lerp(ridgeFar, fire, a / .34f) : Color.Lerp(fire, dusk, (a - .34f) / .66f);
                // Both columns get the same colour, so the clamped 2-pixel width adds no
                // horizontal variation.
                texture.SetPixel(0, y, c); texture.SetPixel(1, y, c);
            }
            // Apply with makeNoLongerReadable frees the CPU copy, so SetPixel cannot be called on
            // this texture afterwards.
            texture.Apply(false, true); banded.mainTexture = texture;
        }
        else if (banded.HasProperty("_Color")) banded.color = new(.41f, .19f, .18f);
        // The quad sits at z 7.13, just in front of the end wall's inner face at 7.175. The side
        // quads at ±5.14 do the same against the side walls at ±5.17.
        Part(room, "Copper horizon", PrimitiveType.Quad, new(0f, 2.16f, 7.13f), new(10.45f, 4.3f, 1f), banded);
        // It continues along the side walls.
        foreach (int side in new[] { -1, 1 })
            Part(room, "Horizon side", PrimitiveType.Quad, new(5.14f * side, 2.16f, .025f), new(14.2f, 4.3f, 1f), banded).localRotation = Quaternion.Euler(0f, side * 90f, 0f);
        // Spheres squashed to .014 on y become discs, and this rotation turns them to face along
        // z. The orange corona is larger and placed farther back than the dark sun, so it shows as
        // a rim around it.
        var horizontalDisc = Quaternion.Euler(90f, 0f, 0f);
        Part(room, "Eclipse corona", PrimitiveType.Sphere, new(.36f, 2.9f, 7.06f), new(1.23f, .014f, 1.23f), orange).localRotation = horizontalDisc;
        Part(room, "Eclipsed sun", PrimitiveType.Sphere, new(.39f, 2.93f, 7.01f), new(1.13f, .014f, 1.13f), ridge).localRotation = horizontalDisc;
        // Small far cliff silhouettes keep the horizon from looking like an empty background.
        for (int i = 0; i < 11; i++)
        {
            // For example, i 0 gives (4 % 6) → 1.53, i 1 gives 5 → 1.75 and i 2 gives 0 → .65. The
            // x positions step by 1 from -4.99 to 5.01.
            float height = .65f + .22f * ((i * 7 + 4) % 6);
            AddRock(room, "Distant basalt ridge", new(-4.99f + i, height * .39f, 6.88f), new(1.48f, height, .49f), ridge, i * 15f);
        }
    }
    /// <summary>A warm point light reflecting the horizon copper.</summary>
    private static void AddLamp(Transform room, Vector3 position, float range, float intensity)
    {
        var lamp = Anchor(room, "Reflected horizon light", position).gameObject.AddComponent<Light>();
        lamp.type = LightType.Point; lamp.color = new(1f, .65f, .43f); lamp.range = range; lamp.intensity = intensity;
    }
    /// <summary>Places one scaled and turned instance of the shared faceted rock mesh.</summary>
    private void AddRock(Transform parent, string name, Vector3 position, Vector3 size, Material material, float yaw, bool solid = false)
    {
        // Only callers that pass solid get a collider. In BuildChamber these are just the
        // obelisks, so the cliffs and footings are visual only.
        var rockModel = Anchor(parent, name, position); rockModel.localScale = size; rockModel.localRotation = Quaternion.Euler(0f, yaw, 0f);
        rockModel.gameObject.AddComponent<MeshFilter>().sharedMesh = rock; rockModel.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        if (solid) rockModel.gameObject.AddComponent<MeshCollider>().sharedMesh = rock;
    }

    private static Mesh CreateRock()
    {
        // Deterministic, irregular vertical faceting with an uneven base gives big copper planes
        // and inky shadow falls.
        var v = new List<Vector3>(); var rng = new System.Random(712); var ring = new Vector3[3, 7];
        // There are three rings of seven points: a base ring at y -.5, a mid ring near .19 and a
        // narrower top ring near .5. A fixed seed gives the same rock every run, and the +.12 × a
        // shift on x makes the upper rings lean.
        for (int a = 0; a < 3; a++) for (int s = 0; s < 7; s++)
        {
            float ang = s * 2f * Mathf.PI / 7f, radius = (a == 2 ? .26f : .48f) * (.83f + .33f * (float)rng.NextDouble());
            float y = a == 0 ? -.5f : (a == 1 ? .19f : .5f) - .11f * (float)rng.NextDouble();
            ring[a, s] = new(Mathf.Sin(ang) * radius + .12f * a, y, Mathf.Cos(ang) * radius);
        }
        for (int s = 0; s < 7; s++)
        {
            // n wraps 6 back to 0, which closes the loop.
            int n = (s + 1) % 7;
            // Each of the two bands between rings adds one quad as two triangles, which is six
            // vertices.
            for (int a = 0; a < 2; a++) v.AddRange(new[] { ring[a, s], ring[a, n], ring[a + 1, n], ring[a, s], ring[a + 1, n], ring[a + 1, s] });
            // Bottom and top cap triangles fan to (0,-.5,0) and (.24,.5,0). The top apex's x of
            // .24 matches the top ring's shift.
            v.AddRange(new[] { Vector3.down * .5f, ring[0, n], ring[0, s], new(.24f, .5f, 0f), ring[2, s], ring[2, n] });
        }
        // There are 7 × 18 = 126 unshared vertices with identity indices. Because no vertices are
        // shared, RecalculateNormals gives flat per-face normals, which produces the faceted look.
        var mesh = new Mesh { name = "Faceted basalt" }; mesh.SetVertices(v); var tri = new int[v.Count];
        for (int i = 0; i < tri.Length; i++) tri[i] = i; mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
    private Transform Portal(Transform origin)
    {
        // The ring sits 1.05 above origin. Eighteen segments at 20° steps sit on a circle of
        // radius .71 in the local xy-plane, each turned to follow it. Every third segment, six in
        // all, is wider and orange.
        var ring = Anchor(origin, "Rotating portal ring", new(0f, 1.05f, 0f));
        for (int segment = 0; segment < 18; segment++)
        {
            float angle = segment * 20f; var rotation = Quaternion.Euler(0f, 0f, angle);
            Block(ring, "Portal segment", rotation * new Vector3(0f, .71f, 0f), new(segment % 3 == 0 ? .22f : .139f, .058f, .062f), segment % 3 == 0 ? orange : edge).localRotation = rotation;
        }
        Part(ring, "Dark portal surface", PrimitiveType.Sphere, Vector3.zero, new(1.33f, .018f, 1.33f), voidBlack).localRotation = Quaternion.Euler(90f, 0f, 0f);
        Block(ring, "Portal center", Vector3.zero, new(.16f, .16f, .11f), orange).localRotation = Quaternion.Euler(0f, 0f, 45f);
        return ring;
    }

    /// <summary>
    /// Passing false to SetParent keeps the local frame, so localPosition is relative to parent.
    /// </summary>
    private static Transform Anchor(Transform parent, string name, Vector3 localPosition)
    { var anchor = new GameObject(name).transform; anchor.SetParent(parent, false); anchor.localPosition = localPosition; return anchor; }
    private static Transform Block(Transform parent, string name, Vector3 position, Vector3 scale, Material material, bool solid = false) => Part(parent, name, PrimitiveType.Cube, position, scale, material, solid);
    /// <summary>
    /// CreatePrimitive adds a collider, which is destroyed immediately for non-solid parts. For
    /// solid spheres the SphereCollider is replaced by a MeshCollider on the sphere mesh, because a
    /// SphereCollider stays round under non-uniform scale while the flattened disc does not.
    /// </summary>
    private static Transform Part(Transform parent, string name, PrimitiveType primitive, Vector3 position, Vector3 scale, Material material, bool solid = false)
    { var p = GameObject.CreatePrimitive(primitive); p.name = name; p.transform.SetParent(parent, false); p.transform.localPosition = position; p.transform.localScale = scale; p.GetComponent<MeshRenderer>().sharedMaterial = material; if (!solid) Object.DestroyImmediate(p.GetComponent<Collider>()); else if (primitive == PrimitiveType.Sphere) { Object.DestroyImmediate(p.GetComponent<Collider>()); p.AddComponent<MeshCollider>().sharedMesh = p.GetComponent<MeshFilter>().sharedMesh; } return p.transform; }
}
