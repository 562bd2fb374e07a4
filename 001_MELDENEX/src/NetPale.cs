/*
 * Mirrors a server-side PaleZombie onto a networked object for viewing. On the server, Update
 * copies the agent's pose onto this transform and writes its visual state into AnimState. A remote
 * client unpacks Variant once at start to build a cosmetic body, estimates walking speed from how
 * far the replicated transform moves each frame, and plays a short forward lunge whenever
 * AnimState changes to Attack. All holds each instance from network start to network stop.
 */
using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Networked Pale zombie identity+pose. Server owns the PaleZombie agent and
    /// mirrors its pose and visual state; clients view ONLY — no PaleZombie instance.
    /// Remote views ride a cosmetic body twin; gameplay hits resolve on the server.
    /// </summary>
    public class NetPale : NetworkBehaviour
    {
        public readonly SyncVar<byte> Variant = new SyncVar<byte>();
        public readonly SyncVar<byte> AnimState = new SyncVar<byte>();

        public PaleZombie ServerPale;
        private Transform _twinBody;
        private PaleBodyHandle _twinHandle;
        private float _lungeT;
        private Vector3 _lastPos;
        private float _twinSpeed;

        public static readonly List<NetPale> All = new List<NetPale>();

        public bool HasTwinVisual => _twinHandle != null && _twinHandle.Animator != null;

        public override void OnStartNetwork()
        {
            if (!All.Contains(this)) All.Add(this);
        }

        public override void OnStopNetwork()
        {
            All.Remove(this);
        }

        public override void OnStartClient()
        {
            gameObject.layer = GameConfig.LayerCharacters;

            // A host already runs the real agent, so only a pure client builds a twin body.
            if (!IsServerInitialized)
            {
                PaleVariant variant;
                PaleSex sex;
                // One byte carries both the variant and the sex, and UnpackNetByte splits it for
                // the body factory.
                PaleZombie.UnpackNetByte(Variant.Value, out variant, out sex);
                var body = VisualFactory.PaleBody(transform.position, variant, sex, "RemoteBody",
                    () => _twinSpeed, () => (PaleAnimState)AnimState.Value);
                body.transform.SetParent(transform, false);
                body.transform.localPosition = Vector3.zero;
                if (variant == PaleVariant.Withered)
                    body.transform.localScale = new Vector3(1.08f, 1.02f, 1.08f);
                foreach (var t in body.GetComponentsInChildren<Transform>())
                    t.gameObject.layer = GameConfig.LayerCharacters;
                _twinBody = body.transform;
                _twinHandle = body.GetComponent<PaleBodyHandle>();
                _lastPos = transform.position;
                // The handler is attached only on this path, and OnStopClient removes it under the
                // same IsServerInitialized test.
                AnimState.OnChange += OnAnimStateChanged;
            }
        }

        public override void OnStopClient()
        {
            if (!IsServerInitialized)
                AnimState.OnChange -= OnAnimStateChanged;
        }

        private void OnAnimStateChanged(byte prev, byte next, bool asServer)
        {
            if (asServer) return;
            // Only a change into Attack starts a lunge: it resets _lungeT to 1, and Update then
            // decays it.
            if (next == (byte)PaleAnimState.Attack)
            {
                _lungeT = 1f;
                if (_twinHandle != null && _twinHandle.Animator != null)
                    _twinHandle.Animator.TriggerLunge();
            }
        }

        private void Update()
        {
            if (IsServerInitialized)
            {
                // While the world is frozen or no agent is attached, the transform and AnimState
                // keep their last values.
                if (Net.WorldFrozen || ServerPale == null) return;
                transform.SetPositionAndRotation(ServerPale.transform.position, ServerPale.transform.rotation);
                AnimState.Value = (byte)ServerPale.VisState;
                return;
            }
            if (_twinBody == null) return;

            float dt = Time.deltaTime;
            // A near-zero deltaTime skips the estimate to avoid dividing by almost zero, and
            // _lastPos is left as it was.
            if (dt > 0.0001f)
            {
                // Moving 0.1 units in a 0.02 s frame gives 5 units/s, capped at 8. The Lerp then
                // moves _twinSpeed 35% of the way toward that value each frame.
                float inst = (transform.position - _lastPos).magnitude / dt;
                _lastPos = transform.position;
                _twinSpeed = Mathf.Lerp(_twinSpeed, Mathf.Min(inst, 8f), 0.35f);
            }
            // _lungeT falls from 1 to 0 in about 0.29 s (1/3.5). Because sin(_lungeT·π) peaks at
            // 0.5, the body slides up to 0.35 units forward and then returns to zero.
            if (_lungeT > 0f) _lungeT = Mathf.Max(0f, _lungeT - dt * 3.5f);
            float lunge = Mathf.Sin(_lungeT * Mathf.PI);
            _twinBody.localPosition = new Vector3(0f, 0f, 0.35f * lunge);
        }
    }
}
