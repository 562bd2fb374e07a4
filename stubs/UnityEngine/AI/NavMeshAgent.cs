// Stand-in for the Unity engine (UnityEngine.dll): NavMeshAgent, which walks straight to its
// destination at its speed each frame, stops within stoppingDistance and turns toward its motion.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        static readonly List<NavMeshAgent> Live = new List<NavMeshAgent>();
        static bool _hooked;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public bool isStopped { get; set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public Vector3 velocity => _vel;

        private bool _hasPath;
        private Vector3 _dest, _vel;

        internal override void OnEngineAttach()
        {
            Live.Add(this);
            if (_hooked) return;
            _hooked = true;
            EngineLoop.EarlyUpdate += () => { float dt = Time.deltaTime; foreach (var a in Live.ToArray()) if (a != null) a.Tick(dt); };
        }
        internal override void OnEngineDetach() => Live.Remove(this);

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _dest = target; _hasPath = true;
            return true;
        }
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            _hasPath = false; _vel = Vector3.zero;
            return true;
        }
        /// <summary>
        /// Applies the offset unchecked; Unity's Move keeps the agent on the NavMesh.
        /// </summary>
        public void Move(Vector3 offset) => transform.position += offset;

        private void Tick(float dt)
        {
            _vel = Vector3.zero;
            if (!isOnNavMesh || !_hasPath || isStopped || dt <= 0f) return;
            Vector3 pos = transform.position, to = _dest - pos;
            float dist = to.magnitude;
            if (dist <= stoppingDistance || dist < 1e-4f) return;
            Vector3 dir = to / dist;
            // Moves in a straight line at full speed, with no acceleration or braking, and ignores
            // obstacles, unlike Unity's agent, which follows a computed NavMesh path.
            float step = Math.Min(speed * dt, dist - stoppingDistance * 0.99f);
            _vel = dir * (step / dt);
            transform.position = pos + dir * step;
            if (dir.x != 0f || dir.z != 0f)
            {
                float cur = transform.eulerAngles.y, want = (float)(Math.Atan2(dir.x, dir.z) * 180.0 / Math.PI);
                float turn = angularSpeed * dt;
                transform.rotation = Quaternion.Euler(0f, cur + Mathf.Clamp(Mathf.DeltaAngle(cur, want), -turn, turn), 0f);
            }
        }
    }
}
