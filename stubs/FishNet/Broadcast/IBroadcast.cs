// Stand-in for FishNet (FishNet.dll): IBroadcast, the marker of message structs sent with Broadcast.
namespace FishNet.Broadcast
{
    public interface IBroadcast { }
}
