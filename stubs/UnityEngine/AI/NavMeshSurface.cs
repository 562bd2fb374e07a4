// Stand-in for the Unity engine's AI Navigation package (Unity.AI.Navigation): NavMeshSurface, whose
// builds finish at once and change nothing (the stand-in's NavMesh covers every point).
using UnityEngine;
using UnityEngine.AI;

namespace Unity.AI.Navigation
{
    public enum CollectObjects { All, Volume, Children, MarkedWithModifier }

    public class NavMeshSurface : MonoBehaviour
    {
        public CollectObjects collectObjects { get; set; }
        public NavMeshCollectGeometry useGeometry { get; set; }
        public LayerMask layerMask { get; set; } = ~0;
        public NavMeshData navMeshData { get; set; }

        public void BuildNavMesh() => navMeshData = new NavMeshData();
        public AsyncOperation UpdateNavMesh(NavMeshData data)
        {
            navMeshData = data ?? new NavMeshData();
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
