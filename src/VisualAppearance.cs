/*
 * Turns live Unity character hierarchies into flat VisualModel descriptions, and resolves those
 * descriptions back to loaded assets. Capture walks each actor's transforms, stores parents as
 * indices into that walk, and records meshes, materials, controllers, avatars and clips as text
 * keys or names instead of asset data. Encode and Decode pass the bundle through PayloadCodec, and
 * Decode then validates counts, indices and numeric ranges. On the receiving side, RefreshAssets
 * must run before the Resolve methods: it fills static caches from loaded assets whose keys the
 * bundle needs, and the Resolve methods only read those caches. Signature reduces a similar set of
 * visual facts to one short hash string.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace FateDiagnostics;

internal static class VisualAppearance
{
    /// <summary>
    /// Round-trips a one-node model through Encode and Decode, then checks that two actors come
    /// back and that the root still has parent -1. The same model object fills both actor slots.
    /// </summary>
    internal static void SelfTest()
    {
        var node = new VisualNode {
            name = "codec-check", parent = -1, layer = 0, active = true,
            position = new float[3], rotation = new[] { 0f, 0f, 0f, 1f }, scale = new[] { 1f, 1f, 1f }
        };
        var model = new VisualModel { nodes = new[] { node }, renderers = Array.Empty<VisualRenderer>(), animatorNode = -1 };
        var bundle = new VisualBundle { actors = new[] { model, model } };
        var decoded = Decode(Encode(bundle));
        if (decoded.actors.Length != 2 || decoded.actors[1].nodes[0].parent != -1)
            throw new IOException("Appearance codec self-test failed");
    }

    static string Name(string name) => AssetIdentity.Name(name);
    /// <summary>
    /// The name from AssetIdentity.Name is combined with the vertex and submesh counts, so
    /// same-named meshes with different geometry counts get different keys. A null or destroyed
    /// mesh yields an empty key.
    /// </summary>
    internal static string MeshKey(Mesh mesh) => !mesh ? "" : Name(mesh.name) + "|" + mesh.vertexCount + "|" + mesh.subMeshCount;
    static string MaterialKey(Material material) => !material ? "" : Name(material.name) + "|" + material.shader.name;
    static float[] Vec(Vector3 v) => new[] { v.x, v.y, v.z };
    static float[] ColorValues(Color c) => new[] { c.r, c.g, c.b, c.a };
    /// <summary>
    /// Each colour slot is filled only when the shader exposes that property and otherwise stays
    /// null. A null material gives an empty key and two null colours.
    /// </summary>
    static VisualMaterial Paint(Material material) => new VisualMaterial {
        key = MaterialKey(material),
        color = material && material.HasProperty("_Color") ? ColorValues(material.GetColor("_Color")) : null,
        baseColor = material && material.HasProperty("_BaseColor") ? ColorValues(material.GetColor("_BaseColor")) : null
    };

    /// <summary>
    /// For each actor, the text collects its instance id, every override clip pair, and, for each
    /// mesh or skinned renderer, its name, mesh key, enabled flag, active state and the JSON of
    /// each material's Paint record. The result is the Base64 of the SHA-256 of that text, which is
    /// always 44 characters. Inactive children are included, so toggling one changes the result.
    /// </summary>
    internal static string Signature(IReadOnlyList<Component> actors)
    {
        var text = new StringBuilder();
        foreach (var actor in actors)
        {
            text.Append(actor.GetInstanceID()).Append('|');
            var animator = actor.GetComponentInChildren<Animator>();
            if (animator && animator.runtimeAnimatorController is AnimatorOverrideController overrides)
            {
                var values = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                overrides.GetOverrides(values);
                foreach (var value in values)
                    text.Append(value.Key ? value.Key.name : "").Append(value.Value ? value.Value.name : "");
            }
            foreach (var renderer in actor.GetComponentsInChildren<Renderer>(true))
            {
                // Other renderer kinds are ignored here, the same as in CaptureActor.
                if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
                var mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                text.Append(renderer.name).Append(MeshKey(mesh)).Append(renderer.enabled).Append(renderer.gameObject.activeInHierarchy);
                foreach (var material in ClassMarkerTint.NativeMaterials(renderer))
                    text.Append(JsonUtility.ToJson(Paint(material)));
            }
        }
        using var hash = System.Security.Cryptography.SHA256.Create();
        return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// Actor order is kept, so entry i of the bundle describes actors[i].
    /// </summary>
    internal static VisualBundle Capture(IReadOnlyList<Component> actors) => new()
    {
        actors = actors.Select(CaptureActor).ToArray()
    };

    /// <summary>
    /// GetComponentsInChildren lists the actor's own transform first and each parent before its
    /// children, inactive ones included. Node 0 is therefore the root, and every later node's
    /// parent already has a smaller index, which is what Validate requires.
    /// </summary>
    static VisualModel CaptureActor(Component actor)
    {
        var all = actor.GetComponentsInChildren<Transform>(true);
        // This limit equals the node bound Validate enforces, so a model that passes here is not
        // rejected for size when decoded.
        if (all.Length > 512) throw new InvalidOperationException("Visual hierarchy exceeds prototype limit");
        var index = new Dictionary<Transform, int>();
        for (var i = 0; i < all.Length; i++) index[all[i]] = i;
        var nodes = new VisualNode[all.Length];
        for (var i = 0; i < all.Length; i++)
        {
            var t = all[i]; var r = t.localRotation;
            // The root stores a zero position and its world (lossy) scale; every other node stores
            // local values, and all rotations are local.
            nodes[i] = new VisualNode {
                name = t.name, parent = i == 0 ? -1 : index[t.parent], layer = ClassMarkerTint.NativeLayer(t.gameObject),
                active = t.gameObject.activeSelf, position = i == 0 ? new float[3] : Vec(t.localPosition),
                rotation = new[] { r.x, r.y, r.z, r.w }, scale = Vec(i == 0 ? t.lossyScale : t.localScale)
            };
        }
        var renderers = new List<VisualRenderer>();
        foreach (var renderer in actor.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            var skinned = renderer as SkinnedMeshRenderer;
            var mesh = skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            // Renderers without a mesh are dropped, so the renderer list can be shorter than the
            // actor's renderer list.
            if (!mesh) continue;
            var item = new VisualRenderer {
                node = index[renderer.transform], mesh = MeshKey(mesh), skinned = skinned,
                enabled = renderer.enabled, materials = ClassMarkerTint.NativeMaterials(renderer).Select(Paint).ToArray(),
                bones = Array.Empty<int>(), blendShapes = Array.Empty<float>()
            };
            if (skinned)
            {
                // Bones that are destroyed or outside this hierarchy become -1, and FromAppearance
                // turns -1 into an empty bone slot.
                item.bones = skinned.bones.Select(b => b && index.TryGetValue(b, out var i) ? i : -1).ToArray();
                item.rootBone = skinned.rootBone && index.TryGetValue(skinned.rootBone, out var root) ? root : -1;
                // One weight per blend shape of the shared mesh, in shape index order.
                item.blendShapes = Enumerable.Range(0, mesh.blendShapeCount).Select(skinned.GetBlendShapeWeight).ToArray();
            }
            renderers.Add(item);
        }
        var animator = actor.GetComponentInChildren<Animator>();
        var controller = animator ? animator.runtimeAnimatorController : null;
        var clips = new List<VisualClip>();
        if (controller is AnimatorOverrideController overrides)
        {
            var values = new List<KeyValuePair<AnimationClip, AnimationClip>>();
            overrides.GetOverrides(values);
            // Only fully assigned override pairs are kept. The controller underneath is then recorded
            // instead, so the override is rebuilt from its clip pairs.
            foreach (var value in values) if (value.Key && value.Value) clips.Add(new VisualClip { original = value.Key.name, replacement = value.Value.name });
            controller = overrides.runtimeAnimatorController;
        }
        // Without an Animator, animatorNode stays -1, and controller and avatar become empty
        // strings, which the Resolve methods treat as none.
        return new VisualModel {
            nodes = nodes, renderers = renderers.ToArray(), animatorNode = animator ? index[animator.transform] : -1,
            controller = controller ? controller.name : "", avatar = animator && animator.avatar ? animator.avatar.name : "",
            overrides = clips.ToArray()
        };
    }

    /// <summary>
    /// Encoding applies no checks; validation happens only in Decode.
    /// </summary>
    internal static string Encode(VisualBundle bundle) => PayloadCodec.Encode(bundle);

    internal static VisualBundle Decode(string data)
    {
        var bundle = PayloadCodec.Decode<VisualBundle>(data);
        // Accepts one to five actors, and a null bundle or null actor array raises the same error.
        if (bundle?.actors == null || bundle.actors.Length is < 1 or > 5) throw new IOException("Invalid visual actor count");
        foreach (var model in bundle.actors) Validate(model);
        return bundle;
    }

    /// <summary>
    /// Node arrays may hold 1 to 512 entries and renderer arrays up to 64. Layers must be within
    /// Unity's 0 to 31. Renderer nodes must lie inside the node array, while bones, root bone and
    /// animator node may be -1 or an index inside it.
    /// </summary>
    static void Validate(VisualModel? model)
    {
        if (model?.nodes == null || model.nodes.Length is < 1 or > 512 || model.renderers == null || model.renderers.Length > 64)
            throw new IOException("Invalid visual graph");
        for (var i = 0; i < model.nodes.Length; i++)
        {
            var node = model.nodes[i];
            // Node 0 must have parent -1, and every later node must point to an earlier one. For
            // node 3, parents 0, 1 or 2 pass, but 3 (itself) or 4 (a later node) fail, which rules
            // out cycles.
            if (node == null || (node.parent != -1 && (node.parent < 0 || node.parent >= i)) || (i > 0 && node.parent == -1)
                || node.layer is < 0 or > 31) throw new IOException("Invalid visual parent");
            Values(node.position, 3); Values(node.rotation, 4); Values(node.scale, 3);
        }
        foreach (var renderer in model.renderers)
        {
            if (renderer == null || renderer.node < 0 || renderer.node >= model.nodes.Length || renderer.materials == null
                || renderer.materials.Length > 16 || renderer.bones == null || renderer.bones.Length > 256
                || renderer.rootBone is < -1 || renderer.rootBone >= model.nodes.Length)
                throw new IOException("Invalid renderer");
            foreach (var bone in renderer.bones) if (bone is < -1 || bone >= model.nodes.Length) throw new IOException("Invalid bone");
            foreach (var material in renderer.materials)
            {
                if (material == null) throw new IOException("Invalid material");
                // A null or empty colour array is allowed and means the property was absent; any
                // other length must be exactly 4.
                if (material.color is { Length: not 0 }) Values(material.color, 4);
                if (material.baseColor is { Length: not 0 }) Values(material.baseColor, 4);
            }
        }
        if (model.animatorNode is < -1 || model.animatorNode >= model.nodes.Length) throw new IOException("Invalid animator node");
        if (model.overrides is { Length: > 256 }) throw new IOException("Too many animation overrides");
    }

    /// <summary>
    /// Fails on null, on a wrong length, or when any component is NaN, infinite or larger in
    /// magnitude than 100000.
    /// </summary>
    static void Values(float[]? values, int length)
    {
        if (values == null || values.Length != length || values.Any(v => float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 100000))
            throw new IOException("Invalid visual values");
    }

    /// <summary>
    /// Static caches shared by every avatar built from the current bundle; RefreshAssets rebuilds
    /// them as a whole.
    /// </summary>
    static readonly Dictionary<string, Mesh> meshes = new();
    static readonly Dictionary<string, Material> materials = new();
    static readonly Dictionary<string, RuntimeAnimatorController> controllers = new();
    static readonly Dictionary<string, Avatar> avatars = new();
    static readonly Dictionary<string, AnimationClip> clips = new();

    /// <summary>
    /// Clears the caches, collects the keys the bundle asks for, and then scans every loaded asset
    /// of each type, including assets outside any scene. When several assets share a key, the last
    /// one found wins. Mesh and material request keys pass through AssetIdentity.Key, the same
    /// transform the Resolve methods apply at lookup. Controllers, avatars and clips are matched on
    /// plain names.
    /// </summary>
    internal static void RefreshAssets(VisualBundle required)
    {
        ClearAssets();
        var meshKeys = new HashSet<string>(required.actors.SelectMany(a => a.renderers).Select(r => AssetIdentity.Key(r.mesh)));
        var materialKeys = new HashSet<string>(required.actors.SelectMany(a => a.renderers).SelectMany(r => r.materials).Select(m => AssetIdentity.Key(m.key)));
        var controllerNames = new HashSet<string>(required.actors.Select(a => a.controller));
        var avatarNames = new HashSet<string>(required.actors.Select(a => a.avatar));
        var clipNames = new HashSet<string>(required.actors.SelectMany(a => a.overrides ?? Array.Empty<VisualClip>()).SelectMany(c => new[] { c.original, c.replacement }));
        foreach (var mesh in Resources.FindObjectsOfTypeAll<Mesh>()) if (mesh && meshKeys.Contains(MeshKey(mesh))) meshes[MeshKey(mesh)] = mesh;
        // Reject our own previously materialized paint instead of reusing it as an original source.
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
            if (material && !material.name.StartsWith("FateRemote.", StringComparison.Ordinal) && materialKeys.Contains(MaterialKey(material))) materials[MaterialKey(material)] = material;
        foreach (var controller in Resources.FindObjectsOfTypeAll<RuntimeAnimatorController>()) if (controller && controllerNames.Contains(controller.name)) controllers[controller.name] = controller;
        foreach (var avatar in Resources.FindObjectsOfTypeAll<Avatar>()) if (avatar && avatarNames.Contains(avatar.name)) avatars[avatar.name] = avatar;
        foreach (var clip in Resources.FindObjectsOfTypeAll<AnimationClip>()) if (clip && clipNames.Contains(clip.name)) clips[clip.name] = clip;
    }

    internal static void ClearAssets() { meshes.Clear(); materials.Clear(); controllers.Clear(); avatars.Clear(); clips.Clear(); }
    /// <summary>
    /// A missing or destroyed mesh throws; FromAppearance catches this for each renderer
    /// separately.
    /// </summary>
    internal static Mesh ResolveMesh(string key) => meshes.TryGetValue(AssetIdentity.Key(key), out var mesh) && mesh ? mesh : throw new InvalidOperationException("Mesh asset unavailable: " + key);

    /// <summary>
    /// Returns null for an empty key and throws when the source material is not cached. Otherwise
    /// it returns a new copy with the FateRemote. prefix, which the caller owns and must destroy. A
    /// colour is applied only when four components were sent and the shader has that property.
    /// </summary>
    internal static Material? ResolveMaterial(VisualMaterial spec)
    {
        if (String.IsNullOrEmpty(spec.key)) return null;
        if (!materials.TryGetValue(AssetIdentity.Key(spec.key), out var source) || !source) throw new InvalidOperationException("Material asset unavailable: " + spec.key);
        var material = new Material(source) { name = "FateRemote." + source.name };
        if (spec.color is { Length: 4 } && material.HasProperty("_Color")) material.SetColor("_Color", new Color(spec.color[0], spec.color[1], spec.color[2], spec.color[3]));
        if (spec.baseColor is { Length: 4 } && material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", new Color(spec.baseColor[0], spec.baseColor[1], spec.baseColor[2], spec.baseColor[3]));
        return material;
    }

    /// <summary>
    /// Unlike meshes and materials, a missing controller, avatar or clip resolves to null without
    /// throwing.
    /// </summary>
    internal static RuntimeAnimatorController? ResolveController(string name) => String.IsNullOrEmpty(name) || !controllers.TryGetValue(name, out var value) ? null : value;
    internal static Avatar? ResolveAvatar(string name) => String.IsNullOrEmpty(name) || !avatars.TryGetValue(name, out var value) ? null : value;
    internal static AnimationClip? ResolveClip(string name) => String.IsNullOrEmpty(name) || !clips.TryGetValue(name, out var value) || !value ? null : value;
}
