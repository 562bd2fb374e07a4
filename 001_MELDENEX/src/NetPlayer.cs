/*
 * Networked player avatar logic, split by role: the owning client packs its animation state and
 * sends requests, other clients animate a proxy body from the synced position and state, and the
 * server runs the authoritative ServerCharacter. Most Cmd methods call their Server counterpart
 * directly when this instance is server-initialized (the host) and otherwise send an RPC. The
 * Server method checks range and inventory, changes state, and answers the owner through HUD/UI
 * calls on the host or through Target RPCs for a remote client. A shared lock table maps an open
 * inventory to the one player using it, and _srvOtherInv/_srvOtherSource hold that player's side
 * of the lock until ServerCloseSession releases it. Each frame the server ticks the character,
 * derives footstep noise from replicated movement, and pushes stats to remote owners on a timer.
 */
using System.Collections.Generic;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
namespace MELDENEX
{
    /// <summary>
    /// The networked avatar, one per client (IsOwner drives).
    /// The server streams the owner's inventory/stats via TargetRpc -- the owner
    /// never writes vitals, so a client can't grant itself health by changing a field.
    /// </summary>
    public partial class NetPlayer : NetworkBehaviour
    {
        /// <summary>
        /// The synced BodyIndex is stored one higher than the catalog slot, so a value of 0 reads
        /// as -1 (no body). A stored 3 maps to catalog entry 2.
        /// </summary>
        public int BodyCatalogIndex => BodyIndex.Value - 1;
        PlayerBodyHandle _bodyHandle;
        PlayerHeldProp _heldProp;
        Vector3 _bodyLastPos;
        float _bodySpeed;
        /// <summary>
        /// Last animation byte sent by the owner. _sentAnimOnce forces the first send even if the
        /// byte happens to equal the default 0.
        /// </summary>
        byte _sentAnim;
        bool _sentAnimOnce;
        Inventory _srvOtherInv;       // the locked inventory (loot container or storage crate)
        Component _srvOtherSource;    // LootContainer or BuiltStructure the locked inventory belongs to
        System.Action _srvOtherChangedHandler; // re-sends the locked inventory to a remote owner on change
        /// <summary>
        /// Client-side handle on the other inventory; CmdCloseSession clears it before asking the
        /// server to close.
        /// </summary>
        Inventory _cliOtherInv;
        float _nextStatsPush;
        bool _pushedDead;

        // Authoritative movement-noise accumulation (server only, remote players).
        Vector3 _noiseLastPos;
        float _noiseStepDistance;
        float _noiseSmoothedSpeed;
        bool _noiseTracking;
        /// <summary>
        /// Horizontal distance, in world units, that must build up before one footstep noise is
        /// emitted.
        /// </summary>
        const float StepDistance = 2.3f;
        /// <summary>
        /// Smoothed-speed bands: below NoiseSpeedSlow the step counts as crouch noise, above
        /// NoiseSpeedFast as sprint noise, and anything between as walk noise.
        /// </summary>
        const float NoiseSpeedSlow = 3.15f;
        const float NoiseSpeedFast = 5.6f;

        public HeldKind HeldKind => (HeldKind)Held.Value;
        public PlayerHeldProp HeldProp => _heldProp;
        public int RemoteSwingFxCount { get; private set; }
        public int RemoteShotFxCount { get; private set; }
        public int RemoteThrowFxCount { get; private set; }
        public byte LocalAnimByte { get; private set; }
        public bool HasProxyVisual { get; private set; }
        public bool HasBodyVisual => _bodyHandle != null && _bodyHandle.Attached;
        public string PlayerId { get; private set; }
        public ServerCharacter Character { get; private set; }
        public NetPlayerDamageable Damageable { get; private set; }
        public bool IsLivingOnServer => IsServerInitialized && Character != null && !Character.IsDead;

        /// <summary>
        /// Linear scan over every registered player, comparing squared distances to avoid square
        /// roots. Only players living on the server are considered, so this returns null on a
        /// client or when nobody is alive, and on a tie the player met first is kept.
        /// </summary>
        public static NetPlayer NearestLiving(Vector3 from)
        {
            NetPlayer best = null;
            float bestSqr = float.MaxValue;
            foreach (var p in All)
            {
                if (p == null || !p.IsLivingOnServer) continue;
                float sqr = (p.transform.position - from).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = p;
                }
            }
            return best;
        }

        public NetStructure LocalClaimedBed { get; private set; }
        public string LastDenyReason { get; private set; }

        public bool LocalHasCompanion { get; private set; }
        /// <summary>
        /// The server reads the companion straight from its ServerCharacter; everywhere else the
        /// flag pushed through ServerSetCompanionFlag is used.
        /// </summary>
        public bool HasCompanionView => IsServerInitialized && Character != null
            ? Character.Companion != null : LocalHasCompanion;

        /// <summary>
        /// The Contains check keeps a player from being listed twice if the network start callback
        /// runs again.
        /// </summary>
        public override void OnStartNetwork() { if (!All.Contains(this)) All.Add(this); }
        public override void OnStopNetwork() { All.Remove(this); }
        public override void OnStartServer()
        {
            // Display numbers start at 1, so client 0 shows as "Survivor 1"; a missing owner gives
            // "Survivor 0".
            DisplayName.Value = $"Survivor {(Owner != null ? Owner.ClientId + 1 : 0)}";
            name = $"NetPlayer_{(Owner != null ? Owner.ClientId : -1)}";

            bool isHost = Owner != null && Owner.IsLocalClient;
            // Only the host's own avatar gets a body assigned here, using the host's local player
            // id.
            if (isHost) ServerAssignBody(Net.PlayerId);
            Character = new ServerCharacter(this, isHost);
            // Remote owners get their whole inventory re-sent on every change; the host reads the
            // same inventory in-process and needs no push. OnStopServer removes this handler.
            if (!isHost && Character.Inv != null) Character.Inv.Changed += PushInventory;
            Damageable = gameObject.AddComponent<NetPlayerDamageable>();
            Damageable.Net = this;
        }
        public override void OnStopServer()
        {
            // The record is cached only when an identity has been set, because the cache is keyed
            // by PlayerId.
            if (Character != null && !string.IsNullOrEmpty(PlayerId))
            {
                var rec = new PlayerSave { id = PlayerId };
                Character.WriteRecord(rec);
                SaveManager.CacheRecord(PlayerId, rec);
            }
            // Closing the session before the character is released frees the container lock, so
            // another player can open it at once.
            ServerCloseSession(notifyOwner: false); // releases any container lock
            if (Character != null && Character.Inv != null) Character.Inv.Changed -= PushInventory;
            if (Character != null && Character.Companion != null) Character.Companion.OwnerWentOffline();
            if (Character != null) Character.WantsSleep = false;
        }
        public override void OnStartClient()
        {
            gameObject.layer = GameConfig.LayerCharacters;
            if (IsOwner)
            {
                // The local rig is attached before the pending save is applied, and the ready
                // notice reports whether a local save was found.
                Player local = Player.AttachLocalRig(gameObject);
                bool hasLocalSave = SaveManager.TryApplyPendingPlayer(local);
                GameBootstrap.NotifyLocalPlayerReady(hasLocalSave);
                if (IsServerInitialized)
                {
                    // The host copies its id directly; a remote client must send it to the server
                    // with RpcSetIdentity.
                    PlayerId = Net.PlayerId; // host: OnStartServer ran first
                    SurvivorNPC.TryBindPending(this);
                }
                else RpcSetIdentity(Net.PlayerId);
            }
            else
            {
                BuildProxy();
            }
        }
        // The remote body is VisualFactory's PlayerBody, driven by the synced
        // body index, animation state and held item.
        void BuildProxy()
        {
            // The lambdas are read by the body every frame, so later changes to the synced index,
            // animation state, held item or measured speed show up without rebuilding the proxy.
            GameObject body = VisualFactory.PlayerBody(
                transform.position,
                () => BodyCatalogIndex,
                "RemoteBody",
                true,
                () => _bodySpeed,
                () => AnimState.Value,
                false,
                () => Held.Value);
            body.transform.SetParent(transform, false);
            body.transform.localPosition = Vector3.zero;
            // The layer is set on every child so that raycasts and culling treat the whole proxy
            // as a character.
            foreach (var t in body.GetComponentsInChildren<Transform>()) t.gameObject.layer = GameConfig.LayerCharacters;
            _bodyHandle = body.GetComponent<PlayerBodyHandle>();
            _heldProp = body.GetComponent<PlayerHeldProp>();
            // Seeding the last position stops the first speed sample from measuring the distance
            // from the world origin.
            _bodyLastPos = transform.position;
            VisualFactory.Label(gameObject,
                string.IsNullOrEmpty(DisplayName.Value) ? "Survivor" : DisplayName.Value,
                new Color(0.55f, 0.85f, 1f),
                2.35f);
            HasProxyVisual = true;
        }
        void Update()
        {
            // The owner feeds its own avatar state; everyone else animates the proxy.
            if (IsOwner) TickOwnerAnim();
            else if (_bodyHandle != null) TickRemoteBodySpeed();
            // Server: step the character each frame unless the world is frozen.
            if (!IsServerInitialized || Character == null) return;
            // The character simulation and footstep noise pause while the world is frozen, but
            // stats pushes and the held-item mirror still run.
            if (!Net.WorldFrozen)
            {
                Character.TickRemote(Time.deltaTime);
                TickMovementNoise();
            }
            TickStatsPush();
            TickHeldMirror();
        }
        /// <summary>
        /// Derives Held from ServerCharacter's equip+inventory state every frame.
        /// Only assigns on a real change.
        /// </summary>
        void TickHeldMirror()
        {
            // The held kind comes from the equipped slot and the inventory together, so it changes
            // both when the player switches slots and when the item in the slot is used up or
            // removed.
            var want = (byte)HeldItem.KindFor(Character.GetEquippedSlot(), Character.Inv);
            if (want != Held.Value) Held.Value = want;
        }
        void ServerAssignBody(string playerId)
        {
            // With an empty catalog, BodyIndex is left unchanged.
            int n = CharacterLibrary.PlayerCatalogCount;
            if (n <= 0) return;
            // A known save record supplies the preferred body; otherwise -1 leaves the choice to
            // the picker.
            int preferred = SaveManager.TryGetKnownRecord(playerId, out var rec) && rec != null
                ? rec.bodyIndex : -1;
            // Counts how many other server-side players already use each body, so the picker can
            // spread bodies across players. This player and out-of-range indices are skipped.
            var counts = new int[n];
            foreach (var other in All)
            {
                if (other == null || other == this || !other.IsServerInitialized) continue;
                int idx = other.BodyCatalogIndex;
                if (idx >= 0 && idx < n) counts[idx]++;
            }
            // Adds one back to match the BodyCatalogIndex offset, so a pick of 0 is stored as 1.
            BodyIndex.Value = (byte)(CharacterLibrary.PickPlayerBody(playerId, preferred, counts) + 1);
        }
        void TickOwnerAnim()
        {
            var player = Player.Local;
            // Only the rig actually bound to this avatar feeds the animation state.
            if (player == null || player.Net != this || player.Controller == null) return;
            byte anim = PlayerAnim.Pack(player.Controller.IsCrouching, player.Controller.IsSprinting,
                player.IsDead, player.Combat != null ? player.Combat.ActionCount : 0, false);
            LocalAnimByte = anim;
            // Nothing is sent while the packed state stays the same, which keeps network traffic
            // to actual changes.
            if (_sentAnimOnce && anim == _sentAnim) return;
            _sentAnimOnce = true;
            _sentAnim = anim;
            // The host writes the synced value directly; a remote owner asks the server through an
            // RPC.
            if (IsServerInitialized) AnimState.Value = anim; else RpcAnimState(anim);
        }
        // Remote bodies have no CharacterController -- derive speed from how
        // fast the position sync actually moves, so their legs cycle with the
        // movement the owner's controller is producing.
        void TickRemoteBodySpeed()
        {
            float dt = Time.deltaTime;
            // A near-zero frame time would make the speed blow up, so that frame is skipped.
            if (dt <= 0.0001f) return;
            float speed = (transform.position - _bodyLastPos).magnitude / dt;
            _bodyLastPos = transform.position;
            // Speed is capped at 9 and blended 35% per frame. From rest, a move of 0.1 in 0.02 s
            // gives a raw speed of 5, and the smoothed speed becomes 1.75.
            _bodySpeed = Mathf.Lerp(_bodySpeed, Mathf.Min(speed, 9f), 0.35f);
        }
        // Footstep noise for remote players is derived on the server from the
        // replicated position, not from an RPC.
        void TickMovementNoise()
        {
            // Only remote players; the host's own avatar is skipped here.
            if (Owner == null || Owner.IsLocalClient) return;
            // Dead players emit no footsteps, and their tracking baseline is left as it was.
            if (Character.IsDead) return;
            var pos = transform.position;
            if (!_noiseTracking)
            {
                _noiseTracking = true;
                _noiseLastPos = pos;
                return;
            }
            var delta = pos - _noiseLastPos;
            delta.y = 0f; // vertical settling/clipping on stairs isn't footstep noise
            _noiseLastPos = pos;
            float step = delta.magnitude;
            // A teleport moves the transform farther in one frame than any real
            // step -- don't count that as walking or let it bank up footsteps.
            if (step > 8f)
            {
                _noiseStepDistance = 0f;
                _noiseSmoothedSpeed = 0f;
                return;
            }
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            // The blend factor scales with frame time, so the smoothing rate does not depend on
            // frame rate. At dt 0.02 each frame moves the speed 12% toward the raw value, and Lerp
            // clamps the factor at 1 on very long frames.
            _noiseSmoothedSpeed = Mathf.Lerp(_noiseSmoothedSpeed, step / dt, 6f * dt);
            // Returning here also keeps slow drift from slowly adding up to a footstep.
            if (_noiseSmoothedSpeed < 0.5f) return; // standing still / micro-drift
            _noiseStepDistance += step;
            // The counter is reset rather than reduced when it passes StepDistance, so any extra
            // distance in that frame is dropped.
            if (_noiseStepDistance < StepDistance) return;
            _noiseStepDistance = 0f;
            // Example: a smoothed speed of 4 is neither below 3.15 nor above 5.6, so the walk
            // radius is used.
            float radius = _noiseSmoothedSpeed < NoiseSpeedSlow ? GameConfig.NoiseCrouch
                : _noiseSmoothedSpeed > NoiseSpeedFast ? GameConfig.NoiseSprint : GameConfig.NoiseWalk;
            NoiseSystem.Emit(pos, radius, transform);
        }
        // ---------------- Identity & snapshots ----------------
        /// <summary>Position/vitals/inventory from a record (or fresh spawn).</summary>
        public void ServerApplyRecord(PlayerSave record, Vector3 fallbackSpawn)
        {
            if (Owner == null || Owner.IsLocalClient) return; // the host applied locally already
            if (record == null)
            {
                // A new player has no stats or inventory to restore; the owner is only told where
                // to spawn. The final flag is false here and true when a record is restored.
                TargetPose(Owner, fallbackSpawn, 0f, 0f, false);
            }
            else
            {
                // Vitals and inventory are applied first, so the inventory and stats pushes that
                // follow send the restored values.
                Character.ApplyRecordRemote(record);
                // The bed is saved as a structure index; a negative index or a missing building
                // system leaves no bed.
                Character.Bed = record.bedIndex >= 0 && BuildingSystem.Instance != null ? BuildingSystem.Instance.StructureAtSavedIndex(record.bedIndex) : null;
                PushInventory();
                TargetLoadout(Owner, record.equippedSlot, record.magAmmo);
                TargetPose(Owner, record.position, record.yaw, record.pitch, true);
                PushStats(true);
                TargetBedClaimed(Owner, NetStructureSync.ShellOf(Character.Bed), true);
            }
        }
        // ---------------- Authoritative sync (server -> owner) ----------------
        void PushInventory()
        {
            if (Owner == null || Owner.IsLocalClient || Character == null) return;
            // The whole inventory is sent as JSON each time, not just the change.
            TargetInventory(Owner, Character.Inv.ToNetJson());
        }
        void TickStatsPush()
        {
            if (Owner == null || Owner.IsLocalClient) return;
            if (Time.time < _nextStatsPush) return;
            // The next check is scheduled before comparing values, so pushes happen at most once
            // per sync interval even when values change every frame.
            _nextStatsPush = Time.time + GameConfig.PlayerStatsSyncSeconds;
            // Changes of 0.5 or less are not sent. With 80 last pushed, a health of 80.4 sends
            // nothing, while 79.4 triggers a push; a death or revive always does.
            bool changed = Mathf.Abs(Character.Health - _pushedHealth) > 0.5f
                || Mathf.Abs(Character.Hunger - _pushedHunger) > 0.5f
                || Mathf.Abs(Character.Thirst - _pushedThirst) > 0.5f
                || Character.IsDead != _pushedDead;
            if (changed) PushStats(false);
        }
        void PushStats(bool force)
        {
            if (Owner == null || Owner.IsLocalClient) return;
            // The values are stored as the new baseline before sending, so TickStatsPush compares
            // against what the owner last received.
            _pushedHealth = Character.Health;
            _pushedHunger = Character.Hunger;
            _pushedThirst = Character.Thirst;
            _pushedDead = Character.IsDead;
            TargetStats(Owner, Character.Health, Character.Hunger, Character.Thirst, Character.IsDead);
        }
        static void LocalNotify(string message, int sfx)
        {
            if (!string.IsNullOrEmpty(message)) HUDController.Instance?.PushMessage(message);
            // A negative sound id means no sound; DenyOwner passes -1 to show text only.
            if (sfx >= 0) ProceduralAudio.PlayUI((Sfx)sfx, 0.7f);
        }
        void NotifyOwner(string message, Sfx sfx = Sfx.None)
        {
            if (Owner != null && Owner.IsLocalClient) LocalNotify(message, (int)sfx);
            else if (Owner != null) TargetNotify(Owner, message, (int)sfx);
        }
        public void ServerNotify(string message, Sfx sfx = Sfx.None) { NotifyOwner(message, sfx); }
        /// <summary>
        /// Sets the owner's companion flag: directly on the host, via TargetRpc
        /// for a remote client.
        /// </summary>
        public void ServerSetCompanionFlag(bool has)
        {
            if (Owner == null) return;
            if (Owner.IsLocalClient) LocalHasCompanion = has;
            else TargetCompanionFlag(Owner, has);
        }
        void DenyOwner(string reason)
        {
            // On the host the reason is also kept in LastDenyReason, so local UI can read why the
            // request failed.
            if (Owner != null && Owner.IsLocalClient) { LastDenyReason = reason; LocalNotify(reason, -1); }
            else if (Owner != null) TargetDenied(Owner, reason);
        }
        public void CmdOpenContainer(string containerId)
        {
            // Cleared before each request, so LastDenyReason only ever holds the result of the
            // latest attempt.
            LastDenyReason = null;
            if (IsServerInitialized) ServerOpenContainer(containerId);
            else RpcOpenContainer(containerId);
        }
        void ServerOpenContainer(string containerId)
        {
            var container = WorldGenerator.Instance != null
                ? WorldGenerator.Instance.FindContainer(containerId) : null;
            if (container == null)
            {
                DenyOwner("There's nothing to search."); return;
            }
            if (!InRange(container.transform.position, 5.5f))
            {
                DenyOwner("You're too far away."); return;
            }
            // Checks run in order: the container exists, the player is within 5.5 units, then the
            // lock is granted. Contents are rolled only after all three pass.
            if (!ServerTryLockOther(container.Contents, container, out string deny, "Someone else is searching this."))
            {
                DenyOwner(deny); return;
            }
            container.EnsureRolled();
            NoiseSystem.Emit(container.transform.position, GameConfig.NoiseScavenge, transform);
            // The host opens the live container in its UI; a remote owner gets the id and a JSON
            // snapshot, and later changes arrive through the handler set up in ServerTryLockOther.
            if (Owner.IsLocalClient) UIManager.Instance?.OpenContainer(container);
            else TargetOpenContainer(Owner, containerId, container.Contents.ToNetJson());
        }
        public void CmdOpenCrate(NetStructure shell)
        {
            LastDenyReason = null;
            if (IsServerInitialized) ServerOpenCrate(shell);
            else RpcOpenCrate(shell);
        }
        void ServerOpenCrate(NetStructure shell)
        {
            var s = shell != null ? shell.ServerStructure : null;
            // A missing structure or storage returns without any message to the owner.
            if (s == null || s.StorageInv == null) return;
            if (!InRange(s.transform.position, 5.5f))
            {
                DenyOwner("You're too far away."); return;
            }
            if (!ServerTryLockOther(s.StorageInv, s, out string deny, "Someone else is searching this."))
            {
                DenyOwner(deny); return;
            }
            // Opening a crate uses the general interact noise level rather than the scavenging
            // noise used for loot containers.
            NoiseSystem.Emit(s.transform.position, GameConfig.NoiseInteract, transform);
            if (Owner.IsLocalClient) UIManager.Instance?.OpenStorage(s.StorageInv, "Storage Crate");
            else TargetOpenCrate(Owner, shell, s.StorageInv.ToNetJson());
        }
        /// <summary>Host alone: opens the server structure's own StorageInv directly.</summary>
        public void CmdOpenCrateLocal(BuiltStructure s)
        {
            LastDenyReason = null;
            // Runs only on the server instance and skips the range check, but it takes the same
            // lock, so a remote player holding the crate nearby still blocks it.
            if (!IsServerInitialized || s == null || s.StorageInv == null) return;
            if (!ServerTryLockOther(s.StorageInv, s, out string deny, "Someone else is searching this."))
            {
                DenyOwner(deny); return;
            }
            UIManager.Instance?.OpenStorage(s.StorageInv, "Storage Crate");
        }
        /// <summary>
        /// Grants this player the server-side lock on an inventory. A prior holder
        /// still within interact range of the container keeps it and the request
        /// is refused; a holder who has moved away is kicked.
        /// </summary>
        bool ServerTryLockOther(Inventory inv, Component source, out string deny,
            string busyDeny = "Someone else is searching this.")
        {
            deny = null;
            // A lock held by this same player, or by an entry that is now null, does not count as
            // busy.
            if (SrvLocks.TryGetValue(inv, out var prior) && prior != null && prior != this)
            {
                var pos = source != null ? source.transform.position : Vector3.zero;
                float r = 5.5f;
                // A holder still in range keeps the container.
                if ((prior.Character.Position - pos).sqrMagnitude <= r * r)
                {
                    deny = busyDeny;
                    return false;
                }
                // A holder who walked away is kicked, and its client is told its session closed.
                prior.ServerCloseSession(notifyOwner: true);
            }
            // Any session this player already had is released first, so one player never holds two
            // locks.
            ServerCloseSession(notifyOwner: false);
            SrvLocks[inv] = this;
            _srvOtherInv = inv;
            _srvOtherSource = source;
            // A remote owner gets the locked inventory re-sent on every change.
            if (!Owner.IsLocalClient)
            {
                // The handler reads _srvOtherInv when it runs and is stored so that
                // ServerCloseSession can unsubscribe exactly this delegate.
                _srvOtherChangedHandler = () =>
                {
                    if (_srvOtherInv != null)
                        TargetOtherInventory(Owner, _srvOtherInv.ToNetJson());
                };
                _srvOtherInv.Changed += _srvOtherChangedHandler;
            }
            return true;
        }
        /// <summary>Closes whatever one-off session this client has open.</summary>
        public void CmdCloseSession()
        {
            if (IsServerInitialized) ServerCloseSession(notifyOwner: false);
            else
            {
                _cliOtherInv = null;
                RpcCloseSession();
            }
        }
        void ServerCloseSession(bool notifyOwner)
        {
            if (_srvOtherInv == null) return;
            // The handler is removed while _srvOtherInv still points at the inventory it was added
            // to.
            if (_srvOtherChangedHandler != null) _srvOtherInv.Changed -= _srvOtherChangedHandler;
            _srvOtherChangedHandler = null;
            // The entry is removed only if it still names this player, so another player's lock on
            // the same inventory is not cleared.
            if (SrvLocks.TryGetValue(_srvOtherInv, out var held) && held == this)
                SrvLocks.Remove(_srvOtherInv);
            _srvOtherInv = null;
            _srvOtherSource = null;
            // Notifying is optional because self-initiated closes and disconnects need no message
            // back to the owner.
            if (notifyOwner && Owner != null && !Owner.IsLocalClient) TargetSessionClosed(Owner);
            // The host closes its own panels directly.
            else if (notifyOwner && Owner != null && Owner.IsLocalClient) UIManager.Instance?.CloseAll();
        }
        public static void ServerCloseAllSessions()
        {
            // Every server-side player's session is closed, and its owner is told.
            foreach (var p in All)
                if (p != null && p.IsServerInitialized) p.ServerCloseSession(notifyOwner: true);
        }
        /// <summary>Called before a structure is removed, so a crate that a player
        /// has open is closed and a bed claim on it is cleared.</summary>
        public static void ServerOnStructureRemoved(BuiltStructure s)
        {
            foreach (var p in All)
            {
                if (p == null || !p.IsServerInitialized || p.Character == null) continue;
                // Loot containers are not BuiltStructures, so they never match here and only
                // structure-backed sessions are closed.
                if (p._srvOtherSource is BuiltStructure bs && bs == s)
                    p.ServerCloseSession(notifyOwner: true);
                if (p.Character.Bed == s)
                {
                    p.Character.Bed = null;
                    // A remote owner is told the bed claim is cleared; the flag matches the one
                    // used when a record restores a bed.
                    if (p.Owner != null && !p.Owner.IsLocalClient) p.TargetBedClaimed(p.Owner, null, true);
                }
            }
        }
        /// <summary>Moves one slot between the player's inventory and whatever
        /// one-off inventory is currently locked (loot container or structure).</summary>
        public void CmdTransferSlot(int slotIndex, bool fromOther)
        {
            if (IsServerInitialized) ServerTransferSlot(slotIndex, fromOther);
            else RpcTransferSlot(slotIndex, fromOther);
        }
        void ServerTransferSlot(int slotIndex, bool fromOther)
        {
            // With no open session, or before the character exists, the request is ignored.
            if (_srvOtherInv == null || Character == null) return;
            var src = fromOther ? _srvOtherInv : Character.Inv;
            var dst = fromOther ? Character.Inv : _srvOtherInv;
            // The whole stack is taken out first, then as much as fits is added to the other side.
            // If 10 wood is taken and only 6 fit, the other 4 go back into the source inventory,
            // possibly into a different slot.
            var taken = src.TakeSlot(slotIndex);
            if (taken == null) return;
            int added = dst.Add(taken.itemId, taken.count);
            if (added < taken.count) src.Add(taken.itemId, taken.count - added);
            // The pickup sound plays only when at least one item actually moved.
            if (added > 0) NotifyOwner(null, Sfx.Pickup);
        }
        public void CmdUseSlot(int slotIndex)
        {
            if (IsServerInitialized) ServerUseSlot(slotIndex);
            else RpcUseSlot(slotIndex);
        }
        void ServerUseSlot(int slotIndex)
        {
            var inv = Character.Inv;
            // The slot index is range-checked against capacity before it is read, and
            // non-consumable items are ignored.
            if (inv == null || slotIndex < 0 || slotIndex >= inv.Capacity) return;
            ItemStack stack = inv.Slots[slotIndex];
            if (stack == null) return;
            var def = ItemDatabase.Get(stack.itemId);
            if (def == null || !def.IsConsumable) return;
            // One unit is removed by item id, the effect is applied, and stats are pushed straight
            // away instead of waiting for the next timed push.
            inv.Remove(def.Id, 1);
            Character.ApplyConsume(def);
            PushStats(true);
            if (Owner != null && !Owner.IsLocalClient)
                TargetConsumed(Owner, def.Id);
        }
        public void CmdDropSlot(int slotIndex)
        {
            if (IsServerInitialized) ServerDropSlot(slotIndex);
            else RpcDropSlot(slotIndex);
        }
        void ServerDropSlot(int slotIndex)
        {
            var inv = Character.Inv;
            if (inv == null) return;
            var taken = inv.TakeSlot(slotIndex);
            if (taken == null) return;
            // The drop spawns 1.1 units ahead of the avatar's facing and 0.4 up from the
            // character's server position, as a networked pickup that every client sees.
            var pos = Character.Position + transform.forward * 1.1f + Vector3.up * 0.4f;
            NetPickup.ServerSpawn(pos, taken.itemId, taken.count);
            NotifyOwner($"Dropped {ItemDatabase.Get(taken.itemId)?.Name} x{taken.count}");
        }
        public void CmdTakeWorldPickup(string pickupId)
        {
            if (IsServerInitialized) ServerTakeWorldPickup(pickupId);
            else RpcTakeWorldPickup(pickupId);
        }
        void ServerTakeWorldPickup(string pickupId)
        {
            var world = WorldGenerator.Instance;
            var pickup = world != null ? world.FindPickup(pickupId) : null;
            if (pickup == null) return;
            if (!InRange(pickup.transform.position, 5.5f)) return;
            // Add returns how many items fit, which may be fewer than the pile holds.
            int added = Character.Inv.Add(pickup.ItemId, pickup.Count);
            if (added <= 0) { NotifyOwner("Inventory full."); return; }
            NoiseSystem.Emit(pickup.transform.position, GameConfig.NoiseInteract, transform);
            NotifyOwner($"+ {ItemDatabase.Get(pickup.ItemId)?.Name} x{added}", Sfx.Pickup);
            // A pile that is partly taken stays in the world with its count reduced. A pile of 5
            // with 3 added leaves 2, and every client is told the new count.
            int leftover = pickup.Count - added;
            if (leftover <= 0)
            {
                // A fully taken pile is recorded as taken in the world, destroyed, and broadcast
                // so every client removes it.
                world.MarkPickupTaken(pickupId);
                Destroy(pickup.gameObject);
                NetWorld.Instance?.ServerBroadcastPickupTaken(pickupId);
            }
            else
            {
                pickup.SetCount(leftover);
                NetWorld.Instance?.ServerBroadcastPickupCount(pickupId, leftover);
            }
        }
        public void CmdTakeNetPickup(NetPickup pickup)
        {
            if (IsServerInitialized) ServerTakeNetPickup(pickup);
            else RpcTakeNetPickup(pickup);
        }
        void ServerTakeNetPickup(NetPickup pickup)
        {
            // Pickups that are already despawned are ignored, which stops two takes of the same
            // pickup.
            if (pickup == null || !pickup.IsSpawned) return;
            if (!InRange(pickup.transform.position, 5.5f)) return;
            int added = Character.Inv.Add(pickup.ItemId.Value, pickup.Count.Value);
            if (added <= 0) { NotifyOwner("Inventory full."); return; }
            NoiseSystem.Emit(pickup.transform.position, GameConfig.NoiseInteract, transform);
            NotifyOwner($"+ {ItemDatabase.Get(pickup.ItemId.Value)?.Name} x{added}", Sfx.Pickup);
            int leftover = pickup.Count.Value - added;
            if (leftover <= 0) pickup.Despawn();
            else pickup.Count.Value = (short)leftover;
        }
        public void CmdHarvestDebris(string debrisId)
        {
            if (IsServerInitialized) ServerHarvestDebris(debrisId);
            else RpcHarvestDebris(debrisId);
        }
        void ServerHarvestDebris(string debrisId)
        {
            var pile = WorldGenerator.Instance != null
                ? WorldGenerator.Instance.FindDebris(debrisId) : null;
            if (pile == null) return;
            if (!InRange(pile.transform.position, 5.5f)) return;
            // On failure a message is shown only when the harvest reports no item; any other
            // failure returns quietly.
            if (!pile.ServerHarvest(Character.Inv, transform, out string item, out int got))
            {
                if (item == null) NotifyOwner("Inventory full.");
            }
            else
            {
                NotifyOwner($"+ {ItemDatabase.Get(item)?.Name} x{got}");
                // Clients get the pile's remaining uses after each successful harvest.
                NetWorld.Instance?.ServerBroadcastDebris(debrisId, pile.UsesLeft);
            }
        }
        public void CmdCollectWater()
        {
            if (IsServerInitialized) ServerCollectWater();
            else RpcCollectWater();
        }
        void ServerCollectWater()
        {
            // The check uses the server's copy of the player position, so the range test does not
            // depend on anything the client reports.
            if (!WaterSource.AnyNear(Character.Position, 5.5f)) return;
            if (Character.Inv.Add("dirty_water", 1) <= 0)
            { NotifyOwner("Inventory full."); return; }
            NoiseSystem.Emit(Character.Position, GameConfig.NoiseInteract, transform);
            NotifyOwner("+ Murky Water (boil it at a campfire)", Sfx.Drink);
        }
        /// <summary>The server decides whether the craft succeeds; on a client the
        /// returned bool is only a local prediction of the outcome.</summary>
        public bool CmdCraft(int recipeIndex)
        {
            if (IsServerInitialized) return ServerCraft(recipeIndex);
            else
            {
                // On a client the result defaults to true and is replaced by a local CanCraft
                // check when the recipe and local player exist. The RPC is sent either way, and
                // the server makes the real decision.
                bool optimistic = true;
                var recipe = RecipeDatabase.At(recipeIndex);
                if (recipe != null && Player.Local != null)
                    optimistic = CraftingSystem.CanCraft(recipe, Player.Local, out _);
                RpcCraft(recipeIndex); return optimistic;
            }
        }
    }
}
