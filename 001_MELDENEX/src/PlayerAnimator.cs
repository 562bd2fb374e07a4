using System;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace MELDENEX {
    // The LOCAL player's body, clip-driven. It plays the body's player_* clips through a
    // PlayableGraph: explicit clip players and explicit weights, driven by OUR state.
    // The graph is destroyed with this component.
    public class PlayerAnimator : MonoBehaviour {
        public bool HasIdleClip => !_heldIdle;           // real held clip vs slot proxy
        public string IdleClipName { get; private set; } // the body's own idle clip, when there is one
        public bool HasAttackClip => _hasAttackClip;
        public float AttackLeft => _attackLeft;
        public float FpLiftK { get; private set; }
        public float AimPitchApplied { get; private set; }
        public bool? FpLiftOverride { get; set; } // dev preview: asserts/releases the first-person pose in third person

        private const int Idle = 0, Walk = 1, Jog = 2, Run = 3, Attack = 4,
                          ArmedIdle = 5, ArmedWalk = 6, ArmedRun = 7, ClipCount = 8;
        private readonly AnimationClipPlayable[] _clips = new AnimationClipPlayable[ClipCount];
        private readonly float[] _w = new float[ClipCount];
        private readonly float[] _target = new float[ClipCount];
        private int _lastAction = -1;

        private PlayableGraph _graph;
        private AnimationMixerPlayable _mixer;
        private AnimationLayerMixerPlayable _layers;   // locomotion base + hand-grip overlays + shoot layer
        private bool _hasGrip;
        private float _gripR, _gripL;                  // smoothed overlay weights
        private Func<byte> _held;                      // the held item value decides armed clips + hand grip

        private static AvatarMask _maskRight, _maskLeft;      // finger masks; lazily built (no Editor dependency)
        private bool _hasArmedClips;
        private bool _hasShoot;
        private float _armedK;                               // smoothed armed blend 0..1
        private AnimationClipPlayable _shoot;
        private float _shootLeft;
        private float _shootLen;
        private static AvatarMask _maskUpper;
        public const int ShootLayer = 3;

        private bool _heldIdle;          // the body has NO idle clip of its own -
                                         // slot 0 falls back to the walk clip, held still
        private bool _hasAttackClip;     // the body's own attack clip; when absent,
                                         // the code swing runs instead
        private float _attackLeft;       // seconds of clip attack weight remaining
        private Func<float> _speed;      // speed (m/s)
        private Func<byte> _state;       // state byte
        private float _speedSm;          // speed the pose USES
        private float AttackSeconds() {
            // the attack clip from its 0.25 s start offset, at play speed 1.5
            float len = _clips[Attack].GetAnimationClip().length;
            // The attack clip plays from 0.25 s at 1.5x speed, so this returns its real duration.
            // A 1.25 s clip gives (1.25 - 0.25) / 1.5 ≈ 0.67 s. The 0.05 s floor keeps very short
            // clips from giving zero or a negative value.
            return Mathf.Max(0.05f, len - GameConfig.PlayerAttackClipStart) / Mathf.Max(0.1f, GameConfig.PlayerAttackClipSpeed);
        }
        private float _swingT;           // remaining CODE swing, 1 -> 0
        private float _crouchK;          // smoothed forward lean for the crouch state
        private byte _lastByte;
        private bool _owner;

        private bool _actionSeeded;
        private Transform _head, _neck, _spine, _chest, _upperChest,
                          _rUpperArm, _rLowerArm, _rHand, _lHand, _lFoot, _rFoot;
        private Transform _rIndexTip, _rMiddleTip, _lIndexTip, _lMiddleTip;
        private Transform _rIndexProx, _rMiddleProx;   // proximal digit bones
        private float _rOpenReach, _lOpenReach;        // hand->tip reach measured at setup

        public bool IsClipDriven => _graph.IsValid();

        public Transform RightHand => _rHand;
        public Transform RightLowerArm => _rLowerArm;
        public bool IsOwner => _owner;
        public float SmoothedSpeed => _speedSm;
        public bool HeadHidden { get; private set; }   // the local first-person view hides head and neck
        public float IdleWeight => _graph.IsValid() ? _mixer.GetInputWeight(Idle) : 0f;
        public float AttackWeight => _graph.IsValid() ? _mixer.GetInputWeight(Attack) : 0f;
        public bool HasFingers => _rIndexTip != null && _rMiddleTip != null;
        public float RightHandCurl => Curl(_rHand, _rIndexTip, _rMiddleTip, _rOpenReach);
        public float LeftHandCurl => Curl(_lHand, _lIndexTip, _lMiddleTip, _lOpenReach);

        public Vector3 RightGripCentre {
            get {
                if (_rHand == null) return transform.position;
                if (_rIndexProx == null || _rMiddleProx == null || _rIndexTip == null || _rMiddleTip == null)
                    return _rHand.position;
                // 4-bone digit centroid (proximals + tips); without the finger bones
                // the wrist bone is used
                return (_rIndexProx.position + _rMiddleProx.position + _rIndexTip.position + _rMiddleTip.position) * 0.25f;
            }
        }
        public bool HasGripLayer => _hasGrip;
        public float RightGrip => _gripR;
        public float LeftGrip => _gripL;

        public float ArmedWeight => _armedK;
        public bool HasArmedClips => _hasArmedClips;
        public bool HasShootClip => _hasShoot;
        public float ShootLeft => _shootLeft;
        public float ShootWeight => _hasShoot && _graph.IsValid()
            ? _layers.GetInputWeight(ShootLayer) : 0f;

        /// <summary>
        /// Foot positions in body space, metres: lateral and fore-aft spread
        /// between the feet and each foot's height.
        /// </summary>
        public bool ReadStance(out float lateral, out float foreAft, out float leftHeight, out float rightHeight) {
            lateral = foreAft = leftHeight = rightHeight = 0f;
            if (_lFoot == null || _rFoot == null) return false;
            var l = transform.InverseTransformPoint(_lFoot.position);
            var r = transform.InverseTransformPoint(_rFoot.position);
            lateral = Mathf.Abs(l.x - r.x);
            foreAft = Mathf.Abs(l.z - r.z);
            leftHeight = l.y;
            rightHeight = r.y;
            return true;
        }

        private static float Curl(Transform hand, Transform a, Transform b, float open) {
            if (hand == null || a == null || b == null || open < 1e-4f) return 0f;
            var sum = Vector3.Distance(hand.position, a.position) + Vector3.Distance(hand.position, b.position);
            // Curl is 1 minus the current reach over the open reach, clamped to 0..1. With an open
            // reach of 0.20 and a current reach of 0.15, the result is 0.25.
            return Mathf.Clamp01(1f - (sum / open));
        }

        public bool Setup(Animator animator, CharacterBody body, bool owner, string clipSet = "player") {
            // the animation set: the body's OWN clips, falling back to the
            // shared player_* set when a clip is missing
            AnimationClip A(string name) => clipSet != "player" ? body.Clip(clipSet + "_" + name) ?? body.Clip("player_" + name) : body.Clip("player_" + name);
            _owner = owner;
            var walk = A("walk");
            if (walk == null) {
                Debug.LogWarning("[PlayerAnimator] " + body.Model + ": no player_walk clip - the proxy stays");
                return false;
            }
            var jog = A("jog") ?? walk;
            // Fallback chain: sprint, then run, then jog, then walk. This means every locomotion
            // slot has a clip once walk exists.
            var run = A("sprint") ?? A("run") ?? jog;
            var idle = A("idle");
            _heldIdle = idle == null;
            if (_heldIdle) idle = walk;                 // no idle clip -> walk pose held still
            IdleClipName = _heldIdle ? null : idle.name;
            var attack = A("attack");            // own body's swing, or player_attack
            _hasAttackClip = attack != null;
            // Armed set (pistol). No fallback to the unarmed idle for the armed flag.
            var armedIdle = A("pistol_idle");
            var armedWalk = A("pistol_walk") ?? armedIdle;
            var armedRun = A("pistol_run") ?? armedWalk;
            // Armed blending depends only on pistol_idle. The walk and run variants fall back to
            // it, and further to the unarmed clips in Connect.
            _hasArmedClips = armedIdle != null;
            var shoot = A("shoot");
            _hasShoot = shoot != null;

            _graph = PlayableGraph.Create("PlayerClips");
            // Game time is used, so the graph follows Time.timeScale and stops when it is 0.
            _graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);   // freezes with Time.timeScale 0
            var output = AnimationPlayableOutput.Create(_graph, "Player", animator);
            _mixer = AnimationMixerPlayable.Create(_graph, ClipCount);
            var gripR = animator.GetBoneTransform(HumanBodyBones.RightIndexDistal);
            bool hasRightIndex = gripR != null;
            // The grip layers need both a right index finger bone and an attack clip to sample
            // from. Without them, layers 1 and 2 stay unconnected.
            _hasGrip = hasRightIndex && attack != null;
            _layers = AnimationLayerMixerPlayable.Create(_graph, 4);   // +ShootLayer (upper override)
            // Layer 0 is the locomotion mixer at full weight. Layers 1 and 2 are the right and
            // left grips, and layer 3 is the shoot override.
            _graph.Connect(_mixer, 0, _layers, 0);
            _layers.SetInputWeight(0, 1f);
            // the two grip overlays: a paused frame of the attack clip, masked to
            // the right and left fingers
            if (_hasGrip) {
                for (int i = 0; i < 2; i++) {
                    var p = AnimationClipPlayable.Create(_graph, attack);
                    p.SetApplyFootIK(false);
                    p.SetApplyPlayableIK(false);
                    // The grip overlay is a single frozen frame of the attack clip at 0.42 s.
                    // Speed 0 together with Pause keeps the graph from advancing it.
                    p.SetTime(GameConfig.PlayerGripPoseTime);
                    p.SetSpeed(0);
                    p.Pause();
                    _graph.Connect(p, 0, _layers, 1 + i);
                    _layers.SetLayerMaskFromAvatarMask((uint)(1 + i), i == 0 ? MaskRight() : MaskLeft());
                    // The layer is set to override, not additive, so the masked fingers take the
                    // attack frame's pose in place of the locomotion pose.
                    _layers.SetLayerAdditive((uint)(1 + i), false);   // override, not additive
                    _layers.SetInputWeight(1 + i, 0f);
                }
            }
            // upper-body shoot layer
            if (_hasShoot) {
                _shoot = AnimationClipPlayable.Create(_graph, shoot);
                _shoot.SetApplyFootIK(false);
                _shoot.SetApplyPlayableIK(false);
                _shoot.SetSpeed(GameConfig.PlayerShootClipSpeed);
                _shoot.SetTime(GameConfig.PlayerShootClipStart);
                _shoot.Pause();
                _shootLen = Mathf.Max(0.05f, shoot.length);
                _graph.Connect(_shoot, 0, _layers, ShootLayer);
                _layers.SetLayerMaskFromAvatarMask((uint)ShootLayer, MaskUpper());
                _layers.SetLayerAdditive((uint)ShootLayer, false);
                _layers.SetInputWeight(ShootLayer, 0f);
            }
            output.SetSourcePlayable(_layers);

            Connect(Idle, idle);
            Connect(Walk, walk);
            Connect(Jog, jog);
            Connect(Run, run);
            Connect(Attack, attack ?? idle);   // no attack clip: quiet pose while the code swing runs
            // owner-local: the shoot clip, paused at 0.3 s, is the armed idle pose
            bool shootDrives = owner && _hasShoot;
            Connect(ArmedIdle, shootDrives ? shoot : (armedIdle ?? idle));
            // The ArmedIdle slot gets its own playable of the shoot clip, frozen at 0.3 s. This is
            // separate from _shoot, so firing does not move the idle pose.
            if (shootDrives) { _clips[ArmedIdle].SetTime(0.3f); _clips[ArmedIdle].SetSpeed(0); }
            Connect(ArmedWalk, armedWalk ?? walk);
            Connect(ArmedRun, armedRun ?? run);
            // The speed and start time here must match the 0.25 s and 1.5 used in AttackSeconds
            // and in the replay in Update. If they differ, _attackLeft will not line up with the
            // clip.
            _clips[Attack].SetSpeed(GameConfig.PlayerAttackClipSpeed);
            _clips[Attack].SetTime(GameConfig.PlayerAttackClipStart);
            _clips[Attack].Pause();

            // no idle clip: hold the walk clip still near its first frame
            if (_heldIdle) { _clips[Idle].SetTime(GameConfig.PlayerIdleHoldTime); _clips[Idle].SetSpeed(0); }

            _w[Idle] = 1f;
            for (int i = 0; i < ClipCount; i++) _mixer.SetInputWeight(i, _w[i]);
            _graph.Play();

            _head = animator.GetBoneTransform(HumanBodyBones.Head);
            _neck = animator.GetBoneTransform(HumanBodyBones.Neck);
            _spine = animator.GetBoneTransform(HumanBodyBones.Spine);
            _chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            _upperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
            _rUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            _rLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            _rHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            _lHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            _lFoot = animator.GetBoneTransform(HumanBodyBones.LeftFoot);
            _rFoot = animator.GetBoneTransform(HumanBodyBones.RightFoot);
            // tips = distal bones of index and middle finger
            _rIndexTip = animator.GetBoneTransform(HumanBodyBones.RightIndexDistal);
            _rIndexProx = animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            _rMiddleProx = animator.GetBoneTransform(HumanBodyBones.RightMiddleProximal);
            _rMiddleTip = animator.GetBoneTransform(HumanBodyBones.RightMiddleDistal);
            _lIndexTip = animator.GetBoneTransform(HumanBodyBones.LeftIndexDistal);
            _lMiddleTip = animator.GetBoneTransform(HumanBodyBones.LeftMiddleDistal);
            // Open reach is measured from whatever pose the bones hold during Setup, and Curl
            // compares against it. It stays 0 when bones are missing, and Curl then returns 0.
            if (_rHand != null && _rIndexTip != null && _rMiddleTip != null)
                _rOpenReach = Vector3.Distance(_rHand.position, _rIndexTip.position)
                            + Vector3.Distance(_rHand.position, _rMiddleTip.position);
            if (_lHand != null && _lIndexTip != null && _lMiddleTip != null)
                _lOpenReach = Vector3.Distance(_lHand.position, _lIndexTip.position)
                            + Vector3.Distance(_lHand.position, _lMiddleTip.position);
            return true;
        }

        private void Connect(int slot, AnimationClip clip) {
            var p = AnimationClipPlayable.Create(_graph, clip);
            p.SetApplyFootIK(true);
            p.SetApplyPlayableIK(false);
            _graph.Connect(p, 0, _mixer, slot);
            _clips[slot] = p;
        }

        public void Drive(Func<float> speed, Func<byte> state) {
            _speed = speed;
            _state = state;
        }

        // the held-item value drives the armed blend and the grip
        public void DriveHeld(Func<byte> held) => _held = held;

        private static AvatarMask MaskRight() => _maskRight ?? (_maskRight = FingersMask(AvatarMaskBodyPart.RightFingers));
        private static AvatarMask MaskLeft() => _maskLeft ?? (_maskLeft = FingersMask(AvatarMaskBodyPart.LeftFingers));
        // Upper-body shoot mask: body, head, arms and fingers; root, legs and IK parts stay off.
        private static AvatarMask MaskUpper() {
            if (_maskUpper != null) return _maskUpper;
            var m = new AvatarMask { name = "ZG_UpperBody" };
            // All 13 humanoid body parts are cleared first, so only the parts switched on after
            // this are active.
            for (int p = 0; p < (int)AvatarMaskBodyPart.LastBodyPart; p++) m.SetHumanoidBodyPartActive((AvatarMaskBodyPart)p, false);
            foreach (var part in new[] { AvatarMaskBodyPart.Body, AvatarMaskBodyPart.Head,
                     AvatarMaskBodyPart.LeftArm, AvatarMaskBodyPart.LeftFingers,
                     AvatarMaskBodyPart.RightArm, AvatarMaskBodyPart.RightFingers })
                m.SetHumanoidBodyPartActive(part, true);
            _maskUpper = m;
            return m;
        }
        private static AvatarMask FingersMask(AvatarMaskBodyPart part) {
            var m = new AvatarMask { name = "ZG_" + part };
            for (int p = 0; p < (int)AvatarMaskBodyPart.LastBodyPart; p++) m.SetHumanoidBodyPartActive((AvatarMaskBodyPart)p, false);
            m.SetHumanoidBodyPartActive(part, true);
            return m;
        }

        private void OnDestroy() {
            // Destroying the graph here releases the playables. The IsValid check covers the case
            // where Setup returned early and no graph was created.
            if (_graph.IsValid()) _graph.Destroy();
        }

        private void Update() {
            if (!_graph.IsValid()) return;
            float dt = Time.deltaTime;
            float raw = _speed != null ? Mathf.Max(0f, _speed()) : 0f;
            // Exponential smoothing toward the raw speed at a rate of 9 per second, so the result
            // does not depend on frame rate. At dt = 1/60 each frame closes about 14% of the gap.
            _speedSm = Mathf.Lerp(_speedSm, raw, 1f - Mathf.Exp(-9f * dt));
            byte st = _state != null ? _state() : (byte)0;

            // Blend curve, two bands:
            //   walk <-> jog  centred 3.15, 1.0 m/s ramp
            //   jog  <-> run  centred 5.6,  1.4 m/s ramp
            float walkK = Mathf.Clamp01((_speedSm - 0.15f) / 0.45f);
            float bandWJ = 3.15f, bandJR = 5.6f;
            float walkJogK = Mathf.Clamp01((_speedSm - (bandWJ - 0.5f)) / 1.0f);
            float jogRunK = Mathf.Clamp01((_speedSm - (bandJR - 0.7f)) / 1.4f);
            _target[Idle] = 1f - walkK;
            _target[Walk] = walkK * (1f - walkJogK);
            _target[Jog] = walkK * walkJogK * (1f - jogRunK);
            _target[Run] = walkK * jogRunK;

            // clip play speed follows the movement speed
            float maxS = GameConfig.PlayerClipRateMax;
            // Play speed is movement speed over each clip's reference speed, clamped to 0.5..1.8.
            // At 2.52 m/s the walk clip would run at 2.0, so it is capped at 1.8.
            _clips[Walk].SetSpeed(Mathf.Clamp(_speedSm / GameConfig.PlayerWalkClipRefSpeed, 0.5f, maxS));
            _clips[Jog].SetSpeed(Mathf.Clamp(_speedSm / GameConfig.PlayerJogClipRefSpeed, 0.5f, maxS));
            _clips[Run].SetSpeed(Mathf.Clamp(_speedSm / GameConfig.PlayerRunClipRefSpeed, 0.5f, maxS));

            // armed: the locomotion weights move over to the armed slots
            int heldValue = _held != null ? _held() : -1;
            bool armed = _hasArmedClips && (heldValue == (int)HeldKind.Pistol || PlayerAnim.IsArmed(st));
            // The armed blend takes a full 0.25 s to go from 0 to 1 or back.
            _armedK = Mathf.MoveTowards(_armedK, armed ? 1f : 0f, dt / Mathf.Max(0.01f, GameConfig.PlayerArmedBlendSeconds));
            if (_armedK > 0f) {
                // The armed slots take their share out of the unarmed slots, so the total target
                // weight is unchanged. Walk and jog both map to ArmedWalk, because there is no
                // armed jog slot.
                _target[ArmedIdle] = _target[Idle] * _armedK;
                _target[ArmedWalk] = (_target[Walk] + _target[Jog]) * _armedK;
                _target[ArmedRun] = _target[Run] * _armedK;
                for (int i = 0; i < 4; i++) _target[i] *= 1f - _armedK;
                _clips[ArmedWalk].SetSpeed(Mathf.Clamp(_speedSm / GameConfig.PlayerPistolWalkClipRefSpeed, 0.5f, maxS));
                _clips[ArmedRun].SetSpeed(Mathf.Clamp(_speedSm / GameConfig.PlayerPistolRunClipRefSpeed, 0.5f, maxS));
            }

            int act = PlayerAnim.Action(st);
            // On the first frame the current action is only recorded. Without this, whatever
            // action value is present at spawn would fire an attack or shot right away.
            if (!_actionSeeded) { _actionSeeded = true; _lastAction = act; }   // first frame: seat, don't replay
            else if (act != _lastAction) {
                _lastAction = act;
                // A shot is chosen over a swing only while armed and a shoot clip exists.
                // Otherwise the attack clip plays, and with no attack clip the code swing in
                // LateUpdate runs.
                if (armed && _hasShoot) {
                    _shoot.SetTime(GameConfig.PlayerShootClipStart);
                    _shoot.Play();
                    _shootLeft = _shootLen;
                }
                else if (_hasAttackClip) {
                    _clips[Attack].SetTime(GameConfig.PlayerAttackClipStart);
                    _clips[Attack].Play();
                    _attackLeft = AttackSeconds();
                }
                else _swingT = 1f;
            }
            if (_attackLeft > 0f) {
                _attackLeft -= dt;
                float aw = GameConfig.PlayerAttackClipWeight;
                // Attack takes 0.85 and every other target is scaled to 15% of its value. If the
                // targets summed to 1 before, they still sum to 1 afterwards.
                for (int i = 0; i < ClipCount; i++) if (i != Attack) _target[i] *= 1f - aw;
                _target[Attack] = aw;
                if (_attackLeft <= 0f) { _attackLeft = 0f; _clips[Attack].Pause(); }
            }
            else _target[Attack] = 0f;
            // upper-body shoot layer weight: envelope 0->1->0 (0.08 s in, 0.25 s out)
            if (_hasShoot) {
                float swUpper = 0f;
                if (_shootLeft > 0f) {
                    _shootLeft -= dt;
                    float q = Mathf.Max(0f, _shootLen - _shootLeft);
                    // The shoot layer weight rises over the first 0.08 s and falls over the last
                    // 0.25 s. With a 0.5 s clip, at q = 0.04 the weight is min(0.5, 1.84), which
                    // gives 0.5.
                    swUpper = Mathf.Clamp01(Mathf.Min(q / 0.08f, _shootLeft / 0.25f));
                    if (_shootLeft <= 0f) { _shootLeft = 0f; _shoot.Pause(); swUpper = 0f; }
                }
                _layers.SetInputWeight(ShootLayer, swUpper);
            }
            // Each weight moves at most dt/0.15 per frame, so a full 0-to-1 change takes 0.15 s.
            // While weights are moving their raw sum can differ from 1, so they are normalised
            // below.
            float slew = dt / Mathf.Max(0.01f, GameConfig.PlayerClipBlendSeconds);
            float sum = 0f;
            for (int i = 0; i < ClipCount; i++) {
                _w[i] = Mathf.MoveTowards(_w[i], _target[i], slew);
                sum += _w[i];
            }
            // All weights can reach 0 together, for example while they are in transit. Idle is
            // then forced to 1 so the mixer never outputs an unweighted pose.
            if (sum < 1e-4f) { _w[Idle] = 1f; sum = 1f; }   // never a zero frame
            for (int i = 0; i < ClipCount; i++) _mixer.SetInputWeight(i, _w[i] / sum);
            // per-grip overlay weight from the held item's configured grip values
            if (_hasGrip) {
                int heldVal = _held != null ? _held() : -1;
                // A held value that is out of range or -1 gives a grip weight of 0.
                float wr = heldVal >= 0 && heldVal < GameConfig.PlayerGripRight.Length ? GameConfig.PlayerGripRight[heldVal] : 0f;
                float wl = heldVal >= 0 && heldVal < GameConfig.PlayerGripLeft.Length ? GameConfig.PlayerGripLeft[heldVal] : 0f;
                float gs = dt / Mathf.Max(0.01f, GameConfig.PlayerGripBlendSeconds);
                _gripR = Mathf.MoveTowards(_gripR, wr, gs);
                _gripL = Mathf.MoveTowards(_gripL, wl, gs);
                _layers.SetInputWeight(1, _gripR);
                _layers.SetInputWeight(2, _gripL);
            }
            // The code swing counts down from 1 to 0 over 0.45 s.
            if (_swingT > 0f) _swingT = Mathf.Max(0f, _swingT - dt / Mathf.Max(0.05f, GameConfig.PlayerActionSeconds));
            // the crouch lean smooths, so the state change isn't a pop
            float crouch = PlayerAnim.IsCrouch(st) ? 1f : 0f;
            // The crouch lean takes 0.22 s to blend fully in or out.
            _crouchK = Mathf.MoveTowards(_crouchK, crouch, dt / 0.22f);
            _lastByte = st;
        }

        /// <summary>
        /// This runs after the graph has written the pose, so these bone rotations sit on top of
        /// the animation. Each Tilt or AngleAxis is applied in world space about the body's axes,
        /// and the effects add up in this order.
        /// </summary>
        private void LateUpdate() {
            if (!_graph.IsValid()) return;
            if (_crouchK > 0.001f) {
                float lean = GameConfig.PlayerCrouchBendDeg * _crouchK;   // peak lean, degrees
                Tilt(_spine, lean * 0.45f);
                Tilt(_chest, lean * 0.35f);
                Tilt(_upperChest, lean * 0.2f);
                Tilt(_head, -lean * 0.75f);
            }
            if (_swingT > 0f) {
                // Sin of _swingT·π rises from 0 to a peak of 1 at the midpoint and falls back to
                // 0.
                float sw = Mathf.Sin(_swingT * Mathf.PI);      // arc: 0->1->0
                var right = transform.right;
                var up = transform.up;
                if (_chest != null)
                    _chest.rotation = Quaternion.AngleAxis(-22f * sw, up) * _chest.rotation;     // torso rotates into the strike
                if (_rUpperArm != null)
                    _rUpperArm.rotation = Quaternion.AngleAxis(-75f * sw, right) * _rUpperArm.rotation;
                if (_rLowerArm != null)
                    _rLowerArm.rotation = Quaternion.AngleAxis(-35f * sw, right) * _rLowerArm.rotation;  // elbow leads
            }
            // first person: the override, or the owner's camera being enabled
            bool fp = FpLiftOverride ?? (_owner && Player.Local != null && Player.Local.Cam != null && Player.Local.Cam.enabled);
            FpLiftK = 0f;
            if (fp && _attackLeft > 0f && _rUpperArm != null) {
                float swing = AttackSeconds();
                float el = Mathf.Max(0f, swing - _attackLeft);
                // The first-person arm lift eases in over 0.10 s and out over the final 0.20 s of
                // the attack, so it peaks in the middle of the swing.
                FpLiftK = Mathf.Clamp01(Mathf.Min(el / 0.10f, _attackLeft / 0.20f));   // eased in/out impulse
                _rUpperArm.rotation = Quaternion.AngleAxis(-GameConfig.PlayerFpPunchLiftDeg * FpLiftK, transform.right) * _rUpperArm.rotation;
            }
            AimPitchApplied = 0f;
            if (fp && _armedK > 0.001f && Player.Local != null && Player.Local.Controller != null) {
                // The spine chain gets 30%, 35% and 35% of the scaled look pitch.
                float pit = Player.Local.Controller.Pitch * _armedK * 0.8f;   // degrees: the look pitch bends the spine chain
                Tilt(_spine, pit * 0.3f);
                Tilt(_chest, pit * 0.35f);
                Tilt(_upperChest, pit * 0.35f);
                AimPitchApplied = pit;
            }
            // first person hides head and neck by scale; third person restores them
            if (_owner && _head != null) {
                bool hide = fp;
                var target = hide ? Vector3.zero : Vector3.one;
                _head.localScale = target;
                if (_neck != null) _neck.localScale = target;
                HeadHidden = hide;
            }
        }
        private void Tilt(Transform bone, float degrees) {
            if (bone == null) return;
            bone.rotation = Quaternion.AngleAxis(degrees, transform.right) * bone.rotation;
        }
    }
}
