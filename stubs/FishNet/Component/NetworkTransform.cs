// Stand-in for FishNet (FishNet.dll): NetworkTransform — which side drives this object's pose (data only in one process, where all sides share the transform).
using FishNet.Object;

namespace FishNet.Component.Transforming
{
    public class NetworkTransform : NetworkBehaviour
    {
        /// <summary>True: the owning client moves the object and the server follows; false: the server moves it.</summary>
        public bool ClientAuthoritative;
        /// <summary>Whether the server also sends the pose to the owner.</summary>
        public bool SendToOwner = true;
    }
}
