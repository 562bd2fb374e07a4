using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// First-person movement on the rig's CharacterController: WASD, Shift sprint, Ctrl crouch,
    /// Space jump and mouse look. The owner's transform is the position everyone else sees.
    /// </summary>
    public class PlayerController : MonoBehaviour
    {
        /// <summary>Body turn in degrees.</summary>
        public float Yaw { get; set; }
        /// <summary>Head tilt in degrees, positive looking down.</summary>
        public float Pitch { get; set; }
        public bool IsCrouching { get; private set; }
        public bool IsSprinting { get; private set; }
        /// <summary>Horizontal speed this frame, in m/s.</summary>
        public float GroundSpeed { get; private set; }

        const float StandEye = 1.62f, CrouchEye = 1.15f;

        Player _player;
        CharacterController _cc;
        float _vy;
        Vector3 _push;
        float _stepDistance;

        void Start()
        {
            _player = GetComponent<Player>();
            _cc = GetComponent<CharacterController>();
            Yaw = transform.eulerAngles.y;
        }

        /// <summary>Turns the body to Yaw and the camera pivot to Pitch.</summary>
        public void ApplyLook()
        {
            Pitch = Mathf.Clamp(Pitch, -85f, 85f);
            transform.rotation = Quaternion.Euler(0f, Yaw, 0f);
            if (_player == null) _player = GetComponent<Player>();
            if (_player != null && _player.CamPivot != null) _player.CamPivot.localRotation = Quaternion.Euler(Pitch, 0f, 0f);
        }

        /// <summary>A push in m/s (a blast), fading out over about half a second.</summary>
        public void AddImpulse(Vector3 impulse)
        {
            _push += new Vector3(impulse.x, 0f, impulse.z);
            _vy = Mathf.Max(_vy, impulse.y);
        }

        void Update()
        {
            if (_cc == null || !_cc.enabled) return;
            float dt = Time.deltaTime;
            bool input = !_player.IsDead && !UIManager.InputBlocked;
            if (input)
            {
                Yaw += Input.GetAxis("Mouse X") * GameConfig.MouseSensitivity;
                Pitch -= Input.GetAxis("Mouse Y") * GameConfig.MouseSensitivity;
            }
            ApplyLook();

            float x = 0f, z = 0f;
            if (input)
            {
                x = (Input.GetKey(KeyCode.D) ? 1f : 0f) - (Input.GetKey(KeyCode.A) ? 1f : 0f);
                z = (Input.GetKey(KeyCode.W) ? 1f : 0f) - (Input.GetKey(KeyCode.S) ? 1f : 0f);
            }
            Vector3 move = transform.right * x + transform.forward * z;
            if (move.sqrMagnitude > 1f) move.Normalize();
            IsCrouching = input && Input.GetKey(KeyCode.LeftControl);
            // Sprint runs forward only and burns stamina until it is gone.
            IsSprinting = input && !IsCrouching && z > 0f && Input.GetKey(KeyCode.LeftShift)
                && _player.Stats.SpendStamina(GameConfig.StaminaSprintDrain * dt);
            float speed = IsCrouching ? GameConfig.CrouchSpeed : IsSprinting ? GameConfig.SprintSpeed : GameConfig.WalkSpeed;

            if (_cc.isGrounded && _vy < 0f) _vy = -2f;   // keeps the capsule pressed to the ground
            if (input && _cc.isGrounded && !IsCrouching && Input.GetKeyDown(KeyCode.Space)
                && _player.Stats.SpendStamina(GameConfig.StaminaJumpCost))
                _vy = Mathf.Sqrt(-2f * GameConfig.Gravity * GameConfig.JumpHeight);
            _vy += GameConfig.Gravity * dt;

            Vector3 before = transform.position;
            _cc.Move((move * speed + _push + Vector3.up * _vy) * dt);
            _push = Vector3.Lerp(_push, Vector3.zero, 6f * dt);
            Vector3 moved = transform.position - before;
            moved.y = 0f;
            GroundSpeed = dt > 0f ? moved.magnitude / dt : 0f;

            if (_player.CamPivot != null)
            {
                var eye = _player.CamPivot.localPosition;
                eye.y = Mathf.Lerp(eye.y, IsCrouching ? CrouchEye : StandEye, 10f * dt);
                _player.CamPivot.localPosition = eye;
            }
            if (_player.Cam != null)
                _player.Cam.fieldOfView = Mathf.Lerp(_player.Cam.fieldOfView, 68f + (IsSprinting ? GameConfig.SprintFovBoost : 0f), 8f * dt);
            Footsteps(moved.magnitude);
        }

        /// <summary>The host's own steps are heard as the server hears a remote player's: one
        /// pulse per 2.3 m, quiet crouching and loud sprinting.</summary>
        void Footsteps(float step)
        {
            if (!_cc.isGrounded || step <= 0f) return;
            _stepDistance += step;
            if (_stepDistance < 2.3f) return;
            _stepDistance = 0f;
            if (!Net.Headless) ProceduralAudio.PlayUI(Sfx.Footstep, IsCrouching ? 0.2f : 0.45f);
            if (Net.ServerRole)
                NoiseSystem.Emit(transform.position, IsCrouching ? GameConfig.NoiseCrouch
                    : IsSprinting ? GameConfig.NoiseSprint : GameConfig.NoiseWalk, transform);
        }
    }
}
