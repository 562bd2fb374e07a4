using FishNet.Object;
using FishNet.Object.Synchronizing;
using System.Collections.Generic;
using UnityEngine;

namespace MELDENEX
{
    /// <summary>
    /// Networked NPC identity. The server drives the NPC (ServerNpc) and mirrors its
    /// pose and animation state; clients show a presentation-only body with a name
    /// label and, when the catalog entry has a dialogue tree, a talk interactable.
    /// </summary>
    public class NetNPC : NetworkBehaviour
    {
        public readonly SyncVar<string> NpcId = new SyncVar<string>();
        public readonly SyncVar<bool> Dead = new SyncVar<bool>();
        /// Mood as byte, set by NetAISync.RefreshNpc: 0 Normal / 1 Companion / 2 Hostile.
        public readonly SyncVar<byte> Mood = new SyncVar<byte>();
        /// PlayerId of the owner while Mood==1 (replicated for the shell's label).
        public readonly SyncVar<string> CompanionOwner = new SyncVar<string>();
        /// PlayerAnim byte of the twin (Attack is one-shot).
        public readonly SyncVar<byte> AnimState = new SyncVar<byte>();

        public NPCBase ServerNpc;
        private PlayerBodyHandle _bodyHandle; // native visual (the twin has no Player)
        private Vector3 _lastPos;
        private float _twinSpeed;
        private TextMesh _label;

        public static readonly List<NetNPC> All = new List<NetNPC>();

        public bool TwinArmed => PlayerAnim.IsArmed(AnimState.Value);
        public bool HasTwinVisual { get; private set; }
        public bool HasBodyVisual => _bodyHandle != null && _bodyHandle.Attached;

        /// The twin's personal stock (Companion only) — lazily constructed by EnsureTwinStock.
        public Inventory TwinStock { get; private set; }

        /// Lookup by NPC id (loaded shells).
        public static NetNPC FindShell(string npcId)
        {
            foreach (var shell in All)
                if (shell != null && shell.NpcId.Value == npcId) return shell;
            return null;
        }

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
            // Layer 8 is set on the shell and, for remote clients, on every body child so they
            // share one layer.
            gameObject.layer = GameConfig.LayerCharacters;

            // Server keeps the plain shell. Every remote client gets a presentation-only
            // body, a weapon-aware animation feed and a name label.
            if (!IsServerInitialized)
            {
                var entry = NpcCatalog.Get(NpcId.Value);
                var body = VisualFactory.NpcBody(transform.position,
                    entry != null ? entry.BodyModel : null,
                    entry != null ? entry.BodyColor : new Color(0.40f, 0.45f, 0.50f),
                    entry != null ? entry.HeadColor : new Color(0.78f, 0.62f, 0.50f),
                    "RemoteBody",
                    () => _twinSpeed,
                    () => AnimState.Value,
                    () => PlayerAnim.IsArmed(AnimState.Value) ? (byte)HeldKind.Pistol : (byte)0);
                body.transform.SetParent(transform, false);
                body.transform.localPosition = Vector3.zero;
                _bodyHandle = body.GetComponent<PlayerBodyHandle>();
                _lastPos = transform.position;

                if (entry != null && entry.Bandana)
                    VisualFactory.Box(body.transform, new Vector3(0, 1.62f, 0), new Vector3(0.5f, 0.12f, 0.5f),
                        new Color(0.70f, 0.15f, 0.12f), "Bandana", false, false);
                foreach (var t in body.GetComponentsInChildren<Transform>())
                    t.gameObject.layer = GameConfig.LayerCharacters;

                HasTwinVisual = true;
                _label = VisualFactory.Label(gameObject,
                    entry != null ? entry.DisplayName : NpcId.Value,
                    entry != null ? entry.LabelColor : new Color(0.70f, 0.85f, 0.70f),
                    2.35f);
                RefreshLabel();

                // The talk interactable is added only when the entry has a dialogue tree; other
                // NPCs get no prompt.
                if (entry != null && entry.DialogueTreeId != null)
                    gameObject.AddComponent<TwinNpcInteractable>();

                // Subscriptions are made only on remote clients, matching the unsubscribe guard in
                // OnStopClient.
                Dead.OnChange += OnStateChanged;
                Mood.OnChange += OnStateChanged;
            }
        }

        public override void OnStopClient()
        {
            if (IsServerInitialized) return;
            Dead.OnChange -= OnStateChanged;
            Mood.OnChange -= OnStateChanged;
        }

        /// <summary>
        /// Callbacks fired on the server side are ignored; the label exists only on remote clients.
        /// </summary>
        private void OnStateChanged(bool prev, bool next, bool asServer) { if (!asServer) RefreshLabel(); }
        private void OnStateChanged(byte prev, byte next, bool asServer) { if (!asServer) RefreshLabel(); }

        private void RefreshLabel()
        {
            // Only remote clients create a label; on the server this is always a no-op.
            if (_label == null) return;
            var entry = NpcCatalog.Get(NpcId.Value);
            string name = entry != null ? entry.DisplayName : NpcId.Value;
            if (Dead.Value)
            {
                // Dead overrides mood: a corpse shows no label whatever its Mood.
                _label.text = ""; // corpse: no label card
                return;
            }
            switch (Mood.Value)
            {
                case 1: // Companion
                    _label.text = name + " — Companion";
                    _label.color = entry != null ? entry.LabelColor : Color.white;
                    break;
                case 2: // Hostile
                    _label.text = name;
                    _label.color = new Color(1f, 0.35f, 0.30f);
                    break;
                default:
                    _label.text = name;
                    _label.color = entry != null ? entry.LabelColor : Color.white;
                    break;
            }
        }

        /// Lazily constructs the Twin's personal stock (Companion only).
        public Inventory EnsureTwinStock()
        {
            if (TwinStock == null) TwinStock = new Inventory(18);
            return TwinStock;
        }

        private void Update()
        {
            if (!IsServerInitialized)
            {
                // Remote twins: visuals read the replicated transform + anim state.
                if (_bodyHandle == null) return;
                float dt = Time.deltaTime;
                // Skips zero-length frames to avoid dividing by zero.
                if (dt > 0.0001f)
                {
                    // Speed is estimated from replicated position, clamped to 8 and smoothed by
                    // 0.35 per frame so network jitter does not spike the walk animation.
                    float inst = (transform.position - _lastPos).magnitude / dt;
                    _lastPos = transform.position;
                    _twinSpeed = Mathf.Lerp(_twinSpeed, Mathf.Min(inst, 8f), 0.35f);
                }
                return;
            }
            // While the world is frozen the shell keeps its last pose and animation.
            if (Net.WorldFrozen || ServerNpc == null) return;
            transform.SetPositionAndRotation(ServerNpc.transform.position, ServerNpc.transform.rotation);
            // The server computes the NPC's animation byte; remote bodies follow it via the SyncVar.
            var combatAnim = ServerNpc.AnimByte;
            // Writes only on change to avoid marking the SyncVar dirty every frame.
            if (combatAnim != AnimState.Value)
                AnimState.Value = combatAnim;
        }
    }

    /// <summary>
    /// Interact target on a Twin NPC shell: client-side talk prompt that opens the
    /// NPC's dialogue tree. Hostile or dead NPCs offer no prompt.
    /// </summary>
    public class TwinNpcInteractable : MonoBehaviour, IInteractable
    {
        private NetNPC _shell;

        private void Awake() { _shell = GetComponent<NetNPC>(); }

        private NpcCatalogEntry Entry => NpcCatalog.Get(_shell.NpcId.Value);

        public string GetPrompt(Player player)
        {
            var e = Entry;
            if (e == null || _shell.Dead.Value) return null;
            // Mood 2 is Hostile; no prompt is offered.
            if (_shell.Mood.Value == 2) return null; // Hostile
            return "Talk to " + e.DisplayName;
        }

        public void Interact(Player player)
        {
            var e = Entry;
            if (e == null || DialogueSystem.Instance == null) return;
            bool isCompanion = _shell.Mood.Value == 1;
            // Ownership is only checked for companions; a non-companion is never "theirs".
            bool isTheirs = isCompanion && _shell.CompanionOwner.Value == Net.PlayerId;
            DialogueSystem.Instance.StartDialogue(_shell.NpcId.Value, e.DialogueTreeId, e.DisplayName, isTheirs, isCompanion);
        }
    }
}
