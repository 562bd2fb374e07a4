/*
 * Attaches animated character rigs to infected objects and to player or NPC objects once
 * CharacterLibrary can supply a body, retrying from Update every frame until the attach succeeds
 * or fails for good. Configure or ConfigureNpc must be called first to supply the getter delegates
 * that will drive the attached animator. Either outcome leaves the component disabled. After an
 * attach, and after the infected-only primitive fallback, a parent HitFlash is asked to recapture
 * its renderers so it sees the new or hidden ones.
 */
using UnityEngine;

namespace MELDENEX
{
    // 감염체 캐릭터코어 리그 드라이버.
    public class PaleBodyHandle : MonoBehaviour
    {
        PaleVariant _variant;
        PaleSex _sex;
        System.Func<float> _speed;
        System.Func<PaleAnimState> _state;
        public PaleAnimator Animator { get; private set; }
        public bool FellBack { get; private set; }

        public void Configure(PaleVariant variant, PaleSex sex,
            System.Func<float> speed, System.Func<PaleAnimState> state)
        {
            _variant = variant; _sex = sex; _speed = speed; _state = state;
        }

        // 리그 로드 후 런타임 부착. true = 부착됨(또는 이미).
        public bool TryAttach()
        {
            // If a rig is already attached, report success without attaching again; once FellBack
            // is set, this method returns false on every later call.
            if (Animator != null) return true;
            if (FellBack) return false;
            CharacterBody body;
            if (CharacterLibrary.TryGet(_sex, out body))
                Animator = VisualFactory.AttachBoughtRig(gameObject, body, _variant, _sex);
            else if (!CharacterLibrary.Loaded) return false; // 아직 로딩 중
            // Reached when loading finished with no body for this sex, or when AttachBoughtRig
            // returned null; a primitive body is attached and FellBack stops any further attempts.
            if (Animator == null)
            {
                VisualFactory.AttachPalePrimitive(gameObject, _variant, _sex);
                FellBack = true;
                Recapture();
                enabled = false;
                return false;
            }
            // Drive is called only when at least one getter was configured, so an unconfigured
            // handle leaves the animator undriven.
            if (_speed != null || _state != null) Animator.Drive(_speed, _state);
            Recapture(); // 새 렌더러는 부착 뒤에 캡처돼야 한다
            enabled = false;
            return true;
        }

        // 부모의 히트플래시 렌더러 갱신.
        void Recapture()
        {
            var hf = GetComponentInParent<HitFlash>();
            if (hf != null) hf.Recapture();
        }
        void Update() => TryAttach();
    }

    // 플레이어/NPC 캐릭터코어 리그 드라이버.
    public class PlayerBodyHandle : MonoBehaviour
    {
        System.Func<int> _index;
        string _npcModel;
        System.Func<float> _speed;
        System.Func<byte> _state;
        System.Func<byte> _held;
        bool _owner;
        Renderer[] _proxy;

        public int BodyIndex { get; private set; } = -1;
        public PlayerAnimator Animator { get; private set; }
        public bool Attached => Animator != null;
        public bool FellBack { get; private set; }

        public void Configure(System.Func<int> index, System.Func<float> speed,
            System.Func<byte> state, bool owner, Renderer[] proxyRenderers,
            System.Func<byte> held = null)
        {
            _index = index; _speed = speed; _state = state;
            _owner = owner; _proxy = proxyRenderers; _held = held;
        }

        // NPC는 모델명으로 몸을 고르므로 bodyIndex를 쓰지 않는다.
        public void ConfigureNpc(string model, System.Func<float> speed, System.Func<byte> state,
            System.Func<byte> held, Renderer[] proxyRenderers)
        {
            _npcModel = model; _speed = speed; _state = state; _held = held; _proxy = proxyRenderers;
        }

        public bool TryAttach()
        {
            if (Animator != null) return true;
            if (FellBack) return false;
            int idx = -1;
            // Players need a non-negative index from the getter; a null getter or a negative index
            // means not ready yet, and the next Update tries again without falling back.
            if (_npcModel == null) { if (_index == null) return false; idx = _index(); if (idx < 0) return false; }
            CharacterBody body;
            bool got = _npcModel != null ? CharacterLibrary.TryGetNpc(_npcModel, out body)
                     : CharacterLibrary.TryGetPlayer(idx, out body);
            if (!got)
            {
                // A missing body counts as final only once the library has loaded; before that,
                // the handle keeps polling.
                if (CharacterLibrary.Loaded) { FellBack = true; enabled = false; }
                return false;
            }
            Animator = VisualFactory.AttachPlayerRig(gameObject, body, _owner,
                _npcModel != null ? "npc" : "player");
            if (Animator == null) { FellBack = true; enabled = false; return false; }
            // BodyIndex stays -1 for NPCs, because idx is only set on the player path.
            BodyIndex = idx;
            // 캡슐 프록시 렌더러를 숨긴다
            if (_proxy != null) foreach (var p in _proxy) if (p != null) p.enabled = false;
            if (_speed != null || _state != null) Animator.Drive(_speed, _state);
            if (_held != null) Animator.DriveHeld(_held);
            // 프록시를 숨긴 뒤 히트플래시를 다시 캡처한다
            var hf = GetComponentInParent<HitFlash>();
            if (hf != null) hf.Recapture();
            enabled = false;
            return true;
        }

        void Update() => TryAttach();
    }
}
