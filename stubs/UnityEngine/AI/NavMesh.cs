// Stand-in for the Unity engine (UnityEngine.dll): NavMesh queries (every point is walkable),
// NavMeshObstacle as data, and the navigation enums.
namespace UnityEngine.AI
{
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }
    public enum NavMeshObstacleShape { Capsule, Box }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshData : Object { }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The stand-in's NavMesh covers every point, so the point asked is the answer.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public bool carving { get; set; }
        public bool carveOnlyStationary { get; set; } = true;
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Capsule;
        public Vector3 size { get; set; } = Vector3.one;
    }
}
