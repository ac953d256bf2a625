using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FateDiagnostics;

/// <summary>
/// Marks a character in its class colour: each of its mesh renderers draws emissive copies of its
/// materials, and its property block carries the glow. The originals stay recorded, so Restore and
/// the Native* reads that appearance capture uses never see the marker. Layers are left as they are.
/// </summary>
internal sealed class ClassMarkerTint
{
    private sealed class Original { internal Material[] materials, marked; internal MaterialPropertyBlock block; }
    private static readonly Dictionary<Renderer, Original> originals = new Dictionary<Renderer, Original>();
    private static readonly Color Highlight = new Color(1f, 1f, .05f);
    private readonly List<Renderer> marked = new List<Renderer>();
    private readonly Dictionary<Material, Material> copies = new Dictionary<Material, Material>();
    private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    private Transform root;

    internal static int NativeLayer(GameObject gameObject) => gameObject.layer;
    internal static Material[] NativeMaterials(Renderer renderer) => originals.TryGetValue(renderer, out var original) ? original.materials : renderer.sharedMaterials;

    internal static MaterialPropertyBlock NativeProperties(Renderer renderer)
    {
        if (originals.TryGetValue(renderer, out var original)) return original.block;
        var properties = new MaterialPropertyBlock();
        renderer.GetPropertyBlock(properties);
        return properties;
    }

    internal void Tick(Transform root, int partyClass, bool selected, bool local, bool downed)
    {
        // With no class and nothing to show, the local player keeps its native look.
        var plain = !root || local && PartyClass.Clamp(partyClass) == 0 && !selected && !downed;
        if (plain || root != this.root) Restore();
        if (plain) return;
        this.root = root;
        var glow = downed ? DownedState.ReviveColour : selected ? Highlight : PartyClass.RingTint(partyClass);
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            originals.TryGetValue(renderer, out var original);
            // A renderer seen for the first time, or whose materials the game has since replaced,
            // is recorded afresh (slots still holding a marked copy keep their source); its
            // property block is still the one recorded first.
            if (original == null || !renderer.sharedMaterials.SequenceEqual(original.marked))
            {
                var properties = original?.block;
                if (properties == null) { properties = new MaterialPropertyBlock(); renderer.GetPropertyBlock(properties); }
                original = originals[renderer] = new Original {
                    materials = renderer.sharedMaterials.Select(m => copies.FirstOrDefault(pair => pair.Value == m).Key ?? m).ToArray(), block = properties };
                original.marked = original.materials.Select(Mark).ToArray();
                renderer.sharedMaterials = original.marked;
                if (!marked.Contains(renderer)) marked.Add(renderer);
            }
            renderer.GetPropertyBlock(block);
            block.SetColor("_EmissionColor", glow * (selected || downed ? .7f : .35f));
            renderer.SetPropertyBlock(block);
        }
    }

    private Material Mark(Material material)
    {
        if (!material) return material;
        if (copies.TryGetValue(material, out var copy) && copy) return copy;
        copy = copies[material] = new Material(material) { name = "FateMarker." + material.name };
        copy.EnableKeyword("_EMISSION");
        return copy;
    }

    internal void Restore()
    {
        foreach (var renderer in marked)
        {
            if (renderer && originals.TryGetValue(renderer, out var original))
            {
                renderer.sharedMaterials = original.materials;
                renderer.SetPropertyBlock(original.block);
            }
            originals.Remove(renderer);
        }
        marked.Clear();
        foreach (var copy in copies.Values) if (copy) Object.Destroy(copy);
        copies.Clear();
        root = null;
    }
}
