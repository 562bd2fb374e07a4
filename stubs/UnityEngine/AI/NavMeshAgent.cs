// Stand-in for the Unity engine (UnityEngine.dll): NavMeshAgent, which walks straight to its
// destination at its speed each frame and turns toward its motion.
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
        public float baseOffset { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool autoRepath { get; set; } = true;
        public bool autoTraverseOffMeshLink { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
        public bool isStopped { get; set; }
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public int avoidancePriority { get; set; } = 50;
        public int areaMask { get; set; } = NavMesh.AllAreas;
        public int agentTypeID { get; set; }

        private bool _hasPath;
        private Vector3 _dest, _vel, _desired, _next;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;
        public bool hasPath => _hasPath;
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 destination { get => _hasPath ? _dest : nextPosition; set => SetDestination(value); }
        public float remainingDistance => _hasPath ? (_dest - nextPosition).magnitude : 0f;
        public Vector3 velocity { get => _vel; set => _vel = value; }
        public Vector3 desiredVelocity => _desired;
        public Vector3 steeringTarget => _hasPath ? _dest : nextPosition;
        public Vector3 nextPosition
        {
            get => updatePosition ? transform.position : _next;
            set { _next = value; if (updatePosition) transform.position = value; }
        }

        internal override void OnEngineAttach()
        {
            _next = transform.position;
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
        public void ResetPath() { _hasPath = false; _desired = Vector3.zero; }
        public bool Warp(Vector3 newPosition)
        {
            _next = newPosition;
            transform.position = newPosition;
            _hasPath = false; _vel = _desired = Vector3.zero;
            return true;
        }
        public void Move(Vector3 offset) => nextPosition = nextPosition + offset;
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) => NavMesh.CalculatePath(nextPosition, targetPosition, areaMask, path);

        private void Tick(float dt)
        {
            _vel = _desired = Vector3.zero;
            if (!isOnNavMesh || !_hasPath || dt <= 0f) return;
            Vector3 pos = nextPosition, to = _dest - pos;
            float dist = to.magnitude;
            if (dist <= stoppingDistance || dist < 1e-4f) return;
            Vector3 dir = to / dist;
            _desired = dir * speed;
            if (isStopped) return;
            float stepLen = Math.Min(speed * dt, dist - stoppingDistance * 0.99f);
            _vel = dir * (stepLen / dt);
            nextPosition = pos + dir * stepLen;
            if (updateRotation && (dir.x != 0f || dir.z != 0f))
            {
                float cur = transform.eulerAngles.y, want = (float)(Math.Atan2(dir.x, dir.z) * 180.0 / Math.PI);
                float delta = Mathf.DeltaAngle(cur, want), turn = angularSpeed * dt;
                transform.rotation = Quaternion.Euler(0f, cur + Mathf.Clamp(delta, -turn, turn), 0f);
            }
        }
    }
}
