/*
 * Holds a character model in a lying pose while it is downed and puts it back afterward. The first
 * Tick for a target captures animator and skeleton state, disables the animator, poses the
 * skeleton and bakes the skinned meshes to measure height and forward offsets, and collects hand
 * or weapon renderers. Each later Tick reposes, offsets and hides them. Restore undoes everything
 * when the target changes or is no longer downed.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;

namespace FateDiagnostics
{
    internal sealed class DownedPose
    {
        private GameObject root;
        private Animator animator;
        private Transform skeleton;
        private AnimationClip clip;
        private readonly Dictionary<Renderer,bool> hidden=new Dictionary<Renderer,bool>();
        private bool enabled; private float speed, groundOffset, forwardOffset;
        private Vector3 position; private Quaternion rotation; private Transform[] bones;
        internal void Tick(GameObject target,bool downed)
        {
            // A new target first restores the old one, so captured state never carries over to
            // another model.
            if(!downed||root!=target) Restore();
            if(!downed||!target) return;
            if(!root)
            {
                root=target; animator=root.GetComponentInChildren<Animator>(); if(!animator) return;
                enabled=animator.enabled; speed=animator.speed;
                clip=animator.runtimeAnimatorController?.animationClips.FirstOrDefault(c=>c && c.name=="Player|Cast");
                var skin=root.GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(s=>s.rootBone); skeleton=skin?.rootBone;
                // With no separate skeleton root, posing is skipped and only renderer hiding
                // applies.
                if(!skeleton||skeleton==root.transform) skeleton=null;
                else
                {
                    while(skeleton.parent&&skeleton.parent!=animator.transform&&skeleton.parent!=root.transform) skeleton=skeleton.parent;
                    bones=skeleton.GetComponentsInChildren<Transform>(true); position=skeleton.localPosition; rotation=skeleton.localRotation;
                    // The animator is disabled so it cannot overwrite the pose, and Sample runs
                    // here so the baked meshes measure the posed body.
                    animator.enabled=false; Sample();
                    float minY=float.PositiveInfinity,maxForward=float.NegativeInfinity,minForward=float.PositiveInfinity;
                    var mesh=new Mesh();
                    foreach(var mr in root.GetComponentsInChildren<SkinnedMeshRenderer>())
                    {
                        mr.BakeMesh(mesh);
                        foreach(var local in mesh.vertices)
                        {
                            var world=mr.transform.TransformPoint(local);
                            minY=Mathf.Min(minY,world.y);
                            var relative=world-root.transform.position;
                            float f=Vector3.Dot(relative,root.transform.forward);
                            maxForward=Mathf.Max(maxForward,f); minForward=Mathf.Min(minForward,f);
                        }
                    }
                    UnityEngine.Object.Destroy(mesh);
                    // Lifts the body so its lowest vertex sits 0.04 above the root: root y 0 and
                    // lowest vertex -0.3 give 0.34.
                    groundOffset=float.IsInfinity(minY)?-0.65f:(root.transform.position.y+0.04f-minY);
                    // Midpoint of the forward extent: vertices from -0.2 to 1.0 give 0.4, and Tick
                    // moves the skeleton by twice that.
                    forwardOffset=float.IsInfinity(maxForward)?0:((maxForward+minForward)*0.5f);
                }
                foreach(var renderer in root.GetComponentsInChildren<Renderer>(true)) if(!(renderer is SkinnedMeshRenderer))
                {
                    Transform t=renderer.transform;
                    while(t&&t!=root.transform)
                    {
                        // A name match on the renderer's transform or any ancestor up to the root
                        // records its enabled state for Restore.
                        if(t.name.IndexOf("hand",StringComparison.OrdinalIgnoreCase)>=0||t.name.IndexOf("weapon",StringComparison.OrdinalIgnoreCase)>=0)
                        { hidden[renderer]=renderer.enabled; break; }
                        t=t.parent;
                    }
                }
            }
            // Sample resets the skeleton to its captured local pose first, so the offset added
            // next does not build up across ticks.
            Sample();
            if(skeleton) skeleton.position+=Vector3.up*groundOffset+root.transform.forward*(forwardOffset*2f);
            // Destroyed renderers are skipped.
            foreach(var renderer in hidden.Keys) if(renderer) renderer.enabled=false;
        }
        private void Sample()
        {
            if(!skeleton) return;
            skeleton.localPosition=position; skeleton.localRotation=rotation;
            if(clip)
            {
                // Sampling the clip can move the root; saving and rewriting its position, rotation
                // and scale leaves only the bones posed.
                var p=root.transform.position; var r=root.transform.rotation; var s=root.transform.localScale;
                clip.SampleAnimation(animator.gameObject,Mathf.Max(0,clip.length-0.025f));
                root.transform.SetPositionAndRotation(p,r); root.transform.localScale=s;
            }
            // Pre-multiplying applies the 90 degree tilt in the parent's frame.
            skeleton.localRotation=Quaternion.Euler(90,0,0)*skeleton.localRotation;
            foreach(var side in new[]{"_L_","_R_"})
            {
                Aim(side+"UpperArm",side+"ForeArm",Vector3.down+root.transform.forward*0.18f);
                Aim(side+"ForeArm",side+"Hand",Vector3.down+root.transform.forward*0.25f);
                Aim(side+"Thigh",side+"Calf",Vector3.down+root.transform.forward*0.12f);
                // Calves point backward, so the lower legs fold behind the knees.
                Aim(side+"Calf",side+"Foot",-root.transform.forward);
            }
        }
        private void Aim(string from,string to,Vector3 direction)
        {
            var fromBone=bones.FirstOrDefault(b=>b.name.EndsWith(from,StringComparison.OrdinalIgnoreCase));
            var toBone=bones.FirstOrDefault(b=>b.name.EndsWith(to,StringComparison.OrdinalIgnoreCase));
            // Turns fromBone so the vector to its child matches direction; skipped when a bone is
            // missing or they are under 0.001 units apart.
            if(fromBone&&toBone&&(toBone.position-fromBone.position).sqrMagnitude>0.000001f) fromBone.rotation=Quaternion.FromToRotation(toBone.position-fromBone.position,direction.normalized)*fromBone.rotation;
        }
        internal void Restore()
        {
            if(skeleton) { skeleton.localPosition=position; skeleton.localRotation=rotation; }
            foreach(var pair in hidden) if(pair.Key) pair.Key.enabled=pair.Value;
            hidden.Clear();
            // Rebind and Update(0) make a re-enabled animator evaluate its pose at once.
            if(animator) { animator.enabled=enabled; animator.speed=speed; if(enabled) { animator.Rebind(); animator.Update(0); } }
            // Clearing root makes the next downed Tick capture fresh state.
            root=null; animator=null; skeleton=null; clip=null; groundOffset=0; forwardOffset=0;
        }
    }
}
