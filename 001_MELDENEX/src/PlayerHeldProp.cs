using System;
using UnityEngine;

namespace MELDENEX
{
    // The visible item in the player's hand. It follows the hand bone where the
    // animator allows it and falls back to a fixed pose beside the body otherwise.
    [DefaultExecutionOrder(200)]
    public class PlayerHeldProp : MonoBehaviour
    {
        Func<byte>         _held;
        PlayerBodyHandle _handle;

        public Transform Prop      { get; private set; }
        public Light     PropLight { get; private set; }
        public HeldKind  Current   { get; private set; } = HeldKind.Fists;

        // Destroy-and-rebuild count. Only ever rises when a new prop is built.
        public int Swaps { get; private set; }

        // Whatever we built just now was built before the art was ready.
        bool _awaitingArt;

        // Has Dress run at least once
        bool _seeded;

        public void Configure(Func<byte> held)
        {
            _held = held;
            _handle = GetComponent<PlayerBodyHandle>();
        }

        public Vector3 MuzzleWorld()
        {
            if (Prop != null && Current == HeldKind.Pistol) return HeldItem.MuzzleWorld(Prop);
            // Without a built pistol, shots start at a fixed offset from the body, about head
            // height and slightly ahead and right.
            return transform.position + Vector3.up * 1.55f + transform.forward * 0.6f + transform.right * 0.25f;
        }

        void LateUpdate()
        {
            var kind = (HeldKind)(_held != null ? _held() : 0);
            // Rebuild on the first frame, when the held kind changes, or once art arrives after a
            // prop was built without it. The rebuild clears the pending flag unless the art is
            // still missing.
            if (!_seeded || kind != Current || (_awaitingArt && !ItemProp.ArtPending)) { _seeded = true; Dress(kind); }
            if (Prop != null) Place();
        }

        void Dress(HeldKind kind)
        {
            // Destroy the old prop before building so at most one held visual exists; Destroy is
            // deferred to the end of the frame.
            if (Prop != null) { Destroy(Prop.gameObject); Prop = null; PropLight = null; }
            Current = kind;
            _awaitingArt = HeldItem.BuiltBeforeArt(kind);
            if (kind == HeldKind.Fists) return;

            var go = new GameObject($"Held_{kind}");
            go.transform.SetParent(transform, false);
            Prop = go.transform;
            PropLight = HeldItem.Build(Prop, kind, firstPerson: false);
            // The prop takes the player's layer so layer-based camera and physics rules treat it
            // like the body.
            VisualFactory.SetLayerRecursive(go, gameObject.layer);
            Swaps++;
            Place();
        }

        void Place()
        {
            var anim = _handle != null ? _handle.Animator : null;
            if (HeldItem.PlaceInHand(Prop, Current, anim, transform)) return;

            var aimUp = transform.up;
            var pos = transform.position + aimUp * 1f + transform.right * 0.38f + transform.forward * 0.2f;
            var fwd = HeldItem.PointsUp(Current) ? aimUp : transform.forward;
            var up  = HeldItem.PointsUp(Current) ? transform.forward : aimUp;
            // LookRotation needs an up hint not parallel to forward. Right is always perpendicular
            // to both, so it can replace a near-parallel hint.
            if (Mathf.Abs(Vector3.Dot(fwd, up)) > 0.98f) up = transform.right;   // avoid a degenerate up vector

            Prop.SetPositionAndRotation(pos, Quaternion.LookRotation(fwd, up));
        }
    }
}
