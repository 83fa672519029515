/*
 * Builds procedural visuals in code. The constructor creates the shared materials and meshes once,
 * and the builder methods add new renderer objects under a root that the caller supplies.
 * LooseStone places one faceted crystal, SpaceCasing wraps a root in a translucent cube shell, and
 * Gauntlet assembles beveled plates with six stone sockets. Crystal materials, crystal meshes and
 * the socket renderers that Gauntlet returns are all looked up by (int)StoneKind.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace InfinityStones;

// Concave stones keep sharp crystal edges. The gauntlet is beveled plating, so
// the two silhouettes cannot be mistaken for one another at normal play scale.
internal sealed class Models
{
    private readonly Material gold;
    private readonly Material brass;
    private readonly Material leather;
    private readonly Material empty;
    private readonly Mesh bevel;
    private readonly Mesh[] crystalMeshes;

    internal Models(GameObject source)
    {
        // When Standard cannot be found, the shader comes from the first renderer under source
        // that has a material, and First throws if none has one.
        Shader shader = Shader.Find("Standard") ?? source.GetComponentsInChildren<MeshRenderer>(true)
            .First(renderer => renderer.sharedMaterial).sharedMaterial.shader;
        gold = Material(shader, new Color32(0xdf, 0xa5, 0x46, 0xff), .66f);
        brass = Material(shader, new Color32(0x7d, 0x4b, 0x1d, 0xff), .7f);
        leather = Material(shader, new Color32(0x30, 0x1f, 0x22, 0xff), 0f);
        empty = Material(shader, new Color32(0x1c, 0x17, 0x25, 0xff), .15f);
        // Crystals and crystalMeshes follow StoneDefinition.All order and are indexed by (int)Kind, so
        // the enum order must match that list.
        Crystals = StoneDefinition.All.Select(s => Material(shader, s.Color, .24f, true)).ToArray();
        // Armor uses the fixed octagon outline in CutMesh, so its side count must stay 8 to match
        // that eight-entry edge table.
        bevel = CutMesh(8, 1f, true);
        crystalMeshes = StoneDefinition.All.Select(s => CutMesh(s.Sides, s.Width, false)).ToArray();
    }

    internal Material[] Crystals { get; }

    internal GameObject LooseStone(Transform root, StoneDefinition stone)
    {
        int index = (int)stone.Kind;
        // Each stone is turned 19 degrees per index, so index 2 turns 38 degrees and neighboring
        // kinds show different facets.
        return AddPart(root, stone.Name, crystalMeshes[index], Crystals[index],
            Vector3.zero, new Vector3(.9f, .91f, .92f),
            Quaternion.Euler(0f, 19f * index, 0f)).gameObject;
    }

    internal GameObject SpaceCasing(Transform root)
    {
        var shell = new GameObject("Fragile Space Stone shell") { layer = root.gameObject.layer };
        shell.transform.SetParent(root, false);
        Vector3 core = root.lossyScale;
        // This counteracts non-uniform root scale: with lossyScale (2, 1, 1) the minimum is 1, the
        // local scale becomes (0.5, 1, 1), and the shell stays a cube in world space.
        float safeUniformScale = Mathf.Min(core.x, core.y, core.z);
        shell.transform.localScale = new Vector3(safeUniformScale / core.x,
            safeUniformScale / core.y, safeUniformScale / core.z);
        // The shell's lower rim is never allowed outside the core's original footprint.
        shell.transform.localPosition = Vector3.down * (.5f - .49f * safeUniformScale / core.y);

        // The primitive only lends Unity's built-in cube mesh; it is deactivated at once and
        // destroyed, and only its mesh is kept.
        var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
        primitive.SetActive(false);
        Mesh cube = primitive.GetComponent<MeshFilter>().sharedMesh;
        Object.Destroy(primitive);
        // Borrowing a crystal material's shader gives the shell whatever shader the constructor
        // settled on.
        Shader shader = Crystals[1].shader;
        Material glass = Material(shader, new Color32(0x1c, 0x5e, 0xbd, 0xff), .32f, true);
        Material panel = Material(shader, new Color32(0x36, 0x9d, 0xe7, 0xff), .18f, true);
        AddPart(shell.transform, "Tesseract body", cube, glass,
            Vector3.zero, Vector3.one * .96f, Quaternion.identity);
        // Each panel is a thin slab 0.48 out along one axis, just inside the cube's 0.5 face, and
        // turned so its flat side faces outward.
        foreach (Vector3 side in new[] { Vector3.right, Vector3.left, Vector3.up,
                                          Vector3.down, Vector3.forward, Vector3.back })
            AddPart(shell.transform, "Tesseract panel", cube, panel, side * .48f,
                new Vector3(.77f, .77f, .02f), Quaternion.FromToRotation(Vector3.forward, side));
        return shell;
    }

    internal MeshRenderer[] Gauntlet(Transform root)
    {
        AddArmor(root, "Leather glove", leather, new Vector3(0f, -.10f, .020f), new Vector3(.74f, .68f, .73f));
        AddArmor(root, "Cuff", brass, new Vector3(0f, -.035f, -.34f), new Vector3(.82f, .91f, .31f));
        AddArmor(root, "Cuff rim", gold, new Vector3(0f, -.035f, -.44f), new Vector3(.90f, .96f, .12f));
        AddArmor(root, "Cuff collar", gold, new Vector3(0f, -.025f, -.23f), new Vector3(.79f, .86f, .075f));

        AddArmor(root, "Palm armor", gold, new Vector3(0f, .170f, -.015f), new Vector3(.79f, .60f, .54f));
        AddArmor(root, "Palm ridge", brass, new Vector3(0f, .420f, -.080f), new Vector3(.53f, .16f, .32f));
        AddArmor(root, "Thumb joint", brass, new Vector3(-.38f, .027f, -.085f), new Vector3(.22f, .70f, .30f), -27f);
        AddArmor(root, "Thumb plate", gold, new Vector3(-.425f, .130f, .035f), new Vector3(.15f, .61f, .24f), -30f);

        for (int finger = 0; finger < 4; finger++)
        {
            // Fingers sit at x -0.27, -0.09, 0.09 and 0.27; the outer two get caps at z 0.39 and
            // the middle two at 0.44.
            float x = -.27f + finger * .18f;
            float tipZ = finger == 0 || finger == 3 ? .390f : .440f;
            AddArmor(root, $"Finger {finger + 1}", brass, new Vector3(x, -.050f, .300f), new Vector3(.173f, .70f, .27f));
            AddArmor(root, $"Knuckle {finger + 1}", gold, new Vector3(x, .250f, .270f), new Vector3(.166f, .37f, .18f));
            AddArmor(root, $"Finger cap {finger + 1}", gold, new Vector3(x, -.080f, tipZ), new Vector3(.151f, .55f, .13f));
        }

        // Filled by kind index, so the order of the socket calls below doesn't matter, but any
        // kind without a call stays null.
        var gems = new MeshRenderer[StoneDefinition.All.Length];
        void AddSocket(StoneKind kind, Vector3 position, float width, float depth, float yaw)
        {
            int index = (int)kind;
            // The bezel sits 0.043 below the gem and is about a quarter wider, so it shows as a
            // rim around the socket.
            AddArmor(root, $"{kind} bezel", brass, position - Vector3.up * .043f, new Vector3(width * 1.28f, .12f, depth * 1.24f), yaw);
            // Sockets start with the dark empty material rather than the stone's crystal material.
            gems[index] = AddPart(root, StoneDefinition.All[index].Name, crystalMeshes[index], empty, position,
                new Vector3(width, .155f, depth), Quaternion.Euler(0f, yaw, 0f));
        }
        AddSocket(StoneKind.Power, new Vector3(-.27f, .455f, .254f), .142f, .161f, -11f);
        AddSocket(StoneKind.Space, new Vector3(-.09f, .468f, .279f), .144f, .162f, 6f);
        AddSocket(StoneKind.Reality, new Vector3(.09f, .458f, .274f), .143f, .155f, -7f);
        AddSocket(StoneKind.Soul, new Vector3(.27f, .445f, .249f), .132f, .146f, 15f);
        AddSocket(StoneKind.Time, new Vector3(-.43f, .454f, .008f), .151f, .168f, -26f);
        AddSocket(StoneKind.Mind, new Vector3(0f, .545f, -.081f), .238f, .284f, 9f);
        return gems;
    }

    private void AddArmor(Transform root, string name, Material material,
                          Vector3 position, Vector3 size, float yaw = 0f)
    {
        AddPart(root, name, bevel, material, position, size, Quaternion.Euler(0f, yaw, 0f));
    }

    private static MeshRenderer AddPart(Transform root, string name, Mesh mesh,
                                        Material material, Vector3 position,
                                        Vector3 size, Quaternion rotation)
    {
        var part = new GameObject(name) { layer = root.gameObject.layer };
        part.transform.SetParent(root, false);
        part.transform.SetLocalPositionAndRotation(position, rotation);
        part.transform.localScale = size;
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        return renderer;
    }

    private static Material Material(Shader shader, Color color, float metallic, bool glowing = false)
    {
        var material = new Material(shader) { color = color };
        // These checks let the fallback shader be used even if it lacks Standard's properties.
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", .32f);
        if (glowing && material.HasProperty("_EmissionColor"))
        {
            material.EnableKeyword("_EMISSION");
            // Emission is 78 percent of the base color, and only glowing materials turn the
            // emission keyword on.
            material.SetColor("_EmissionColor", color * .78f);
        }
        return material;
    }

    private static Mesh CutMesh(int sides, float width, bool armor)
    {
        var indices = new List<int>();
        var vertices = new List<Vector3>();
        // There are four rings from bottom to top. Armor keeps nearly full radius with 0.83 rims
        // for a bevel, while crystals narrow to 0.24 at the base and 0.52 at the top for a pointed
        // gem.
        float[] heights = armor ? new[] { -.5f, -.39f, .39f, .5f }
                                : new[] { -.5f, -.22f, .24f, .5f };
        float[] radii = armor ? new[] { .83f, 1f, 1f, .83f }
                              : new[] { .24f, .88f, 1f, .52f };
        Vector2[] edges = armor
            ? new[] { new Vector2(.35f, .5f), new Vector2(.5f, .35f), new Vector2(.5f, -.35f),
                      new Vector2(.35f, -.5f), new Vector2(-.35f, -.5f), new Vector2(-.5f, -.35f),
                      new Vector2(-.5f, .35f), new Vector2(-.35f, .5f) }
            : Enumerable.Range(0, sides).Select(i =>
            {
                // Crystal outlines are ellipses with one point per side, and width scales only x,
                // so with width 1 the outline has radius 0.5.
                float angle = i * Mathf.PI * 2f / sides;
                return new Vector2(Mathf.Sin(angle) * width * .5f,
                    Mathf.Cos(angle) * .5f);
            }).ToArray();

        Vector3 Point(int ring, int i) => new Vector3(edges[i].x * radii[ring],
            heights[ring], edges[i].y * radii[ring]);
        // Each triangle gets its own three vertices, so RecalculateNormals gives flat per-face
        // normals and the facets stay sharp.
        void Add(Vector3 a, Vector3 b, Vector3 c)
        {
            indices.Add(vertices.Count);
            indices.Add(vertices.Count + 1);
            indices.Add(vertices.Count + 2);
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
        }
        for (int i = 0; i < sides; i++)
        {
            int next = (i + 1) % sides;
            for (int ring = 0; ring < heights.Length - 1; ring++)
            {
                // Two triangles fill the quad between adjacent rings. Three bands plus two caps
                // give 8 triangles and 24 vertices per side, which is 192 vertices for the 8-sided
                // bevel.
                Add(Point(ring, i), Point(ring, next), Point(ring + 1, next));
                Add(Point(ring, i), Point(ring + 1, next), Point(ring + 1, i));
            }
            // The cap fans meet on the central axis, and the bottom one lists its corners in
            // reverse so its winding faces the opposite way from the top.
            Add(Vector3.up * heights[0], Point(0, next), Point(0, i));
            var last = heights.Length - 1;
            Add(Vector3.up * heights[last], Point(last, i), Point(last, next));
        }
        var mesh = new Mesh { name = armor ? "Beveled gauntlet segment" : "Faceted Infinity Stone" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(indices, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
}
