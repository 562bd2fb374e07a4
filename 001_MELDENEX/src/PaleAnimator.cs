/*
 * Blends four animation clips (idle, walk, run, attack) for one Pale body through a Playables
 * graph and updates the mixer weights every frame. SetupClips must run first: it builds the graph,
 * wires each clip into its mixer slot and starts on full idle. Drive hands in callbacks for speed
 * and state, which Update polls once per frame. TriggerLunge restarts the attack clip and opens a
 * timed window in which the attack weight aims at one. Each weight eases toward its target, and
 * OnDestroy tears the graph down.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace MELDENEX
{
    /// <summary>
    /// A bought Pale rig, clip-driven like PlayerAnimator: idle, walk, run and attack players in a
    /// mixer whose weights follow the body's speed and state. The graph dies with the component.
    /// </summary>
    public class PaleAnimator : MonoBehaviour
    {
        /// <summary>
        /// Mixer slot indices; Attack also bounds the loops over the non-attack slots, so it must
        /// stay the last slot.
        /// </summary>
        const int Idle = 0, Walk = 1, Run = 2, Attack = 3, ClipCount = 4;

        PlayableGraph _graph;
        AnimationMixerPlayable _mixer;
        readonly AnimationClipPlayable[] _clips = new AnimationClipPlayable[ClipCount];
        /// <summary>
        /// _w holds the weights now applied and _target the weights they ease toward.
        /// </summary>
        readonly float[] _w = new float[ClipCount];
        readonly float[] _target = new float[ClipCount];
        Func<float> _speed;
        Func<PaleAnimState> _state;
        /// <summary>
        /// _attackLen is the attack window in real seconds at the clip's playback rate, and
        /// _attackLeft counts that window down.
        /// </summary>
        float _attackLen = 1f, _attackLeft;
        PaleAnimState _last;

        /// <summary>
        /// Returns false without building a graph when there is no walk clip, so the IsValid checks
        /// make Update and TriggerLunge do nothing.
        /// </summary>
        public bool SetupClips(Animator animator, CharacterBody body, PaleVariant variant)
        {
            var walk = body.Clip("pale_walk");
            if (walk == null)
            {
                Debug.LogWarning("[PaleAnimator] " + body.Model + ": no pale_walk clip - the rig stands still");
                return false;
            }
            // Missing clips fall back: idle and run to walk, attack to idle, so attack can end up
            // as the walk clip.
            var idle = body.Clip("pale_idle") ?? walk;
            var run = body.Clip("pale_run") ?? walk;
            var attack = body.Clip("pale_attack") ?? idle;
            // A 1.2 s clip played at speed 2 gives a 0.6 s window; the 0.05 floor keeps a tiny
            // clip from giving an empty window.
            _attackLen = Mathf.Max(0.05f, attack.length / GameConfig.PaleAttackClipSpeed);

            _graph = PlayableGraph.Create("PaleClips");
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            var output = AnimationPlayableOutput.Create(_graph, "Pale", animator);
            _mixer = AnimationMixerPlayable.Create(_graph, ClipCount);
            output.SetSourcePlayable(_mixer);
            Connect(Idle, idle);
            Connect(Walk, walk);
            Connect(Run, run);
            Connect(Attack, attack);
            // The Withered drag their feet: their whole clip set runs slower.
            float rate = variant == PaleVariant.Withered ? GameConfig.WitheredSpeedMult : 1f;
            // Only slots 0 to 2 take the variant rate; attack gets its own speed below.
            for (int i = 0; i < Attack; i++) _clips[i].SetSpeed(rate);
            _clips[Attack].SetSpeed(GameConfig.PaleAttackClipSpeed);
            // The attack clip waits paused until a lunge starts it.
            _clips[Attack].Pause();
            _w[Idle] = 1f;
            for (int i = 0; i < ClipCount; i++) _mixer.SetInputWeight(i, _w[i]);
            _graph.Play();
            return true;
        }

        void Connect(int slot, AnimationClip clip)
        {
            var p = AnimationClipPlayable.Create(_graph, clip);
            _graph.Connect(p, 0, _mixer, slot);
            _clips[slot] = p;
        }

        public void Drive(Func<float> speed, Func<PaleAnimState> state)
        {
            _speed = speed;
            _state = state;
        }

        /// <summary>Plays the attack clip once from its start.</summary>
        public void TriggerLunge()
        {
            if (!_graph.IsValid()) return;
            _clips[Attack].SetTime(0);
            _clips[Attack].Play();
            _attackLeft = _attackLen;
        }

        void OnDestroy()
        {
            if (_graph.IsValid()) _graph.Destroy();
        }

        void Update()
        {
            if (!_graph.IsValid()) return;
            float dt = Time.deltaTime;
            float speed = _speed != null ? Mathf.Max(0f, _speed()) : 0f;
            var st = _state != null ? _state() : PaleAnimState.Idle;
            // Entering Attack starts a swing, for a body driven straight from its Pale too.
            if (st == PaleAnimState.Attack && _last != PaleAnimState.Attack) TriggerLunge();
            _last = st;
            if (_attackLeft > 0f) _attackLeft -= dt;
            else _clips[Attack].Pause();

            // Walk below the run blend speed, run above it; the dead hold the idle pose.
            float move = st == PaleAnimState.Dead ? 0f : Mathf.Clamp01(speed / GameConfig.PaleWalkClipRefSpeed);
            // Run rises over a 0.6 m/s band: if the blend speed were 2.5, a speed of 2.8 gives
            // 0.5.
            float run = Mathf.Clamp01((speed - GameConfig.PaleRunBlendSpeed) / 0.6f);
            float act = _attackLeft > 0f ? 1f : 0f;
            // The four targets sum to one: move 1, run 0.5, no attack gives idle 0, walk 0.5, run
            // 0.5, attack 0.
            _target[Idle] = (1f - move) * (1f - act);
            _target[Walk] = move * (1f - run) * (1f - act);
            _target[Run] = move * run * (1f - act);
            _target[Attack] = act;
            // Frame-rate independent easing: when dt equals the blend time, k is about 0.63.
            float k = 1f - Mathf.Exp(-dt / GameConfig.PaleClipBlendSeconds);
            for (int i = 0; i < ClipCount; i++)
            {
                _w[i] = Mathf.Lerp(_w[i], _target[i], k);
                _mixer.SetInputWeight(i, _w[i]);
            }
        }
    }
}
