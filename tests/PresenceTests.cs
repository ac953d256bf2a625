/*
 * Checks that a player's look survives capture, encoding and rebuild, and that the class marker
 * tint neither changes what is captured nor leaves traces after Restore. It also checks that the
 * remote minimap marker follows frames and that asset names match across runtime copies. Test
 * players are built by hand: a two-bone skeleton, a skinned body with two materials, and a sword
 * mesh on layer 9. Nodes and Looks flatten a hierarchy into one string per transform or per
 * renderer, so a rebuilt avatar can be compared with its original element by element.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static FateDiagnostics.Tests.Party;

namespace FateDiagnostics.Tests;

public class PresenceTests
{
    /// <summary>
    /// Gives the local player a minimapIcon; the minimap test checks that the marker takes this
    /// icon's layer.
    /// </summary>
    sealed class Hero : MonoBehaviour { public SpriteRenderer minimapIcon; }


    /// <summary>
    /// Each node sits one unit up and x along its parent, so node positions differ and show up in
    /// the Nodes strings.
    /// </summary>
    static GameObject Node(string name, Transform parent, float x = 0)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent, false);
        node.transform.localPosition = new Vector3(x, 1, 0);
        return node;
    }

    /// <summary>
    /// The color goes on _BaseColor, the property Looks reads back.
    /// </summary>
    static Material Paint(string name, Color color)
    {
        var material = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
        material.SetColor("_BaseColor", color);
        return material;
    }

    /// <summary>
    /// Only the name and the vertex and submesh counts are set; every vertex stays at the origin.
    /// </summary>
    static Mesh Shape(string name, int vertices, int submeshes) => new Mesh { name = name, vertices = new Vector3[vertices], subMeshCount = submeshes };

    // A skeleton, a skinned body with a runtime material instance, and a sword on its own layer.
    static GameObject Player(string name)
    {
        var root = new GameObject(name);
        var hips = Node("Hips", root.transform); var spine = Node("Spine", hips.transform, .5f);
        var body = Node("Body", root.transform).AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Shape(name + "Mesh", 12, 2);
        body.bones = new[] { hips.transform, spine.transform };
        body.rootBone = hips.transform;
        // The second material's name carries an (Instance) suffix, so a rebuild has to match it by
        // its base name.
        body.sharedMaterials = new[] { Paint("Skin", new Color(.9f, .7f, .6f)), Paint("Cloth (Instance)", Color.red) };
        var sword = Node("Sword", spine.transform, .2f);
        // Layer 9 on the sword lets Nodes catch a rebuild that loses per-node layers.
        sword.layer = 9;
        sword.AddComponent<MeshFilter>().sharedMesh = Shape("SwordMesh", 8, 1);
        sword.AddComponent<MeshRenderer>().sharedMaterials = new[] { Paint("Steel", Color.gray) };
        return root;
    }

    /// <summary>
    /// One string per transform, inactive ones included: the name, the parent's name with the local
    /// position (empty for the root), and the layer. For example, Spine is recorded under Hips at
    /// local (0.5, 1, 0) on layer 0.
    /// </summary>
    static string[] Nodes(GameObject root) => root.GetComponentsInChildren<Transform>(true)
        .Select(t => t.name + "<" + (t == root.transform ? "" : t.parent.name + t.localPosition) + "@" + t.gameObject.layer).ToArray();

    /// <summary>
    /// One string per renderer: its name, its mesh name (with bone names for skinned renderers),
    /// then each material's base name without any FateRemote. prefix, its shader and its base
    /// color. This lets rebuilt materials compare equal to the originals.
    /// </summary>
    static string[] Looks(GameObject root) => root.GetComponentsInChildren<Renderer>(true).Select(r =>
        r.name + ":" + (r is SkinnedMeshRenderer s ? s.sharedMesh.name + string.Join(",", s.bones.Select(b => b.name)) : r.GetComponent<MeshFilter>().sharedMesh.name)
        + ":" + string.Join(",", r.sharedMaterials.Select(m => AssetIdentity.Name(m.name).Replace("FateRemote.", "") + "/" + m.shader.name + "/" + m.GetColor("_BaseColor")))).ToArray();

    [Fact]
    public void CapturedPlayerAndPetRebuildAsMatchingAvatars()
    {
        var player = Player("Capture");
        var pet = new GameObject("Wolf");
        Node("Fur", pet.transform).AddComponent<MeshFilter>().sharedMesh = Shape("WolfMesh", 6, 1);
        pet.GetComponentInChildren<MeshFilter>().gameObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { Paint("Fur", Color.white) };
        // Player and pet are captured together, then encoded and decoded, and RefreshAssets runs
        // on the decoded bundle before any avatar is built from it.
        var bundle = VisualAppearance.Decode(VisualAppearance.Encode(VisualAppearance.Capture(new Component[] { player.transform, pet.transform })));
        VisualAppearance.RefreshAssets(bundle);
        // Actors come back in capture order, so zipping pairs each original with its own model.
        foreach (var (original, model) in new[] { player, pet }.Zip(bundle.actors))
        {
            using var avatar = VisualAvatar.FromAppearance(model, new GameObject("Owner"));
            // The avatar's private root holds the rebuilt hierarchy that is compared with the
            // original.
            var copy = Field<GameObject>(avatar, "root");
            Assert.False(avatar.MissingAssets);
            Assert.Equal(Nodes(original), Nodes(copy));
            Assert.Equal(Looks(original), Looks(copy));
        }
    }

    [Fact]
    public void TintedPlayerCapturesTheUntintedAppearance()
    {
        var player = Player("Tinted");
        var actors = new Component[] { player.transform };
        // Signature and encoded capture are taken before the tint and compared after it. The tint
        // swaps in FateMarker. materials, yet both values must stay the same.
        var signature = VisualAppearance.Signature(actors);
        var capture = PayloadCodec.Unpack(VisualAppearance.Encode(VisualAppearance.Capture(actors)));
        var marker = new ClassMarkerTint();
        marker.Tick(player.transform, 2, true, false, false);
        Assert.StartsWith("FateMarker.", player.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterials[0].name);
        Assert.Equal(signature, VisualAppearance.Signature(actors));
        Assert.Equal(capture, PayloadCodec.Unpack(VisualAppearance.Encode(VisualAppearance.Capture(actors))));
        marker.Restore();
    }

    [Fact]
    public void RestorePutsBackEveryMaterialAndLayer()
    {
        var player = Player("Restored");
        var renderers = player.GetComponentsInChildren<Renderer>(true);
        var materials = renderers.Select(r => r.sharedMaterials).ToArray();
        var layers = Nodes(player);
        var marker = new ClassMarkerTint();
        // Class 3 with the last flag set replaces every material on every renderer, as the next
        // assertion checks.
        marker.Tick(player.transform, 3, false, false, true);
        Assert.All(renderers, r => Assert.All(r.sharedMaterials, m => Assert.StartsWith("FateMarker.", m.name)));
        marker.Restore();
        // Restore is called twice; after both calls the materials, layers and emission must match
        // the untinted player.
        marker.Restore();
        Assert.Equal(materials, renderers.Select(r => r.sharedMaterials));
        Assert.Equal(layers, Nodes(player));
        var block = new MaterialPropertyBlock();
        renderers[0].GetPropertyBlock(block);
        // After Restore the first renderer's property block holds no emission color.
        Assert.Equal(default, block.GetColor("_EmissionColor"));
        // The local player without a class keeps its native look.
        marker.Tick(player.transform, 0, false, true, false);
        Assert.Equal(materials, renderers.Select(r => r.sharedMaterials));
    }

    [Fact]
    public void MinimapMarkerFollowsTheFrameAndHides()
    {
        var hero = new GameObject("Local").AddComponent<Hero>();
        hero.minimapIcon = Node("Icon", hero.transform).AddComponent<SpriteRenderer>();
        hero.minimapIcon.gameObject.layer = 11;
        // The one-argument callback ignores what it receives.
        var minimap = new RemoteMinimap(_ => { });
        var tint = PartyClass.Tint(3);
        // Feeds one frame at (x, 0, z) with the given visibility and returns the marker that the
        // minimap keeps privately.
        SpriteRenderer Tick(bool visible, float x, float z)
        {
            minimap.Tick(hero, visible, new PlayerFrame(true, "Scene_Town_Grove", 1, 0, 0, x, 0, z, 90, false), tint);
            return Field<SpriteRenderer>(minimap, "marker");
        }
        var marker = Tick(true, 10, 20);
        // The expected y of 1 matches the height of the hero's icon node, while x and z come from
        // the frame.
        Assert.True(Vector3.Distance(new Vector3(10, 1, 20), marker.transform.position) < 1e-4f);
        // The marker takes the class tint and the icon's layer 11.
        Assert.Equal((tint, 11), (marker.color, marker.gameObject.layer));
        Assert.True(Vector3.Distance(new Vector3(-4, 1, 3), Tick(true, -4, 3).transform.position) < 1e-4f);
        // An invisible frame deactivates the marker instead of destroying it.
        Assert.False(Tick(false, -4, 3).gameObject.activeSelf);
        minimap.Dispose();
        // Dispose destroys the marker, which then compares false; a later Tick builds a new,
        // active one.
        Assert.False(marker);
        Assert.True(Tick(true, 5, 5).gameObject.activeInHierarchy);
        minimap.Dispose();
    }

    [Fact]
    public void AssetKeysMeetAcrossRuntimeCopies()
    {
        // Name strips repeated (Instance) and (Clone) suffixes, and null input gives an empty
        // string.
        Assert.Equal("Cloth", AssetIdentity.Name("Cloth (Instance) (Instance)"));
        Assert.Equal("Sword", AssetIdentity.Name("Sword(Clone)"));
        Assert.Equal("", AssetIdentity.Name(null) + AssetIdentity.Key(null) + AssetIdentity.Key(""));
        // Key cleans the part before the first | and keeps the rest, so Body (Instance)|120|2
        // becomes Body|120|2. A second pass leaves Cloth|Lit unchanged.
        Assert.Equal("Body|120|2", AssetIdentity.Key("Body (Instance)|120|2"));
        Assert.Equal("Cloth|Lit", AssetIdentity.Key(AssetIdentity.Key("Cloth(Clone) (Instance)|Lit")));
    }

    /// <summary>
    /// Passes unless SelfTest throws.
    /// </summary>
    [Fact]
    public void AppearanceCodecSelfTestPasses() => VisualAppearance.SelfTest();
}
