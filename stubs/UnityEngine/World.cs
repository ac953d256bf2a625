// Stand-in for the Unity engine's physics, navigation and particles (UnityEngine, UnityEngine.AI). Plain
// holders and no-ops: nothing collides or emits, and there is no navigation mesh.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Settings holders for colliders, rigidbodies and particles; none of them acts on the scene.
    /// </summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class CapsuleCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2;
        public Vector3 center { get; set; }
    }

    public class Rigidbody : Component { }

    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }

    public sealed class ParticleSystem : Component
    {
        bool loop = true, collides, triggers;
        ParticleSystemStopAction stop;
        public uint randomSeed { get; set; }
        public MainModule main => new(this);
        public CollisionModule collision => new(this);
        public TriggerModule trigger => new(this);

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) => this.s = s;
            public bool loop { get => s.loop; set => s.loop = value; }
            public ParticleSystemStopAction stopAction { get => s.stop; set => s.stop = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.collides; set => s.collides = value; }
        }
        public struct TriggerModule
        {
            readonly ParticleSystem s;
            internal TriggerModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.triggers; set => s.triggers = value; }
        }
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            return false;
        }
        /// <summary>
        /// The path is left as it came, so a fresh NavMeshPath stays PathInvalid with no corners;
        /// Unity fills it from baked navigation data.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path) => false;
    }
}
