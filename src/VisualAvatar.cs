using System;
using System.Collections.Generic;
using UnityEngine;

namespace FateDiagnostics;

internal sealed class VisualAvatar : IDisposable
{
    /// <summary>
    /// IsAlive requires both root and source to still exist.
    /// </summary>
    private GameObject? root;
    private GameObject? source;
    /// <summary>
    /// Endpoints of the demo walk; for a remote avatar both are set to the source position.
    /// </summary>
    private Vector3 start, end;
    private Animator? animator;
    /// <summary>
    /// Snapshot of the animator's parameters, taken after Rebind, that ApplyPose and Animate search
    /// for matching hashes and names.
    /// </summary>
    private AnimatorControllerParameter[] animationParameters = Array.Empty<AnimatorControllerParameter>();
    private AnimatorOverrideController? ownedController;
    /// <summary>
    /// Holds only copies made by ResolveMaterial. The shared materials Create reuses from a live
    /// source are not added, so Dispose leaves them alone.
    /// </summary>
    private readonly List<Material> ownedMaterials = new List<Material>();
    private readonly ClassMarkerTint classMarker = new ClassMarkerTint();
    private readonly DownedPose downedPose = new DownedPose();
    private float elapsed;
    /// <summary>
    /// False until the first TickRemote, so that first update snaps to the target instead of
    /// blending from the spawn point.
    /// </summary>
    private bool remotePositionSet;
    /// <summary>
    /// While true, ApplyPose returns without touching the animator.
    /// </summary>
    private bool downed;

    /// <summary>
    /// Stores the flag for ApplyPose and passes it, with root, to DownedPose.Tick, even when root
    /// is null.
    /// </summary>
    internal void SetDowned(bool value)
    {
        downed = value;
        downedPose.Tick(root, value);
    }

    internal void SetClass(int choice, bool selected = false, bool incapacitated = false)
    {
        // Does nothing until a root exists; the fourth argument is always false here.
        if (root) classMarker.Tick(root.transform, choice, selected, false, incapacitated);
    }

    /// <summary>
    /// Set when FromAppearance could not resolve a mesh or material; the avatar is still returned,
    /// minus those parts.
    /// </summary>
    internal bool MissingAssets { get; private set; }
    internal bool IsAlive => root && source;

    /// <summary>
    /// Checks only active, enabled mesh and skinned renderers against their axis-aligned world
    /// bounds. Each box is grown by 0.15 on every axis, which is 0.075 per face. The result is the
    /// nearest hit distance, or null when nothing is hit or the avatar is inactive.
    /// </summary>
    internal float? PickDistance(Ray ray)
    {
        if (!root || !root.activeInHierarchy) return null;
        var nearest = float.PositiveInfinity;
        var renderers = root.GetComponentsInChildren<Renderer>();
        for (var i = 0; i < renderers.Length; i++)
        {
            if (!renderers[i].enabled || renderers[i] is not MeshRenderer and not SkinnedMeshRenderer) continue;
            var bounds = renderers[i].bounds;
            bounds.Expand(0.15f);
            if (bounds.IntersectRay(ray, out var distance)) nearest = Mathf.Min(nearest, distance);
        }
        return float.IsPositiveInfinity(nearest) ? null : nearest;
    }

    /// <summary>
    /// Nodes are created in array order, which relies on each parent index being smaller than the
    /// child's index, so transforms[node.parent] already exists. The root stays inactive while
    /// renderers and the animator are added and is activated only at the end.
    /// </summary>
    internal static VisualAvatar FromAppearance(VisualModel model, GameObject owner)
    {
        var avatar = new VisualAvatar { source = owner };
        try
        {
            if (model.nodes == null || model.nodes.Length == 0) throw new InvalidOperationException("Visual data has no nodes");
            var transforms = new Transform[model.nodes.Length];
            for (var index = 0; index < transforms.Length; index++)
            {
                var node = model.nodes[index];
                if (index > 0) CheckIndex(node.parent, index, "parent");
                var gameObject = new GameObject(node.name) { layer = node.layer };
                // The root gets no parent, and its own active flag is ignored; it stays hidden
                // until construction finishes.
                if (index == 0) { avatar.root = gameObject; gameObject.SetActive(false); }
                else
                {
                    gameObject.transform.SetParent(transforms[node.parent], false);
                    gameObject.SetActive(node.active);
                }
                transforms[index] = gameObject.transform;
                // Indexing assumes three- and four-element arrays, which Validate guarantees for
                // decoded data.
                transforms[index].localPosition = new Vector3(node.position[0], node.position[1], node.position[2]);
                transforms[index].localRotation = new Quaternion(node.rotation[0], node.rotation[1], node.rotation[2], node.rotation[3]);
                transforms[index].localScale = new Vector3(node.scale[0], node.scale[1], node.scale[2]);
            }
            foreach (var item in model.renderers)
            {
                // Disabled renderers are not rebuilt at all.
                if (!item.enabled) continue;
                CheckIndex(item.node, transforms.Length, "renderer node");
                var visible = true;
                // Walks up the parent chain to, but not including, node 0, and any inactive node
                // on the way hides the renderer. For node 5 with the chain 5, 3, 1, 0, nodes 5, 3
                // and 1 are checked. The loop ends because every parent index is smaller than its
                // child's.
                for (var node = item.node; node > 0; node = model.nodes[node].parent)
                    if (!model.nodes[node].active) { visible = false; break; }
                if (!visible) continue;
                Mesh mesh;
                // A missing mesh skips only this renderer and sets MissingAssets instead of
                // failing the whole avatar.
                try { mesh = VisualAppearance.ResolveMesh(item.mesh); }
                catch (InvalidOperationException)
                {
                    avatar.MissingAssets = true;
                    Debug.LogWarning("FATE remote visual missing mesh (keeping other parts): " + item.mesh);
                    continue;
                }
                var target = transforms[item.node].gameObject;
                Renderer renderer;
                if (item.skinned)
                {
                    var skinned = target.AddComponent<SkinnedMeshRenderer>();
                    skinned.sharedMesh = mesh;
                    var bones = new Transform[item.bones.Length];
                    for (var boneIndex = 0; boneIndex < bones.Length; boneIndex++)
                    {
                        // A negative index leaves that bone slot null.
                        if (item.bones[boneIndex] >= 0) CheckIndex(item.bones[boneIndex], transforms.Length, "bone");
                        bones[boneIndex] = item.bones[boneIndex] < 0 ? null : transforms[item.bones[boneIndex]];
                    }
                    skinned.bones = bones;
                    if (item.rootBone >= 0)
                    {
                        CheckIndex(item.rootBone, transforms.Length, "root bone");
                        skinned.rootBone = transforms[item.rootBone];
                    }
                    // Bounds come from the mesh rather than the captured renderer.
                    // updateWhenOffscreen makes Unity recompute them every frame, so the copy is
                    // not culled on stale bounds.
                    skinned.localBounds = mesh.bounds;
                    skinned.updateWhenOffscreen = true;
                    // Only the overlap is applied: with 10 sent weights and a mesh that has 8
                    // shapes, shapes 0 to 7 are set and the rest are ignored.
                    if (item.blendShapes != null)
                        for (var shape = 0; shape < Math.Min(item.blendShapes.Length, mesh.blendShapeCount); shape++)
                            skinned.SetBlendShapeWeight(shape, item.blendShapes[shape]);
                    renderer = skinned;
                }
                else
                {
                    target.AddComponent<MeshFilter>().sharedMesh = mesh;
                    renderer = target.AddComponent<MeshRenderer>();
                }
                var materials = new Material[item.materials.Length];
                for (var index = 0; index < materials.Length; index++)
                {
                    // A missing material leaves a null slot and sets MissingAssets, but the
                    // renderer itself is kept.
                    try { materials[index] = VisualAppearance.ResolveMaterial(item.materials[index]); }
                    catch (InvalidOperationException) { avatar.MissingAssets = true; Debug.LogWarning("FATE remote visual missing material (keeping other parts): " + item.materials[index].key); }
                    if (materials[index]) avatar.ownedMaterials.Add(materials[index]);
                }
                renderer.sharedMaterials = materials;
                renderer.enabled = item.enabled;
            }
            if (model.animatorNode >= 0)
            {
                CheckIndex(model.animatorNode, transforms.Length, "animator node");
                var controller = VisualAppearance.ResolveController(model.controller);
                // Without a resolvable controller, no Animator is added, and the avatar keeps its
                // captured pose.
                if (controller)
                {
                    if (model.overrides != null && model.overrides.Length > 0)
                    {
                        // A fresh override controller wraps the base controller, and each of its
                        // slots is matched by original clip name against the received pairs. The
                        // first name match decides; if its replacement cannot be resolved, the
                        // slot keeps its original clip.
                        avatar.ownedController = new AnimatorOverrideController(controller);
                        var overrides = new List<KeyValuePair<AnimationClip, AnimationClip>>();
                        avatar.ownedController.GetOverrides(overrides);
                        for (var index = 0; index < overrides.Count; index++)
                            foreach (var item in model.overrides)
                                if (overrides[index].Key && overrides[index].Key.name == item.original)
                                {
                                    var replacement = VisualAppearance.ResolveClip(item.replacement);
                                    if (!replacement) break;
                                    overrides[index] = new KeyValuePair<AnimationClip, AnimationClip>(overrides[index].Key, replacement);
                                    break;
                                }
                        // The whole list is applied back, including the slots that were left
                        // untouched.
                        avatar.ownedController.ApplyOverrides(overrides);
                        controller = avatar.ownedController;
                    }
                    avatar.animator = transforms[model.animatorNode].gameObject.AddComponent<Animator>();
                    avatar.animator.avatar = VisualAppearance.ResolveAvatar(model.avatar);
                    avatar.animator.runtimeAnimatorController = controller;
                    // Root motion and animation events are turned off, and AlwaysAnimate keeps the
                    // animator updating while the avatar is offscreen.
                    avatar.animator.applyRootMotion = false;
                    avatar.animator.fireEvents = false;
                    avatar.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                }
            }
            avatar.root!.SetActive(true);
            if (avatar.animator)
            {
                // Rebind after activation binds the animator to the finished hierarchy, and
                // Update(0) evaluates the first pose before the parameters are read.
                avatar.animator.Rebind();
                avatar.animator.Update(0f);
                avatar.animationParameters = avatar.animator.parameters;
            }
            return avatar;
        }
        catch
        {
            avatar.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Copies the source hierarchy node for node, then adds copies of the mesh and skinned
    /// renderers, sharing meshes and materials with the source. Creation fails when no renderer is
    /// found, when a skinned renderer's bones or root bone lie outside the source hierarchy, or,
    /// for a local avatar, when no short clear NavMesh walk exists. A remote avatar simply starts
    /// at the source position.
    /// </summary>
    internal static VisualAvatar Create(GameObject source, Action<string> log, bool remote = false)
    {
        VisualAvatar? avatar = new VisualAvatar { source = source };
        try
        {
            avatar.root = new GameObject("FateDiagnostics.VisualAvatar");
            avatar.root.SetActive(false);
            avatar.root.layer = ClassMarkerTint.NativeLayer(source);
            // The root has no parent, so it takes the source's world scale and rotation directly;
            // its position is set once the path is known.
            avatar.root.transform.localScale = source.transform.lossyScale;
            avatar.root.transform.rotation = source.transform.rotation;
            // Maps each source transform to its copy; bones, the root bone and the animator's node
            // are remapped through it.
            var map = new Dictionary<Transform, Transform> { [source.transform] = avatar.root.transform };
            BuildTransforms(source.transform, avatar.root.transform, map);

            var rendererCount = 0;
            foreach (var pair in map)
            {
                var original = pair.Key;
                var copy = pair.Value;
                var filter = original.GetComponent<MeshFilter>();
                var renderer = original.GetComponent<MeshRenderer>();
                if (filter && renderer)
                {
                    copy.gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                    var meshRenderer = copy.gameObject.AddComponent<MeshRenderer>();
                    CopyRenderer(renderer, meshRenderer);
                    rendererCount++;
                }
                var skinned = original.GetComponent<SkinnedMeshRenderer>();
                if (skinned)
                {
                    var target = copy.gameObject.AddComponent<SkinnedMeshRenderer>();
                    target.sharedMesh = skinned.sharedMesh;
                    var originalBones = skinned.bones;
                    var bones = new Transform[originalBones.Length];
                    for (var boneIndex = 0; boneIndex < originalBones.Length; boneIndex++)
                        if (originalBones[boneIndex] && !map.TryGetValue(originalBones[boneIndex], out bones[boneIndex]))
                            throw new InvalidOperationException("Skeleton references a bone outside the player hierarchy");
                    target.bones = bones;
                    if (skinned.rootBone)
                    {
                        if (!map.TryGetValue(skinned.rootBone, out var root)) throw new InvalidOperationException("Skeleton root is outside player hierarchy");
                        target.rootBone = root;
                    }
                    target.localBounds = skinned.localBounds;
                    target.updateWhenOffscreen = true;
                    // Weights are copied one shape at a time from the source renderer.
                    if (skinned.sharedMesh)
                        for (var blendShape = 0; blendShape < skinned.sharedMesh.blendShapeCount; blendShape++)
                            target.SetBlendShapeWeight(blendShape, skinned.GetBlendShapeWeight(blendShape));
                    CopyRenderer(skinned, target);
                    rendererCount++;
                }
            }
            if (rendererCount == 0) throw new InvalidOperationException("No character meshes were found");

            var animator = source.GetComponentInChildren<Animator>();
            if (animator && animator.runtimeAnimatorController)
            {
                // The Animator goes on the copy of the node that holds the source's first
                // Animator, and it reuses the source's avatar and controller directly.
                avatar.animator = map[animator.transform].gameObject.AddComponent<Animator>();
                avatar.animator.avatar = animator.avatar;
                avatar.animator.runtimeAnimatorController = animator.runtimeAnimatorController;
                avatar.animator.applyRootMotion = false;
                avatar.animator.fireEvents = false;
                avatar.animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            if (remote)
            {
                avatar.end = avatar.start = source.transform.position;
            }
            else
            {
            // The start is sampled within 3 units of a point 2 units to the source's right. The
            // end is sampled within 2 units of a point 2 units ahead of the start, along the
            // source's forward axis.
            if (!UnityEngine.AI.NavMesh.SamplePosition(source.transform.position + source.transform.right * 2f, out var navigationHit, 3f, UnityEngine.AI.NavMesh.AllAreas))
                throw new InvalidOperationException("No nearby navigable spawn position");
            avatar.start = navigationHit.position;
            if (!UnityEngine.AI.NavMesh.SamplePosition(avatar.start + source.transform.forward * 2f, out navigationHit, 2f, UnityEngine.AI.NavMesh.AllAreas))
                throw new InvalidOperationException("No nearby navigable walking destination");
            avatar.end = navigationHit.position;
            // The source's height above its own NavMesh sample, or 0 if no sample is found. A
            // source at y 1.1 over a sample at y 1.0 gives 0.1, which is added to both endpoints.
            var navigationFloorOffset = UnityEngine.AI.NavMesh.SamplePosition(source.transform.position, out var playerFloor, 3f, UnityEngine.AI.NavMesh.AllAreas)
                ? source.transform.position.y - playerFloor.position.y : 0f;
            if (Vector3.Distance(avatar.start, avatar.end) < 0.5f)
                throw new InvalidOperationException("Walking path is too short");
            var navigationPath = new UnityEngine.AI.NavMeshPath();
            // The path must be complete and have at most two corners, which means one straight
            // segment with no turn.
            if (!UnityEngine.AI.NavMesh.CalculatePath(avatar.start, avatar.end, UnityEngine.AI.NavMesh.AllAreas, navigationPath)
                || navigationPath.status != UnityEngine.AI.NavMeshPathStatus.PathComplete || navigationPath.corners.Length > 2)
                throw new InvalidOperationException("Stand in an open area so the short walking path is clear");
            avatar.start.y += navigationFloorOffset;
            avatar.end.y += navigationFloorOffset;
            }
            avatar.root.transform.position = avatar.start;

            // Any component besides these five makes creation fail; the check runs before the root
            // is activated.
            foreach (var component in avatar.root.GetComponentsInChildren<Component>(true))
                if (component is not (Transform or MeshFilter or MeshRenderer or SkinnedMeshRenderer or Animator))
                    throw new InvalidOperationException("Unexpected component on visual avatar");

            avatar.root.SetActive(true);
            if (avatar.animator)
            {
                avatar.animator.Rebind();
                avatar.animator.Update(0f);
                avatar.animationParameters = avatar.animator.parameters;
                var parameters = new List<string>();
                foreach (var parameter in avatar.animator.parameters) parameters.Add(parameter.name + ":" + parameter.type);
                // Logs each parameter as name:type, separated by commas.
                log("AVATAR_ANIMATION parameters=" + string.Join(",", parameters));
            }
            log((remote ? "REMOTE_AVATAR_SPAWNED" : "AVATAR_SPAWNED") + " renderers=" + rendererCount + " transforms=" + map.Count + " source=" + source.GetInstanceID() + " path=" + avatar.start + "->" + avatar.end);
            return avatar;
        }
        catch { avatar.Dispose(); throw; }
    }

    /// <summary>
    /// Accepts 0 through count - 1.
    /// </summary>
    private static void CheckIndex(int index, int count, string what)
    {
        if (index < 0 || index >= count) throw new InvalidOperationException("Visual data has an invalid " + what + " index");
    }

    /// <summary>
    /// Recursive depth-first copy that gives each child's copy the child's name, layer, local
    /// transform values and activeSelf, recording each pair in map.
    /// </summary>
    private static void BuildTransforms(Transform original, Transform copy, Dictionary<Transform, Transform> map)
    {
        for (var index = 0; index < original.childCount; index++)
        {
            var child = original.GetChild(index);
            var copiedChild = new GameObject(child.name);
            copiedChild.layer = ClassMarkerTint.NativeLayer(child.gameObject);
            copiedChild.transform.SetParent(copy, false);
            copiedChild.transform.localPosition = child.localPosition;
            copiedChild.transform.localRotation = child.localRotation;
            copiedChild.transform.localScale = child.localScale;
            copiedChild.SetActive(child.gameObject.activeSelf);
            map.Add(child, copiedChild.transform);
            BuildTransforms(child, copiedChild.transform, map);
        }
    }

    /// <summary>
    /// Materials and the property block come through ClassMarkerTint instead of straight from the
    /// source renderer.
    /// </summary>
    private static void CopyRenderer(Renderer source, Renderer target)
    {
        target.sharedMaterials = ClassMarkerTint.NativeMaterials(source);
        target.enabled = source.enabled;
        target.shadowCastingMode = source.shadowCastingMode;
        target.receiveShadows = source.receiveShadows;
        target.SetPropertyBlock(ClassMarkerTint.NativeProperties(source));
    }

    /// <summary>
    /// The demo walk repeats every 10 seconds: it walks start to end during 0 to 3 s, stands at the
    /// end until 5 s, walks back until 8 s, then stands at the start. At elapsed 13.5 the phase is
    /// 3.5, so the avatar holds at the end with moving false.
    /// </summary>
    internal void Tick()
    {
        if (!IsAlive) return;
        elapsed += Time.deltaTime;
        var phase = elapsed % 10f;
        var moving = phase is < 3f or >= 5f and < 8f;
        var position = phase < 3f ? Vector3.Lerp(start, end, phase / 3f)
            : phase < 5f ? end
            : phase < 8f ? Vector3.Lerp(end, start, (phase - 5f) / 3f)
            : start;
        // Turning is skipped for a near-zero step, so a standing avatar keeps its last heading;
        // LookRotation needs a nonzero direction.
        var facing = position - root!.transform.position;
        facing.y = 0f;
        if (facing.sqrMagnitude > 0.00001f) root.transform.rotation = Quaternion.LookRotation(facing);
        root.transform.position = position;
        Animate(moving);
    }

    internal void SetVisible(bool visible)
    {
        if (root && root.activeSelf != visible) root.SetActive(visible);
    }

    internal void TickRemote(Vector3 position, float yaw, bool moving)
    {
        if (!IsAlive) return;
        SetVisible(true);
        // Frame-rate-independent smoothing: at an unscaled delta of 1/60 s the blend is about
        // 0.26, so roughly a quarter of the remaining gap closes each frame.
        var blend = 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime);
        // The first update, and any jump of more than 10 units, snaps straight to the target.
        root.transform.position = !remotePositionSet || Vector3.Distance(root.transform.position, position) > 10f
            ? position : Vector3.Lerp(root.transform.position, position, blend);
        root.transform.rotation = Quaternion.Slerp(root.transform.rotation, Quaternion.Euler(0f, yaw, 0f), blend);
        remotePositionSet = true;
        Animate(moving);
    }

    /// <summary>
    /// A value is applied only when both its hash and its type match one of the animator's own
    /// parameters; trigger parameters and unmatched values are skipped. Speed is clamped to 0
    /// through 10.
    /// </summary>
    internal void ApplyPose(AnimationPose pose)
    {
        if (!animator || pose == null || downed) return;
        animator.speed = Mathf.Clamp(pose.speed, 0f, 10f);
        foreach (var value in pose.values)
            foreach (var parameter in animationParameters)
            {
                if (parameter.nameHash != value.hash || (int)parameter.type != value.type) continue;
                if (parameter.type == AnimatorControllerParameterType.Float) animator.SetFloat(value.hash, value.value);
                else if (parameter.type == AnimatorControllerParameterType.Int) animator.SetInteger(value.hash, value.integer);
                else if (parameter.type == AnimatorControllerParameterType.Bool) animator.SetBool(value.hash, value.flag);
                break;
            }
        // Pose layer i drives animator layer i, and extra pose layers are ignored. A layer whose
        // hash is 0 or whose state is unknown is left untouched, weight included.
        for (var index = 0; index < Math.Min(pose.layers.Length, animator.layerCount); index++)
        {
            var layer = pose.layers[index];
            if (layer.hash == 0 || !animator.HasState(index, layer.hash)) continue;
            animator.SetLayerWeight(index, Mathf.Clamp01(layer.weight));
            var state = animator.GetCurrentAnimatorStateInfo(index);
            // A different current state cross-fades into the sent state and time over 0.05
            // normalized time. The same state is hard-reset only when it is not transitioning and
            // is more than 0.25 off, for example local 0.9 against a sent 0.5.
            if (state.fullPathHash != layer.hash) animator.CrossFade(layer.hash, 0.05f, index, layer.time);
            else if (!animator.IsInTransition(index) && Math.Abs(state.normalizedTime - layer.time) > 0.25f) animator.Play(layer.hash, index, layer.time);
        }
    }

    /// <summary>
    /// Matches parameters by exact name and type. The listed float speeds get 0.65 while moving and
    /// 0 otherwise, SpeedMove is held at 1, and the listed bools follow moving.
    /// </summary>
    private void Animate(bool moving)
    {
        if (!animator) return;
        foreach (var parameter in animationParameters)
        {
            var name = parameter.name;
            if (parameter.type == AnimatorControllerParameterType.Float
                && (name == "MoveMag" || name == "MoveZ" || name == "Speed" || name == "MoveSpeed" || name == "Forward"))
                animator.SetFloat(parameter.nameHash, moving ? 0.65f : 0f);
            if (parameter.type == AnimatorControllerParameterType.Float && name == "SpeedMove")
                animator.SetFloat(parameter.nameHash, 1f);
            if (parameter.type == AnimatorControllerParameterType.Bool
                && (name == "IsMoving" || name == "Walking" || name == "IsWalking"))
                animator.SetBool(parameter.nameHash, moving);
        }
    }

    /// <summary>
    /// Restores the marker and the downed pose, then deactivates the root before destroying it,
    /// because Destroy takes effect only at the end of the frame. A repeated call finds no root, no
    /// controller and an empty material list, so it destroys nothing more.
    /// </summary>
    public void Dispose()
    {
        downedPose.Restore();
        classMarker.Restore();
        if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
        foreach (var material in ownedMaterials) if (material) UnityEngine.Object.Destroy(material);
        ownedMaterials.Clear();
        if (ownedController) UnityEngine.Object.Destroy(ownedController);
        ownedController = null;
        root = null;
    }
}
