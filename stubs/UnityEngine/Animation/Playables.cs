// Stand-in for the Unity engine (UnityEngine.dll): Playables and animation playables (data holders: graphs, connections, weights, times and speeds are kept; nothing is evaluated).
using System;
using UnityEngine.Playables;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock = 0, GameTime = 1, UnscaledGameTime = 2, Manual = 3 }

    internal sealed class GraphData { public string name; public bool alive = true, playing; public DirectorUpdateMode mode = DirectorUpdateMode.GameTime; }
    internal sealed class PlayableNode
    {
        public PlayableNode[] inputs;
        public float[] weights;
        public double time, speed = 1;
        public bool playing = true;
        public AnimationClip clip;
        public PlayableNode(int inputCount) { inputs = new PlayableNode[inputCount]; weights = new float[inputCount]; }
    }

    public struct PlayableHandle { internal PlayableNode node; }
    public interface IPlayable { PlayableHandle GetHandle(); }

    public struct PlayableGraph
    {
        internal GraphData g;
        public static PlayableGraph Create(string name) => new PlayableGraph { g = new GraphData { name = name } };
        public bool IsValid() => g != null && g.alive;
        public void Play() { if (IsValid()) g.playing = true; }
        public void Destroy() { if (g != null) g.alive = false; }
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => g.mode = mode;
        internal PlayableHandle NewNode(int inputCount)
        {
            if (!IsValid()) throw new ArgumentException("The PlayableGraph is invalid");
            return new PlayableHandle { node = new PlayableNode(inputCount) };
        }
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
        {
            var d = destination.GetHandle().node;
            if (d == null || destinationInputPort < 0 || destinationInputPort >= d.inputs.Length) return false;
            d.inputs[destinationInputPort] = source.GetHandle().node;
            return true;
        }
    }

    public static class PlayableExtensions
    {
        public static void SetInputWeight<U>(this U p, int inputIndex, float weight) where U : struct, IPlayable => p.GetHandle().node.weights[inputIndex] = weight;
        public static float GetInputWeight<U>(this U p, int inputIndex) where U : struct, IPlayable => p.GetHandle().node.weights[inputIndex];
        public static void SetTime<U>(this U p, double value) where U : struct, IPlayable => p.GetHandle().node.time = value;
        public static void SetSpeed<U>(this U p, double value) where U : struct, IPlayable => p.GetHandle().node.speed = value;
        public static void Play<U>(this U p) where U : struct, IPlayable => p.GetHandle().node.playing = true;
        public static void Pause<U>(this U p) where U : struct, IPlayable => p.GetHandle().node.playing = false;
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle h;
        public PlayableHandle GetHandle() => h;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) { var n = graph.NewNode(0); n.node.clip = clip; return new AnimationClipPlayable { h = n }; }
        public AnimationClip GetAnimationClip() => h.node.clip;
        /// <summary>
        /// Both IK setters ignore their value in this stub; Unity's clip playable stores them.
        /// </summary>
        public void SetApplyFootIK(bool value) { }
        public void SetApplyPlayableIK(bool value) { }
    }

    public struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle h;
        public PlayableHandle GetHandle() => h;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { h = graph.NewNode(inputCount) };
    }

    public struct AnimationLayerMixerPlayable : IPlayable
    {
        PlayableHandle h;
        public PlayableHandle GetHandle() => h;
        public static AnimationLayerMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationLayerMixerPlayable { h = graph.NewNode(inputCount) };
        /// <summary>
        /// Both only check the index here; the mask and the additive flag are not applied, unlike
        /// Unity.
        /// </summary>
        public void SetLayerMaskFromAvatarMask(uint layerIndex, AvatarMask mask) { if (layerIndex >= h.node.inputs.Length) throw new ArgumentOutOfRangeException(nameof(layerIndex)); }
        public void SetLayerAdditive(uint layerIndex, bool value) { if (layerIndex >= h.node.inputs.Length) throw new ArgumentOutOfRangeException(nameof(layerIndex)); }
    }

    public struct AnimationPlayableOutput
    {
        /// <summary>
        /// Returns an empty output bound to no Animator, and SetSourcePlayable discards its input;
        /// Unity's output sends the graph's result to the target Animator.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => default;
        public void SetSourcePlayable<U>(U value) where U : struct, IPlayable { }
    }
}
