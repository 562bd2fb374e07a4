// Stand-in for the Unity engine's AI Navigation package (Unity.AI.Navigation): NavMeshSurface, whose
// builds finish at once and change nothing (the stand-in's NavMesh covers every point).
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All = 0, Volume = 1, Children = 2, MarkedWithModifier = 3 }

    public class NavMeshSurface : MonoBehaviour
    {
        public int agentTypeID { get; set; }
        public CollectObjects collectObjects { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; } = new Vector3(0f, 2f, 0f);
        public LayerMask layerMask { get; set; } = ~0;
        public NavMeshCollectGeometry useGeometry { get; set; }
        public int defaultArea { get; set; }
        public NavMeshData navMeshData { get; set; }

        public void BuildNavMesh() => navMeshData = new NavMeshData();
        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            navMeshData = data ?? new NavMeshData();
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
        public void RemoveData() => navMeshData = null;
    }
}
