/*
 * Plain serializable data for one captured appearance. A bundle holds actors, and each actor is a
 * flat node array whose parent fields point to earlier entries. Renderers refer to nodes and bones
 * by index, materials carry text keys and optional colours, and clip overrides are name pairs. The
 * -1 defaults on animatorNode and rootBone mean none.
 */
using System;
using UnityEngine;

namespace FateDiagnostics;

[Serializable]
internal sealed class VisualBundle
{
    public VisualModel[] actors;
}

[Serializable]
internal sealed class VisualModel
{
    public VisualNode[] nodes;
    public VisualRenderer[] renderers;
    public int animatorNode = -1;
    public string controller;
    public string avatar;
    public VisualClip[] overrides;
}

[Serializable]
internal sealed class VisualNode
{
    public string name;
    public int parent;
    public int layer;
    public bool active;
    public float[] position;
    public float[] rotation;
    public float[] scale;
}

[Serializable]
internal sealed class VisualRenderer
{
    public int node;
    public bool skinned;
    public bool enabled;
    public string mesh;
    public int[] bones;
    public int rootBone = -1;
    public VisualMaterial[] materials;
    public float[] blendShapes;
}

[Serializable]
internal sealed class VisualMaterial
{
    public string key;
    public float[] color;
    public float[] baseColor;
}

[Serializable]
internal sealed class VisualClip
{
    public string original;
    public string replacement;
}
